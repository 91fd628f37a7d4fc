/*
 * Acts out an opening cutscene for the local character on a temporary set built high above their
 * position, then puts them back where they stood. Play checks that the scene can start, creates a
 * Director and runs it; the finally block tears everything down and resets the shared Playing flag
 * and Speed. Director.Run reads TheView's event stream in order. For each event it picks a camera
 * shot, may swap in a hand-made moment, acts the event with figures, gates and props, and then
 * runs any follow-up. Every waiting loop calls Tick once per frame, which walks figures, moves the
 * camera, animates lights, reads keys and turns caption pages. Times come from Now, which Speed
 * scales.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Bretaheim.WorldGen
{
    /// The opening of the game: the View's introduction acted out by the game's own
    /// figures, in the order MISCMAPS.DAT shows it, with the book's captions over the
    /// top and the tale's paragraphs at the end.
    ///
    /// It is built like the resurrection: somewhere far above the world, lit like a
    /// room at night, and torn down when it is over (Stage.cs).
    public static class IntroStage
    {
        /// <summary>
        /// How far above the character's own position the set's origin is placed, so the set stands
        /// clear of the world.
        /// </summary>
        private const float Height = 3000f;
        /// <summary>
        /// Depth of the floor slab below the origin; Run teleports the character to 39.9 below, a
        /// tenth above the slab.
        /// </summary>
        private const float Below = 40f;
        /// How much slower than the View's own frames the picture runs.
        private const float Tempo = 2.2f;

        /// Words per second to hold a caption up for.
        private const float ReadRate = 4f;
        /// <summary>
        /// Shortest time a caption page stays up, however few words it has.
        /// </summary>
        private const float MinRead = 4f;
        /// A page left on its own.
        private const float WaitTempo = 1.3f;
        /// <summary>
        /// Shared flag read by Menu_Prefix and by Flash; set only while a Director is running
        /// inside Play.
        /// </summary>
        public static bool Playing { get; private set; }

        /// Playback speed of the whole picture.
        public static float Speed = 1f;

        /// The paragraph of the story to show at a given frame of the View.
        private static readonly Dictionary<int, int> Cues = new()
        {
            { 512, 0 }, { 522, 1 }, { 531, 2 }, { 539, 3 }, { 690, 4 }, { 736, 5 },
            { 738, 6 }, { 794, 7 }, { 809, 8 }, { 810, 9 }, { 830, 10 }, { 877, 11 },
            { 900, 12 }, { 927, 13 }, { 990, 14 }, { 1071, 15 }, { 1164, 16 }
        };

        /// The scene being acted, for the `scene` command.
        private static Director current;

        /// <summary>
        /// Soft is a cached radial-falloff texture and codexSign a cached sign texture. Each is
        /// built on first use and kept for every later playing.
        /// </summary>
        private static Texture2D soft;
        private static Texture2D codexSign;
        /// Iolo's lute, built once and kept for every later playing.
        private static AudioClip luteClip;

        /// <summary>
        /// Called once with the plugin's Harmony instance. If Menu.Update cannot be found the patch
        /// is skipped and the intro still plays.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var draw = AccessTools.Method(typeof(Menu), nameof(Menu.Update));
            if (draw != null)
            {
                harmony.Patch(draw, prefix:
                    new HarmonyMethod(typeof(IntroStage), nameof(Menu_Prefix)));
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so Menu.Update does not
        /// run on any frame while Playing is true.
        /// </summary>
        private static bool Menu_Prefix() => !Playing;

        /// Shows or hides the current scene's pieces whose names contain `part`,
        /// and lists the names the scene has.
        public static string Toggle(string part)
        {
            // Works only while a scene is built. Without one it returns a message and changes
            // nothing.
            var root = current?.Root;
            if (root == null) return "no scene playing";
            int n = 0;
            foreach (Transform t in root.transform)
            {
                // Matches by case-insensitive substring against the names of the root's direct
                // children only, so pieces nested deeper are not toggled.
                if (t.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                t.gameObject.SetActive(!t.gameObject.activeSelf);
                n++;
            }
            // The reply lists at most 40 distinct child names, so that a maintainer can see which
            // names to pass next time.
            return $"{n} toggled: " + string.Join(", ",
                root.transform.Cast<Transform>().Select(t => t.name).Distinct().Take(40));
        }

        /// The whole introduction, once, for one character.
        /// `fromScene` (the `intro N` command) starts at the Nth scene of the View
        /// instead of the first.
        public static IEnumerator Play(Player me, Action<bool> done, int fromScene = 0)
        {
            // Refuses to start a second playing, or to start during the resurrection stage or
            // without a character. In each case `done` receives false, so the caller learns
            // nothing was shown.
            if (Playing || ResurrectionStage.Playing || me == null) { done?.Invoke(false); yield break; }

            // Not while the character is still on their way somewhere.
            for (float w = 0; w < 5f && (me.IsTeleporting() || me.transform.position.y > 1500f); w += Time.deltaTime)
                yield return null;
            // The wait above gives up after 5 seconds. If the character is still above 1500, the
            // intro is abandoned rather than staged from a position in the air.
            if (me.transform.position.y > 1500f) { done?.Invoke(false); yield break; }

            Director director;
            try
            {
                // The constructor reads the scene data and may throw. The exception is caught here
                // so that a missing data file ends the playing with `done(false)` instead of
                // breaking the coroutine.
                director = new Director(me) { From = fromScene };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Intro stage: cannot stage the View: " + e.Message);
                done?.Invoke(false);
                yield break;
            }

            // Playing and current are set only once a Director exists, so Toggle and Menu_Prefix
            // never see a half-made stage.
            Playing = true;
            current = director;
            Plugin.Log.LogInfo($"Intro stage for {me.GetPlayerName()} at {director.Origin}");
            // The whole picture runs as a nested coroutine. The finally block below resets the
            // shared state once Run has ended.
            try { yield return director.Run(); }
            finally
            {
                // Clean removes the set and UI and teleports the character home. Speed returns to
                // 1 so a sped-up test playing does not carry over.
                director.Clean();
                Playing = false;
                Speed = 1f;
                Plugin.Log.LogInfo($"Intro stage over ({(director.Skipped ? "skipped" : "to the end")})");
            }
            // `done` receives true whether the picture was watched to the end or skipped with
            // Escape.
            done?.Invoke(true);
        }

        // Each screen of the View gets its own shots, chosen by the frame the
        // events arrive at.
        private class Director
        {
            /// What the next requested camera move looks like. A shot is not an
            /// event in the View, so the script asks for one and the camera
            /// follows it every frame.
            private Func<(Vector3 at, Vector3 look)> shot;
            /// How quickly the camera gets there: short for a slow drift, longer
            /// for a move that is meant to be followed.
            private float shotEase = 1.2f;
            /// The lens to arrive at: a view of the room is wide, a face is not.
            private float shotFov = 62f;
            /// <summary>
            /// The lens actually in use. MoveCamera eases it toward shotFov at the same rate as the
            /// camera's position.
            /// </summary>
            private float fov = 62f;
            /// True once the next shot is a cut rather than a move to be followed.
            private bool cutting;
            /// <summary>
            /// A soft light near the lens. It is created lazily in MoveCamera and is set back to
            /// null in Build, because the old one goes with the old root.
            /// </summary>
            private Light fill;

            /// <summary>
            /// The two lenses the shots choose between: 62 for views of a room, 52 for close work
            /// on a face or prop.
            /// </summary>
            private const float WideFov = 62f;
            private const float CloseFov = 52f;

            /// <summary>
            /// Only records the request. The move itself happens in MoveCamera on later frames, at
            /// the given ease rate.
            /// </summary>
            private void Shoot(Func<(Vector3, Vector3)> s, float ease = 1f, float lens = WideFov,
                               bool cut = false)
            {
                shot = s;
                shotEase = ease;
                shotFov = lens;
                // OR-ed in, so a pending cut survives a later Shoot without one in the same frame.
                // MoveCamera clears it once the jump is made.
                cutting |= cut;
            }

            /// Following the room's focus again, from the next frame.
            private void Follow() { shot = null; shotFov = WideFov; }

            /// The avatar on the stage if there is one, in whichever of her forms.
            private Actor Avatar => slots.FirstOrDefault(a => a?.Go != null && a.Who.StartsWith("avatar"));
            /// <summary>
            /// Returns null for an empty slot or a destroyed figure, so callers can pass the result
            /// straight to On or Of.
            /// </summary>
            private Actor Slot(int i) => slots[i]?.Go != null ? slots[i] : null;

            /// <summary>
            /// The figure's position, or the fallback cell when the figure is gone. Shots built on
            /// it keep working after a figure is removed.
            /// </summary>
            private static Vector3 Of(Actor a, Vector3 otherwise) =>
                a?.Go != null ? a.Pos : otherwise;

            /// A shot on whoever is standing in a slot, wherever they walk to.
            private Func<(Vector3, Vector3)> On(Func<Actor> who, Vector3 otherwise,
                                                Vector3 offset, float up = 1f)
            {
                // The closure remembers the last place it saw the figure. If the figure is removed
                // mid-shot, the camera holds there instead of jumping back to the fallback.
                var last = otherwise;
                return () => {
                    var a = who();
                    if (a?.Go != null) last = a.Pos;
                    return (last + offset, last + Vector3.up * up);
                };
            }

            /// A fixed shot that creeps slowly towards what it looks at.
            private Func<(Vector3, Vector3)> Fixed(Vector3 at, Vector3 look)
            {
                // The creep is timed from when the shot is requested. For a camera 10 units from
                // its target, the advance is min(1.6, 3) = 1.6, and at 0.09 per second it reaches
                // that limit after about 18 seconds and then stays put.
                var started = Now;
                var towards = (look - at).normalized;
                var advance = Mathf.Min(1.6f, (look - at).magnitude * 0.3f);
                return () => (at + towards * Mathf.Min(advance, (Now - started) * 0.09f), look);
            }

            /// A shot before a scene's first event.
            private void Opening(int n) {
                // Requested from Build before the first camera update, and always as a cut. Scenes
                // other than 0–3 keep the previous shot.
                switch (n) {
                // The bedroom: on the sleeping figure, from the foot of the bed.
                case 0:
                { var bed = BedAt();
                  Shoot(Fixed(bed + new Vector3(3.4f, 4.4f, -4.4f), bed + Vector3.up * 0.2f),
                        0.3f, CloseFov); break; }
                // The tower opens on a low, fixed shot at ground level looking up 11 units over
                // the far side of the room.
                case 1: Shoot(Fixed(Cell(3, 3) + new Vector3(0, 1.4f, -2), Cell(7, -5) + Vector3.up * 11), 0.25f); break;
                case 2: Shoot(Fixed(Cell(9, 2) + new Vector3(0, 15, -13), Cell(9, 1)), 0.35f); break;
                case 3: Shoot(Fixed(Cell(9, 6) + new Vector3(0, 9, -3), Cell(9, 2)), 0.4f); break;
                }
            }

            /// The shot for one event of a scene the View wrote.
            private void Frame(ViewEvent ev)
            {
                // Shots are keyed by scene and by the event's frame in the View. A frame with no
                // case leaves the current shot running, so one request can cover several events.
                switch (scene)
                {
                    // The bedroom.
                    case 0:
                        switch (ev.At)
                        {
                            case 522: Shoot(Fixed(Cell(6, 3) + new Vector3(0.8f, 1.5f, -1.8f), Cell(4, 2) + Vector3.up * 1.9f), 0.7f); break;
                            case 531:
                            { var bed = BedAt();
                              Shoot(Fixed(bed + new Vector3(1.8f, 2.6f, -2.4f), bed), 0.9f, CloseFov); break; }
                            case 539: Shoot(On(() => Avatar, Cell(3, 2), new Vector3(0, 7.2f, -6.2f), 0.4f), WaitTempo); break;
                            case 595: Shoot(Fixed(Cell(15, 3) + new Vector3(0.2f, 2.3f, -0.4f),
                                                  Cell(15, 1) + Vector3.up * 0.9f), 0.9f); break;
                            case 617: Shoot(On(() => Avatar, Cell(15, 2),
                                               new Vector3(0, 7.2f, -6.2f), 0.4f), 1.1f); break;
                            case 671: Shoot(Fixed(Cell(8, 3) + new Vector3(0.5f, 2.4f, -1f),
                                                  Cell(7, 0) + Vector3.up * 1.2f), 0.9f, CloseFov); break;
                        }
                        // Each inner switch ends in its own break, so an unmatched frame in one
                        // scene never falls into another scene's shots.
                        break;

                    case 1:
                        switch (ev.At)
                        {
                            case 695: Shoot(On(() => Avatar, Cell(0, 0), new Vector3(2.5f, 3.2f, -6.5f), 0.9f), 0.9f); break;
                            case 736: Shoot(Fixed(Cell(13, 3) + new Vector3(0.3f, 3.4f, -0.6f),
                                                  Cell(13, 1) + Vector3.up * 0.5f), 0.8f, CloseFov); break;
                            case 738: Shoot(Fixed(Cell(13, 3) + new Vector3(0.6f, 2.4f, -1.8f),
                                                  Cell(13, 1) + Vector3.up * 2)); break;
                        }
                        break;

                    case 2:
                        switch (ev.At)
                        {
                            case 758: Shoot(On(() => Slot(1), Cell(4, 0), new Vector3(1.5f, 4.5f, -8), 0.9f), 0.8f); break;
                            case 794: Shoot(Fixed(Cell(9, 3) + new Vector3(3.5f, 2.6f, -5.5f),
                                                  Cell(9, 1) + Vector3.up * 1.6f), 0.9f); break;
                            // Between the two of them, close enough to read.
                            case 816: Shoot(() => { var mid = (Of(Avatar, Cell(9, 2)) + Of(Slot(1), Cell(10, 2)))/2;
                                                    return (mid + new Vector3(0.5f, 2.3f, -4.6f), mid + Vector3.up * 1.2f); }, 1f, CloseFov); break;
                            case 830: Shoot(Fixed(Cell(13, 3) + new Vector3(0.5f, 2.5f, -1.2f),
                                                  Cell(6, 1) + Vector3.up * 1.2f), 0.8f); break;
                            case 875:
                            { var mid = (Cell(7, 1) + Cell(10, 2)) / 2;
                              Shoot(Fixed(mid + new Vector3(0, 1.9f, -6), mid + Vector3.up * 1.3f), 1.6f); break; }
                            case 887: Shoot(Fixed(Cell(10, 2) + new Vector3(0.3f, 6.5f, -1.6f), Cell(10, 2)), 1.0f, CloseFov); break;
                            // The camera stays fixed near cell (5,3) while its aim tracks the
                            // avatar, so she crosses the frame instead of the camera following
                            // her.
                            case 900: Shoot(() => { var a = Of(Avatar, Cell(9, 2));
                                                    return (Cell(5, 3) + new Vector3(0, 1.6f, -2.5f), a + Vector3.up * 1.2f); }, 1.2f); break;
                            case 927: Shoot(On (() => Avatar, Cell(10, 3), new Vector3(1.6f, 2.4f, -3.8f), 1f), 1.0f, CloseFov); break;
                            case 944: Shoot(On (() => Avatar, Cell(11, 2), new Vector3(-2.0f, 5f, -8), 0.8f), 0.8f); break;
                        }
                        break;

                    case 3:
                        switch (ev.At)
                        {
                            // Drops the requested shot, so the camera returns to the default view
                            // above and behind the room's focus.
                            case 993:
                                Follow();
                                break;
                            case 1054: Shoot(Fixed(Cell(8, 8) + new Vector3(2, 1.9f, -0.8f),
                                                  Cell(8, 4) + Vector3.up * 1.3f), 0.9f, CloseFov); break;
                            case 1071: Shoot(Fixed(Cell(8, 4) + new Vector3(0, 4.4f, -3.2f),
                                                  Cell(7, 2)), 0.8f); break;
                            case 1149: Shoot(Fixed(Cell(10, 3) + new Vector3(0.6f, 2.5f, -2.4f),
                                                   Cell(10, 2) + Vector3.up * 0.9f), 0.7f, CloseFov); break;
                        }
                        break;
                }
            }

            // The tale: three shots in turn, one per page.
            private void TaleShot(int p)
            {
                // Falls back to cell (10,2)'s neighbour when the set has no fire pit or hearth
                // recorded by Remember.
                var hearth = hearthAt ?? Cell(10, 1);
                var lady   = Cell(10, 2) + Vector3.up * 0.9f;
                // ShowPage passes shown * 3 + page. For example, paragraph 18 page 0 gives 54, and
                // 54 % 3 = 0 picks the fire. The next page moves to the table, so the shots cycle
                // as pages turn.
                switch (p % 3) {
                    // The fire.
                    case 0: Shoot(Fixed(hearth + new Vector3(1.4f, 1.6f, -3.6f),
                                        hearth + Vector3.up * 1.1f), 0.35f, CloseFov); break;
                    // The table, side on.
                    case 1: Shoot(Fixed(lady + new Vector3(-2.2f, 1.6f, -2.6f), lady), 0.35f, CloseFov); break;
                    // Back, between the two.
                    default: Shoot(Fixed(Cell(8, 3) + new Vector3(0, 3.4f, -2.2f),
                                         (lady + hearth)/2), 0.35f, WideFov); break;
                }
            }

            /// The camera, every frame: the requested shot if there is one,
            /// otherwise a view from above and behind the room's focus.
            private void MoveCamera(float dt)
            {
                // Focus is computed every frame even while a shot is in use, because the lamp
                // below falls back to it.
                var focus = Focus();
                Vector3 want, aim;
                float ease;
                if (shot != null)
                {
                    (want, aim) = shot();
                    ease = shotEase;
                }
                else
                {
                    // The default offset: higher over the bedroom, lower and closer during the
                    // tale, and otherwise 8 up and 11 back.
                    Vector3 up3 = scene == 0 ? new Vector3(0, 8.5f, -9) :
                                  tale       ? new Vector3(0, 5.5f, -7) :
                                               new Vector3(0, 8, -11);
                    want = focus + up3;
                    aim = focus + Vector3.down * 1.2f;
                    // The tale drifts at a quarter of the normal rate, so the camera barely moves
                    // behind the paragraphs.
                    ease = tale ? 0.3f : 1.2f;
                }
                // A cut puts the camera and lens straight on the new shot. The easing below then
                // has nothing left to close.
                if (cutting) { camAt = want; camLook = aim; fov = shotFov; cutting = false; }
                // An exponential ease that behaves the same at any frame rate. At 60 fps with ease
                // 1.2, k is about 0.02 per frame, and after one second about 70% of the distance
                // (1 − e^−1.2) has been covered.
                float k = 1f - Mathf.Exp(-dt * ease);
                camLook = Vector3.Lerp(camLook, aim, k);
                camAt = Vector3.Lerp(camAt, want, k);
                fov = Mathf.Lerp(fov, shotFov, k);
                Stage.CameraAt = camAt;
                Stage.LookAt = camLook;
                Stage.Fov = fov;

                // With a shot, the lamp lights what the shot looks at. Without one, it lights the
                // room's focus.
                var at = shot != null ? camLook : focus;
                // The camera's own light: a pool over the shot and a soft fill
                // from near the lens, so every figure is readable.
                var lampAt = at + new Vector3(0, 7f, -3f);
                // The lamp sits 7 up and 3 toward the camera from that point.
                if (lamp != null) lamp.transform.position = lampAt;
                // Built only when a root exists, so the fill is parented to the current set and
                // destroyed with it.
                if (fill == null && root != null)
                {
                    fill = Stage.Glow(camAt, new Color(0.7f, 0.75f, 0.9f), 0.35f, 9f, root.transform)
                        .GetComponent<Light>();
                    fill.name = "u5_intro_fill";
                }
                // Kept 35% of the way from the lens toward the look point and half a unit up, so
                // faces in frame are lit from near the camera.
                if (fill != null) fill.transform.position = Vector3.Lerp(camAt, camLook, 0.35f) + Vector3.up * 0.5f;
            }

            /// <summary>
            /// Exposed so Toggle can walk the current set's pieces.
            /// </summary>
            public GameObject Root => root;

            /// <summary>
            /// Scenes with an index below From are passed over without being built. It is set by
            /// Play from the `intro N` command.
            /// </summary>
            public int From;
            private readonly TheView view;
            private readonly List<string> story;
            private readonly SettlementPlanner planner;
            private readonly Player me;
            /// <summary>
            /// Home plus Height upward and a sideways step of (player ID &amp; 7) × 90. That gives
            /// one of eight lanes, 0 to 630 apart along x.
            /// </summary>
            public readonly Vector3 Origin;
            private readonly Vector3 home;
            private readonly Quaternion homeFacing;

            /// <summary>
            /// Set by Escape in Tick. Every waiting loop checks it, so a skip ends the picture
            /// within a frame.
            /// </summary>
            public bool Skipped;

            private bool hudWas;
            private float started;
            /// <summary>
            /// −1 until the first Build. Run checks it to know whether there is a scene to fade out
            /// before the next one.
            /// </summary>
            private int scene = -1;
            private GameObject root;
            private GameObject slab;
            private SettlementPlan plan;
            /// <summary>
            /// One entry per slot of the View, indexed by the events' Slot numbers. A null entry or
            /// a destroyed Go means the slot is empty.
            /// </summary>
            private readonly Actor[] slots = new Actor[TheView.Slots];
            /// <summary>
            /// The placed pieces of each map cell, keyed by plan.CellAt. Doors and the glass case
            /// look up their cell here.
            /// </summary>
            private readonly Dictionary<int, List<GameObject>> byCell = new();
            /// <summary>
            /// Where a bed or chair in a cell puts its user, measured by Seat. A later piece in the
            /// same cell overwrites an earlier one.
            /// </summary>
            private readonly Dictionary<int, (Vector3 at, Quaternion turn, bool bed)> seats = new();
            /// <summary>
            /// Scene 3's front-row pieces, hidden except while the avatar knocks at the door.
            /// </summary>
            private readonly List<GameObject> front = new();
            /// <summary>
            /// Moongates that are currently up. Gate adds them on opening and removes them on
            /// closing, and ClearSet destroys any left.
            /// </summary>
            private readonly List<GameObject> gates = new();
            private Light moon, lamp;
            /// <summary>
            /// True once the picture's events are done. It changes Focus, the default camera offset
            /// and ease, and makes page turns choose tale shots.
            /// </summary>
            private bool tale;
            /// <summary>
            /// Set the first time the scene-3 avatar arrives. It is not reset by ClearSet, so the
            /// walk to the door and the knock play once per playing.
            /// </summary>
            private bool knocked;
            /// <summary>
            /// float.MaxValue means no lightning. Light sets a time only for the storm scene, and
            /// Tick reschedules from there.
            /// </summary>
            private float nextFlash = float.MaxValue;

            private GameObject ui;
            private Image fader;
            private Text title;
            private Text words;
            private Text hint;
            /// <summary>
            /// Zero means no title is fading. Otherwise the title's alpha is driven from the time
            /// left.
            /// </summary>
            private float titleUntil;

            /// <summary>
            /// The smoothed camera position and aim, copied to Stage every frame. Codex also reads
            /// camAt to turn its quads toward the lens.
            /// </summary>
            private Vector3 camAt;
            private Vector3 camLook;

            /// <summary>
            /// Static, so the four ground materials and their textures are built once and shared by
            /// every later playing.
            /// </summary>
            private static Material[] groundLooks;
            private static Texture2D blueRamp;
            private Light windowLight;

            /// What she is carrying, and the props the scenes hand about.
            private bool ankhHeld;
            /// <summary>
            /// These say what Carry puts in the avatar's hands when a figure of her is made. The
            /// other fields hold the props themselves: in her hands, in the case, on the bed or on
            /// the ground.
            /// </summary>
            private bool amuletHeld;
            private GameObject heldAnkh;
            private GameObject heldAmulet;
            /// <summary>
            /// The ankh under glass in the bedroom. OpenCase flies it to her hand and clears this
            /// field.
            /// </summary>
            private GameObject caseAnkh;
            private GameObject caseGlass;
            private GameObject bedAmulet;
            private GameObject groundAnkh;
            private GameObject groundAmulet;
            /// <summary>
            /// The Shadowlord's arrow after it strikes. ShaminoFalls moves it onto the fallen
            /// figure, and Hurl takes it away.
            /// </summary>
            private GameObject stuck;
            private GameObject droppedSword;
            private GameObject candle;
            /// <summary>
            /// Counts OpenCase calls for the current set. The first lifts the glass and later ones
            /// carry the ankh; ClearEffects resets it.
            /// </summary>
            private int caseStep;
            private ParticleSystem shimmer;
            private AudioSource lute;
            /// <summary>
            /// Left at zero until the glow appears. AmuletFalls treats zero as unknown and drops
            /// from above the bed instead.
            /// </summary>
            private Vector3 glowAt;
            /// The hearth of the set, if it has one.
            private Vector3? hearthAt;

            /// <summary>
            /// Each light with its base strength and a random noise seed. TickEffects rebuilds the
            /// intensity from these every frame.
            /// </summary>
            private readonly List<(Light light, float strength, float seed)> flickers = new();
            /// <summary>
            /// Each moonbeam with the floor point it sweeps around and its phase, so the three
            /// beams move out of step.
            /// </summary>
            private readonly List<(Light light, Vector3 at, float phase)> beams = new();

            public Director(Player me)
            {
                this.me = me;
                // Throws when the data file is missing. Play catches the exception and reports
                // failure before anything is staged.
                var mapsRaw = ScenePlayer.Read("MISCMAPS.DAT")
                    ?? throw new Exception("MISCMAPS.DAT not found");
                view = new TheView(mapsRaw, Plugin.U5.Ovl);

                // Null when the story text is unavailable. Say then hides the caption panel
                // instead of showing paragraphs.
                story = Story.Available(Plugin.U5.Directory)
                    ? Story.Load(Plugin.U5.Directory, Plugin.U5.Ovl).Select(s => s.Text).ToList()
                    : null;

                // The planner turns each scene's raw map into placed pieces in Build. Its cell
                // spacing also drives Cell.
                planner = Settlements.Planner();
                home = me.transform.position;
                homeFacing = me.transform.rotation;
                // Home and facing are taken before any teleport, so Clean returns the character to
                // exactly where they started.
                Origin = home + new Vector3((me.GetPlayerID() & 7L) * 90f, Height, 0);
            }

            /// <summary>
            /// The order matters: darkness and a black fader come up before the teleport, so the
            /// move up is never seen. The HUD is hidden only once the character has arrived.
            /// </summary>
            public IEnumerator Run()
            {
                // Stage.SafeSpot is given the home position for the duration. Clean sets it back
                // to null.
                Stage.SafeSpot = home;
                started = Now;
                Stage.Darkness(true, null, 60f);
                BuildUi();
                // Starts fully black. The first scene's Fade(0) is what reveals the picture.
                SetFade(1f);

                slab = Stage.Floor(Origin + Vector3.down * Below, 30f);
                // TeleportTo is retried each frame for up to 5 scaled seconds. If it still
                // refuses, the picture carries on from wherever the character is.
                for (float w = 0; !me.TeleportTo(Origin + Vector3.down * 39.9f, Quaternion.identity, false)
                                  && w < 5f; w += Dt)
                {
                    yield return null;
                    // Leaving Run early ends the playing; Play's finally block still cleans up.
                    if (!Here) yield break;
                }
                Stage.Held = true;
                // The player's own HUD setting is saved, so Clean restores it instead of forcing
                // the HUD on.
                if (Hud.instance != null) { hudWas = Hud.instance.m_userHidden; Hud.instance.m_userHidden = true; }

                // `intro N`: the scenes before N are passed over silently.
                bool passing = From > 0;
                // A later start assumes the items were already collected. SetDressing sets these
                // again for each scene that is built.
                ankhHeld = amuletHeld = From > 0;

                // view.Run yields the View's events lazily in order. All timing comes from the
                // waits inside this loop, never from the event stream itself.
                foreach (var ev in view.Run())
                {
                    // Checked before each event. A dead, swapped or skipping player stops the
                    // picture at the next event.
                    if (!Here || Skipped) yield break;
                    // Recomputed only at scene boundaries, so every event of a passed-over scene
                    // is skipped, including its Build and shots.
                    if (ev.Kind == ViewEventKind.Scene) passing = ev.Scene < From;
                    if (passing) continue;

                    // A paragraph cued by this frame is shown before the event acts. Say first
                    // waits for the previous paragraph to be read. Scene events are excluded
                    // because the Scene case shows their heading after building the set.
                    if (Cues.TryGetValue(ev.At, out int cue) && ev.Kind != ViewEventKind.Scene && cue != shown)
                        yield return Say(cue);

                    // The shot is requested before Before runs, so even replaced events get their
                    // camera move.
                    Frame(ev);

                    // A few of the picture's moments are played here rather than
                    // by the View's own events.
                    bool instead = false;
                    // Before is not itself a coroutine: it calls `instead` immediately and returns
                    // an enumerator or null. The flag is therefore set by the time it is checked
                    // below.
                    var changed = Before(ev, () => instead = true);
                    if (changed != null) yield return changed;
                    if (instead) continue;

                    switch (ev.Kind)
                    {
                        case ViewEventKind.Scene:
                            // The first scene has nothing to fade out of, since the fader is
                            // already black.
                            if (scene >= 0) yield return Fade(1f, 1.2f);
                            Build(ev.Scene);
                            // With no cue at this frame, Say(−1) still waits for the last
                            // paragraph's reading time and then hides the panel. The title appears
                            // over a clean screen.
                            yield return Say(Cues.TryGetValue(ev.At, out int heading) ? heading : -1);
                            ShowTitle(view.Caption[ev.Scene]);
                            yield return Fade(0f, 1.5f);
                            break;

                        case ViewEventKind.Wait:
                            // Wait events use WaitTempo (1.3) rather than Tempo (2.2), so pauses
                            // stretch less than movements do.
                            yield return Wait(ev.Frames * TheView.Tick * WaitTempo);
                            break;

                        case ViewEventKind.Place:
                            yield return Place(ev);
                            break;
                        case ViewEventKind.Remove:
                            Remove(ev.Slot);
                            break;
                        case ViewEventKind.Move:
                            Walk(ev.Slot, ev.X, ev.Y);
                            // Walk queues one square, and the event's frames are then played out
                            // while Tick moves the figure toward it.
                            yield return Wait(Frames(ev.Frames));
                            break;

                        case ViewEventKind.Ground:
                            Ground(ev.X, ev.Y, ev.Tile);
                            break;
                        case ViewEventKind.GateOpens:
                            // Opening and closing share one routine, which takes at least 2.5
                            // seconds whatever the event asks for.
                            yield return Gate(ev.X, ev.Y, true, Frames(ev.Frames));
                            break;
                        case ViewEventKind.GateCloses:
                            yield return Gate(ev.X, ev.Y, false, Frames(ev.Frames));
                            break;

                        case ViewEventKind.DissolveIn:
                        case ViewEventKind.DissolveOut:
                            // A dissolve scales the slot's figure in or out over the event's time,
                            // and waits the same time even if the slot is empty.
                            yield return Dissolve(ev.Slot,
                                ev.Kind == ViewEventKind.DissolveIn, Frames(ev.Frames));
                            break;

                        case ViewEventKind.Bolt:
                            yield return Bolt(ev.Slot, Frames(ev.Frames));
                            break;
                    }

                    {
                        // After-effects run only for events that were not replaced, because
                        // replaced events `continue` before reaching this block.
                        var changedAfter = After(ev);
                        if (changedAfter != null) yield return changedAfter;
                    }
                }

                // The tale: every paragraph after the picture's own, over the
                // held shot.
                tale = true;
                // Paragraph 17 onward are the ones no cue in the picture shows. Each Say waits for
                // the previous paragraph to be read before showing the next.
                if (story != null)
                    for (int p = 17; p < story.Count && Here && !Skipped; p++)
                        yield return Say(p);
                // Gives the last paragraph its full reading time, then hides the panel.
                yield return Say(-1);
                // A skip or a lost player ends without the closing fade. Clean then removes the
                // black UI anyway.
                if (Here && !Skipped) yield return Fade(1f, 2f);
            }

            /// <summary>
            /// All of the picture's clocks scale with Speed. At Speed 2, Wait(4) lasts 2 real
            /// seconds.
            /// </summary>
            private static float Now => Time.time * Speed;
            private static float Dt => Time.deltaTime * Speed;

            /// <summary>
            /// False once the character dies, is destroyed, or is no longer the local player. Every
            /// loop stops on it.
            /// </summary>
            private bool Here =>
                me != null && me == Player.m_localPlayer && !me.IsDead();

            /// <summary>
            /// Converts View frames to seconds, slowed by Tempo. For example, 10 frames last 22 ×
            /// TheView.Tick seconds.
            /// </summary>
            private static float Frames(int n) => n * TheView.Tick * Tempo;

            /// <summary>
            /// The single per-frame step of the whole stage. Every coroutine that waits inside Run
            /// calls it once before yielding; coroutines started separately do not.
            /// </summary>
            private void Tick()
            {
                float dt = Dt;
                foreach (var a in slots)
                {
                    // Still figures (seated, lying, floating, props) and empty slots are neither
                    // moved nor animated here.
                    if (a?.Go == null || a.Still) continue;

                    float speed = 0;
                    if (a.Path.Count > 0)
                    {
                        var target = a.Path.Peek();
                        var there = target - a.Pos;
                        // Only the horizontal distance is walked. The target's height is taken on
                        // the frame the figure arrives.
                        there.y = 0;
                        float want = a.Speed * dt;
                        // Snaps onto the square when this frame's step would reach or pass it. At
                        // speed 2.4 and 20 ms per frame, that step is 0.048 units.
                        if (there.magnitude <= want)
                        {
                            a.Go.transform.position = target;
                            a.Path.Dequeue();
                        }
                        else
                        {
                            a.Go.transform.position += there.normalized * want;
                        }
                        // Turning is skipped for a near-zero direction, because LookRotation needs
                        // a non-zero vector.
                        if (there.sqrMagnitude > 0.0001f)
                            a.Go.transform.rotation = Quaternion.Slerp(
                                a.Go.transform.rotation, Quaternion.LookRotation(there),
                                Mathf.Min(1, dt * 10));
                        speed = a.Speed;
                    }
                    if (a.Anim != null)
                    {
                        a.Anim.SetFloat("forward_speed", speed);
                        a.Anim.SetBool("onGround", true);
                    }
                }

                // Outside the storm, nextFlash is float.MaxValue and this never fires. In the
                // storm, strikes come every 4 to 10 scaled seconds, 5–30 units ahead of the origin
                // and up to 30 to either side.
                if (Now > nextFlash)
                {
                    nextFlash = Now + UnityEngine.Random.Range(4f, 10f);
                    Plugin.Instance.StartCoroutine(Flash(
                        Origin + new Vector3(UnityEngine.Random.Range(-30f, 30f), 0,
                                             UnityEngine.Random.Range(5f, 30f)),
                        UnityEngine.Random.Range(0.4f, 0.8f)));
                }

                // The camera moves after the figures, so a shot that follows someone uses this
                // frame's position.
                MoveCamera(dt);
                TickEffects();

                // The scene's title fades out over its last second and a half.
                if (title != null && titleUntil > 0)
                {
                    float left = titleUntil - Now;
                    var c = title.color;
                    // The title holds full for 4.5 of its 6 seconds. The alpha then falls as left
                    // / 1.5, reaching zero when time runs out.
                    c.a = Mathf.Clamp01(left / 1.5f); title.color = c;
                    if (left <= 0) titleUntil = 0;
                }

                // Read by every waiting loop, so the picture ends within a frame.
                if (ZInput.GetKeyDown(KeyCode.Escape)) Skipped = true;
                // Next is consumed by TurnPages for an inner page, or by Read on the last one. Say
                // clears it before showing a new paragraph.
                if (ZInput.GetKeyDown(KeyCode.Space) || ZInput.GetKeyDown(KeyCode.E) || ZInput.GetButtonDown("JoyUse"))
                    next = true;

                // Runs last, so a keypress in this frame can turn the page at once.
                TurnPages();
            }

            /// <summary>
            /// The default camera looks here. It is also where the lamp goes when no shot is
            /// requested.
            /// </summary>
            private Vector3 Focus()
            {
                // During the tale the focus is fixed on the table cell, whoever is on stage.
                if (tale) return Cell(10, 2) + Vector3.up * 0.8f;
                // The avatar if she is there, otherwise the middle of everyone.
                var avatar = slots.FirstOrDefault(a => a?.Go != null && a.Who.StartsWith("avatar"));
                Vector3 who;
                if (avatar != null) who = avatar.Pos;
                else
                {
                    // Without the avatar, the average position of every figure is used, leaving
                    // out the ankh. With nobody on stage it falls back to cell (9,2).
                    var figures = slots.Where(a => a?.Go != null && a.Who != "ankh").ToList();
                    who = figures.Count > 0 ? figures.Aggregate(Vector3.zero, (s, a) => s + a.Pos) / figures.Count
                                            : Cell(9, 2);
                }

                // Held to the room's middle row, between its two ends.
                var pants  = Cell( 4, 2);
                var shirt  = Cell(14, 2);
                // Clamped between columns 4 and 14. The default view can never drift past either
                // end of the room.
                who.x = Mathf.Clamp(who.x, pants.x, shirt.x);
                // The depth is pinned to row 2, so the default camera tracks only left and right.
                who.z = Cell(0, 2).z;

                return who + Vector3.up * 0.8f;
            }

            /// <summary>
            /// Ends early on a skip or a lost player. Tick always runs at least once, so even
            /// Wait(0) advances one frame.
            /// </summary>
            private IEnumerator Wait(float seconds)
            {
                float until = Now + seconds;
                // The comparison uses scaled time, so Speed shortens waits in proportion.
                do { Tick(); yield return null; } while (Now < until && Here && !Skipped);
            }

            /// Paragraph on screen now, and when it went up.
            private int shown = -1;
            /// <summary>
            /// Used only by the timing log in Say, which reports how long each paragraph was up.
            /// </summary>
            private float shownAt;

            // A paragraph is shown one page at a time, advancing when a page has
            // been up long enough to read or on request; the scene waits for a
            // whole paragraph before the next one replaces it.
            private float readFor;
            /// <summary>
            /// When the current page went up and how long it must stay. TurnPages and Read compare
            /// Now against pageAt + readFor.
            /// </summary>
            private float pageAt;
            private int page;
            private List<string> pages;
            /// <summary>
            /// Set by a keypress in Tick. It skips the rest of the current page's reading time.
            /// </summary>
            private bool next;

            /// <summary>
            /// A paragraph index outside the story, or −1, hides the panel instead. That is how Run
            /// clears captions between scenes and at the end.
            /// </summary>
            private IEnumerator Say(int p)
            {
                // Noted so the timing log can show how long the scene was held back waiting for
                // the reader.
                float held = Now;
                // The previous paragraph's last page is given its reading time.
                while (shown >= 0 && !Read() && Here && !Skipped) { Tick(); yield return null; }
                // Logged only when Speed is not 1, which is when timings are being tried out.
                if (Speed != 1f && shown >= 0)
                    Plugin.Log.LogInfo($"Intro timing: paragraph {shown} was up {Now - shownAt:0.0} s ({pages?.Count ?? 0} pages), the scene held {Now - held:0.0} s for it; at {Now - started:0.0} s");
                // A keypress that ended the previous paragraph must not also skip the first page
                // of this one.
                next = false;

                // Also covers a missing story, so every caption call is harmless without the text.
                if (p < 0 || story == null || p >= story.Count)
                {
                    if (words != null) words.transform.parent.gameObject.SetActive(false);
                    shown = -1;
                    pages = null;
                    yield break;
                }

                shown = p;
                shownAt = Now;
                // Story.Pages splits the paragraph, and 45 is the size handed to it for each page.
                pages = Story.Pages(story[p], 45);
                ShowPage(0);
            }

            /// <summary>
            /// True with no paragraph, or on the last page once it has been up long enough or Next
            /// was pressed. The &amp;&amp; binds before the ||, so earlier pages never count as
            /// read.
            /// </summary>
            private bool Read() => pages == null || page >= pages.Count - 1 &&
                (next || Now >= pageAt + readFor);

            /// <summary>
            /// Only inner pages turn automatically. The last page waits for Read, so Say decides
            /// when the paragraph ends.
            /// </summary>
            private void TurnPages()
            {
                if (pages == null || page >= pages.Count - 1) return;
                // Next is cleared here so one press turns one page.
                if (next || Now >= pageAt + readFor) { next = false; ShowPage(page + 1); }
            }

            private void ShowPage(int i)
            {
                page = i;
                pageAt = Now;
                var text = pages[i];
                // Four words per second with a 4-second floor. A 30-word page stays 7.5 seconds,
                // and a 10-word page the full 4.
                readFor = Mathf.Max(MinRead, Story.Words(text) / ReadRate);
                // Only during the tale does each new page also request a new camera shot.
                if (tale) TaleShot(shown * 3 + i);
                if (words == null) return;
                words.transform.parent.gameObject.SetActive(true);
                words.text = text;
                // The panel grows to the page's height.
                var h = LayoutUtility.GetPreferredHeight(words.rectTransform);
                // The text's preferred height for its content. The panel below is set 22 taller as
                // padding.
                words.rectTransform.sizeDelta = new Vector2(words.rectTransform.sizeDelta.x, h);
                ((RectTransform)words.transform.parent).sizeDelta =
                    new Vector2(((RectTransform)words.transform.parent).sizeDelta.x, h + 22);
            }

            /// <summary>
            /// World position of a stage cell: the plan's local offsets of the stage's column and
            /// row, added to Origin at floor height.
            /// </summary>
            private Vector3 Cell(int c, int r) =>
                Origin + new Vector3(plan.LocalX(TheView.StageX + c), 0,
                                     plan.LocalZ(TheView.StageY + r));

            /// <summary>
            /// An index into the full map, which is TheView.StageSize wide. Doors, the glass case
            /// and Sit look up cells by this number.
            /// </summary>
            private int MapCell(int c, int r) => (TheView.StageY + r) * TheView.StageSize + TheView.StageX + c;

            // ---------------------------------------------------------------
            //  The scenes
            // ---------------------------------------------------------------

            private void Build(int n)
            {
                // The old set goes first, including its actors, gates, props and effect
                // references. Nothing from one scene leaks into the next.
                ClearSet();
                scene = n;

                var raw = view.Stage(n);
                // Every scene is planned as a meadow dwelling. The plan gives each piece's prefab
                // and pose and the ground's paint and water per cell.
                plan = planner.PlanMap(raw, "dwelling", Core.VBiome.Meadows, false);

                // Every piece, light and effect of the scene is parented here, so destroying the
                // root in ClearSet removes the whole set at once.
                root = new GameObject($"u5_intro_scene{n}");
                root.transform.position = Origin;
                var ground = Ground(raw);
                if (ground != null) ground.transform.SetParent(root.transform, true);
                int placed = 0;
                foreach (var p in plan.Pieces)
                {
                    var go = Piece(p);
                    if (go == null) continue;
                    placed++;
                    // The cell index is read below as 32 cells to a row: cell / 32 is the row, and
                    // cell % 32 is the column.
                    int cell = plan.CellAt(p.X, p.Z);
                    if (!byCell.TryGetValue(cell, out var list)) byCell[cell] = list = new();
                    list.Add(go);

                    // In scene 3, the pieces of row 18 are collected as the house front. They are
                    // hidden straight away and shown only while the avatar walks up and knocks.
                    if (n == 3 && cell / 32 == 18) front.Add(go);
                }
                foreach (var f in front) f.SetActive(false);
                // Light runs before SetDressing, because the bedroom's Clouds coroutine needs the
                // window light and moon that Light creates.
                Light(n);
                SetDressing(n);
                Plugin.Log.LogInfo($"Intro stage: \"{view.Caption[n]}\" built of {placed} of {plan.Pieces.Count} pieces");
                // The fill light died with the old root. Clearing the reference makes MoveCamera
                // build a new one on this set.
                fill = null;
                Opening(n);
                cutting = true;
                // With a dt of zero the ease factor is 0, so this call only performs the pending
                // cut onto the opening shot.
                MoveCamera(0);
                // A touch further back than the first shot.
                camAt += (camAt - camLook).normalized * 2.5f + Vector3.up * 0.5f;
            }

            /// One placed thing, posed as the plan says.
            private GameObject Piece(Core.Placement p)
            {
                // Placements carry a prefab name and a pose. Pieces whose prefab the game lacks
                // are skipped and counted out in Build's log.
                string prefab = p.Prefab;
                float wantsHeight = 0;

                // The tower's pile of stones stands as a single standing stone.
                if (prefab == "stone_pile" && scene == 1) { prefab = "RockFinger"; wantsHeight = 2.2f; }

                // Trees in the back rows are swapped for bushes and small trees.
                int z = plan.CellAt(p.X, p.Z) / 32;
                // A tree in row 12 or beyond is swapped by (X + Z) % 3: below 1 for a bush, below
                // 2 for small beech 1, otherwise small beech 2. For example, X + Z = 7.5 gives
                // 1.5, which is small beech 1.
                if (prefab == "Beech1" || prefab == "Oak1")
                {
                    if (z >= 12)
                        prefab = (p.X + p.Z) % 3f < 1f ? "Bush01"
                               : (p.X + p.Z) % 3f < 2f ? "Beech_small1" : "Beech_small2";
                }

                // A missing prefab returns null. Build then skips the placement instead of failing
                // the scene.
                var prefabGo = ZNetScene.instance.GetPrefab(prefab);
                if (prefabGo == null) return null;

                var rot = Quaternion.Euler(0, p.Yaw, 0);
                // Turned pieces add a tilt about X, then a spin about Y, then a roll about Z,
                // applied after the yaw in that order.
                if (p.Turned) rot *= Quaternion.Euler(p.Tilt, 0, 0) * Quaternion.Euler(0, p.Spin, 0) *
                                     Quaternion.Euler(0, 0, p.Roll);
                var at = Origin + new Vector3(p.X, p.Y, p.Z);
                // Placement scale multiplies the prefab's own local scale below, rather than
                // replacing it.
                var scale = p.Scaled ? new Vector3(p.SX, p.SY, p.SZ) : Vector3.one;

                // Where a bed or chair puts whoever uses it, measured on the prefab.
                Seat(prefabGo, at, rot, scale, p);

                var go = Stage.Still(prefabGo, at, rot, 1, 1, root.transform);
                // Scaled after Stage.Still has placed the piece. Fit, when asked, then rescales
                // the result to a set height.
                go.transform.localScale = Vector3.Scale(prefabGo.transform.localScale, scale);
                if (wantsHeight > 0) Fit(go, wantsHeight);

                // The repainted look, if the piece has one; only the look's own
                // behaviour is kept on it.
                if (p.Look is not null)
                {
                    // A look that fails to apply leaves the piece in its stock appearance. When a
                    // look is present, every behaviour but U5Look is removed; pieces without a
                    // look keep all their components.
                    try { Looks.Apply(go, p.Look); }
                    catch (Exception) { }
                    foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                        if (!(mb is U5Look)) Object.Destroy(mb);
                }
                // Fires burn everywhere but in the bedroom.
                if (scene != 0 && (prefab == "fire_pit" || prefab == "hearth" || prefab == "piece_walltorch"))
                    DungeonLooks.Burn(go);

                // Records the hearth's position, which TaleShot and SetDressing use to light and
                // frame the fire.
                Remember(prefab, go);
                return go;
            }

            /// Scales a piece to a height, its lowest point on the floor.
            private void Fit(GameObject go, float height)
            {
                // Combined world bounds of all the piece's renderers. Nothing is changed for a
                // piece with no renderers or no height.
                var rs = go.GetComponentsInChildren<Renderer>();
                if (rs.Length == 0) return;
                var bounds = rs[0].bounds;
                foreach (var r in rs) bounds.Encapsulate(r.bounds);
                if (bounds.size.y < 0.01f) return;

                // Scales by the ratio of wanted to measured height. For example, a 1.1-tall stone
                // fitted to 2.2 doubles.
                go.transform.localScale *= height / bounds.size.y;
                // The pivot-to-bottom distance grows by the same ratio, so this puts the lowest
                // point 0.3 below the floor, sinking it slightly into the ground.
                go.transform.position = new Vector3(go.transform.position.x,
                    Origin.y - 0.3f + (go.transform.position.y - bounds.min.y) * height / bounds.size.y,
                    go.transform.position.z);
            }

            /// <summary>
            /// Measured on the prefab before the copy is made, then moved into the placement's
            /// position, rotation and scale.
            /// </summary>
            private void Seat(GameObject prefab, Vector3 pos, Quaternion rot, Vector3 scale, Core.Placement p)
            {
                Transform mark = null;
                bool bed = false;
                var b = prefab.GetComponentInChildren<Bed>(true);
                // A bed's spawn point takes precedence. A chair's attach point is used only when
                // the prefab has no bed point.
                if (b != null && b.m_spawnPoint != null) { mark = b.m_spawnPoint; bed = true; }
                var c = prefab.GetComponentInChildren<Chair>(true);
                if (mark == null && c != null && c.m_attachPoint != null) mark = c.m_attachPoint;
                if (mark == null) return;

                var root = prefab.transform;
                // The mark's offset in the prefab root's own frame, so the prefab's stored pose
                // does not count twice.
                var here = Quaternion.Inverse(root.rotation) * (mark.position - root.position);
                var facing = rot * (Quaternion.Inverse(root.rotation) * mark.rotation);
                // Beds raise their user half a unit, above the spawn point.
                var seat = pos + rot * Vector3.Scale(here, scale) + (bed ? Vector3.up * 0.5f : Vector3.zero);
                // Keyed by the placement's plan cell, the same key Sit compares with MapCell.
                seats[plan.CellAt(p.X, p.Z)] = (seat, facing, bed);
            }

            // ---------------------------------------------------------------
            //  The ground: the floor and the water, from the map
            // ---------------------------------------------------------------

            private GameObject Ground(byte[] raw)
            {
                // Builds the floor as one mesh, with one quad for every cell the raw map marks as
                // part of the stage.
                const int size = TheView.StageSize;
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var water = new List<int>();

                // One submesh per look: grass, earth, stone and planks (GroundLooks).
                var byLook = new[] { new List<int>(), new List<int>(), new List<int>(), new List<int>() };

                // Half a cell's width, so each quad reaches exactly to its neighbours' edges.
                var grid = plan.Tile / 2f;

                for (int i = 0; i < size; i++)
                for (int k = 0; k < size; k++)
                {
                    int cell = i * size + k;
                    // Cells marked Nothing get no floor, so the ground follows the stage's
                    // outline.
                    if (raw[cell] == TheView.Nothing) continue;

                    var paint = plan.GroundPaint[cell];
                    bool wet = plan.Water[cell];
                    // Water, dirt and cultivated ground use the earth look, planks the wood look,
                    // paving the stone look, and everything else grass. These are indices 1, 3, 2
                    // and 0 of GroundLooks.
                    int look = wet || paint == Paint.Dirt || paint == Paint.Cultivated ? 1
                             : paint == Paint.Planks ? 3
                             : paint == Paint.Paved ? 2 : 0;

                    float x = plan.LocalX(k);
                    float z = plan.LocalZ(i);
                    // Water cells sink to −0.8, so the water surface added below sits 0.25 under
                    // the dry floor.
                    float level = wet ? -0.8f : 0;
                    int first = verts.Count;

                    foreach (var (dx, dz) in new[] { (-1,-1), (-1,1), (1,1), (1,-1) })
                    {
                        verts.Add(new Vector3(x + dx * grid, level, z + dz * grid));
                        // Two cells share one repeat of the ground texture. Rows are counted from
                        // the far side, so the texture is not mirrored.
                        uvs.Add(new Vector2((k + (dx+1)/2f) / 2f, (size - i + (dz-1)/2f) / 2f));
                    }
                    // Two triangles per quad. Water cells are added a second time to their own
                    // list, which the water surface reuses.
                    foreach (int v in new[] { first, first + 1, first + 2, first, first + 2, first + 3 })
                        byLook[look].Add(v);
                    if (wet) foreach (int v in new[] { first, first + 1, first + 2, first, first + 2, first + 3 })
                        water.Add(v);
                }

                // With no stage cells there is no floor at all, and Build leaves the root bare.
                if (verts.Count == 0) return null;

                var g = new GameObject("u5_intro_ground");
                g.transform.position = Origin;
                // 32-bit indices, so the mesh is not held to the 65535-vertex limit of 16-bit
                // ones.
                var mesh = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                mesh.subMeshCount = byLook.Length;
                for (int i = 0; i < byLook.Length; i++) mesh.SetTriangles(byLook[i], i);
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                // The materials come in the same order as the submeshes: grass, earth, stone,
                // planks.
                g.AddComponent<MeshRenderer>().sharedMaterials = GroundLooks();

                // The water itself, a surface over the sunken cells.
                if (water.Count > 0)
                {
                    var surface = new GameObject("u5_intro_water");
                    surface.transform.SetParent(g.transform, false);
                    // Raised 0.55 over the sunken floor: −0.8 + 0.55 puts the surface at −0.25.
                    surface.transform.localPosition = Vector3.up * 0.55f;
                    var wmesh = new Mesh();
                    wmesh.SetVertices(verts);
                    wmesh.SetTriangles(water, 0);
                    wmesh.RecalculateNormals();
                    wmesh.RecalculateBounds();
                    surface.AddComponent<MeshFilter>().sharedMesh = wmesh;
                    var shader = Shader.Find("Sprites/Default");
                    var mr = surface.AddComponent<MeshRenderer>();
                    // A dark, mostly opaque blue when the sprite shader exists. Otherwise the
                    // fourth cave material is used.
                    mr.sharedMaterial = shader != null
                        ? new Material(shader) { color = new Color(0.03f, 0.07f, 0.13f, 0.9f) }
                        : DungeonLooks.Materials(DungeonStyle.Cave)[3];
                }

                return g;
            }

            /// The four ground looks, made once: a noisy texture between two
            /// colours on a plain lit material.
            private static Material[] GroundLooks()
            {
                // Built once and kept in a static field for every later set.
                if (groundLooks != null) return groundLooks;

                // The stock stone material is kept as a fallback, should none of the lit shaders
                // below be found.
                var stone = StockMaterial("stone_floor_2x2");
                StockMaterial("wood_floor");

                // Tries the standard shader, then two diffuse fallbacks, in that order.
                Shader lit = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")
                          ?? Shader.Find("Diffuse");
                Material Plain(Color a, Color b, int seed)
                {
                    // Returns null when there is neither a shader nor a stone material. The
                    // renderer then gets an empty slot for that look.
                    if (lit == null && stone == null) return null;
                    var m = lit != null ? new Material(lit) : new Material(stone);
                    m.name = "u5_intro_ground";
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.05f);
                    var t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                        { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
                    var rnd = new System.Random(seed);
                    for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                    {
                        // 60% smooth Perlin noise with 40% per-pixel grain. The seed shifts the
                        // noise sideways so each look's pattern differs.
                        float n = Mathf.PerlinNoise(x / 9f + seed, y / 9f) * 0.6f + (float)rnd.NextDouble() * 0.4f;
                        t.SetPixel(x, y, Color.Lerp(a, b, n));
                    }
                    t.Apply();
                    m.mainTexture = t;
                    // White tint, so the generated texture shows in its own colours.
                    if (m.HasProperty("_Color")) m.color = Color.white;
                    // Clears maps that could come over from the stone material, so the plain
                    // texture alone decides the look.
                    foreach (var p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
                        if (m.HasProperty(p)) m.SetTexture(p, null);
                    return m;
                }
                Plugin.Log.LogInfo("Intro stage: ground shader " + (lit != null ? lit.name : "none"));
                // Each look is a pair of dark and light colours with its own seed, in the order
                // the submeshes expect.
                groundLooks = new[] { Plain(new Color(0.08f,0.12f,0.05f), new Color(0.19f,0.25f,0.11f), 3),
                                      Plain(new Color(0.16f,0.11f,0.06f), new Color(0.30f,0.22f,0.13f), 7),
                                      Plain(new Color(0.25f,0.24f,0.23f), new Color(0.42f,0.40f,0.37f), 11),
                                      Plain(new Color(0.30f,0.20f,0.11f), new Color(0.42f,0.30f,0.17f), 13) };
                return groundLooks;
            }

            // ---------------------------------------------------------------
            //  The light
            // ---------------------------------------------------------------

            private void Light(int n)
            {
                // Per scene: the storm scene is 2, the bedroom 0, and other scenes share a clear
                // night. Only the environment changes when EnvMan exists; darkness, moon and lamp
                // are set either way.
                var env = EnvMan.instance;
                var nightColour = n == 2 ? new Color(0.02f, 0.02f, 0.03f) : new Color(0.01f, 0.015f, 0.035f);
                var mood = n == 2 ? "U5_Storm"
                         : n == 0 ? "U5_Bedroom"
                                  : "U5_Night";
                if (env != null)
                {
                    // Each branch sets the environment's colours and a value, plus a weather name,
                    // or none for the bedroom.
                    if (n == 2)
                        Stage.Environment(env, mood, new Color(0.2f, 0.21f, 0.25f), nightColour, 0.03f, "ThunderStorm");
                    else if (n == 0)
                        Stage.Environment(env, mood, new Color(0.2f, 0.21f, 0.3f), Color.black, 0.02f, null);
                    else
                        Stage.Environment(env, mood, new Color(0.22f, 0.25f, 0.36f), nightColour, 0.02f, "Clear");
                }
                // Darkness is switched on again with this scene's night colour and mood, on top of
                // the darkness Run started with.
                Stage.Darkness(true, nightColour, 70f, mood);

                // The moon: high and dim.
                var moonGo = new GameObject("u5_intro_moon");
                moonGo.transform.SetParent(root.transform, false);
                moonGo.transform.rotation = Quaternion.Euler(55, -25, 0);
                moon = moonGo.AddComponent<Light>();
                moon.type = LightType.Directional;
                moon.color = new Color(0.55f, 0.65f, 1f);
                // Moon strength by scene: dimmest in the bedroom (0.15), then the storm (0.3) and
                // the last scene (0.45); the tower gets 0.75.
                moon.intensity = n == 2 ? 0.3f
                               : n == 3 ? 0.45f
                               : n == 0 ? 0.15f
                               : 0.75f;
                // Only the tower's moonlight casts shadows.
                moon.shadows = n == 1 ? LightShadows.Soft : LightShadows.None;

                // The camera's own light, moved with the shot (MoveCamera).
                var lampGo = Stage.Glow(Origin + Vector3.up * 7, n == 3 ? new Color(1f, 0.82f, 0.62f)
                                                               : new Color(0.72f, 0.78f, 1f),
                                         n == 3 ? 0.6f : n == 0 ? 0.7f : 1.1f, 24f, root.transform);
                // Kept so MoveCamera can move it with each shot. It is warm in the last scene and
                // cool elsewhere.
                lamp = lampGo.GetComponent<Light>();

                // The bedroom's window: moonlight from outside, onto the bed.
                if (n == 0)
                {
                    var sill = Cell(2, 2);
                    // A spot from outside the window cell, aimed at the bed's corner. Clouds dims
                    // it over the first 14 seconds.
                    windowLight = Stage.Spot(sill + new Vector3(-3, 4, 0), Cell(3, 3),
                        new Color(0.6f, 0.7f, 1f), 3.5f, 16f, 70f, root.transform).GetComponent<Light>();
                }

                // The first lightning comes 2 scaled seconds after the storm set is built. Tick
                // schedules the rest.
                nextFlash = n == 2 ? Now + 2 : float.MaxValue;
            }

            /// Lightning out of the storm, lighting the moon for a moment, and
            /// the thunder a little after.
            private IEnumerator Flash(Vector3 at, float strength)
            {
                // Started from Tick on the plugin. It stops if the scene has no moon, and each
                // step checks the moon again because ClearSet may destroy it in between.
                if (moon == null) yield break;
                var flare = Stage.Glow(at + Vector3.up * 25f,
                    new Color(0.85f, 0.9f, 1f), 6f * strength, 80f, root.transform);

                float was = moon.intensity;
                // Bright, then double its base, then bright again, then back. The steps take 0.08,
                // 0.06 and 0.1 seconds of game time, which Speed does not affect.
                moon.intensity = 1.6f * strength;
                yield return new WaitForSeconds(0.08f);
                if (moon != null) moon.intensity = was * 2;
                yield return new WaitForSeconds(0.06f);
                if (moon != null) moon.intensity = 1.2f * strength;
                yield return new WaitForSeconds(0.1f);
                if (moon != null) moon.intensity = was;

                if (flare != null) Object.Destroy(flare);

                // Thunder follows 0.3 to 1.2 seconds later, and only while the intro is still
                // playing.
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.3f, 1.2f));
                if (Playing) Stage.Thunder(camAt, strength);
            }

            // ---------------------------------------------------------------
            //  Cast and room
            // ---------------------------------------------------------------

            private void ClearSet()
            {
                // Actors and gates are destroyed one by one because Remove and Gate may have left
                // entries that are not under the root.
                foreach (var a in slots) if (a?.Go != null) Object.Destroy(a.Go);
                Array.Clear(slots, 0, slots.Length);
                foreach (var g in gates) if (g != null) Object.Destroy(g);
                gates.Clear();
                if (root != null) Object.Destroy(root);
                root = null;
                byCell.Clear();
                seats.Clear();
                front.Clear();
                ClearEffects();
                // Lightning stops with the set. Light enables it again only for the storm.
                nextFlash = float.MaxValue;
            }

            private void Ground(int x, int y, int tile)
            {
                // Cells with no placed pieces are ignored. Only pieces whose name contains "door"
                // react to tile changes.
                if (!byCell.TryGetValue(MapCell(x, y), out var list)) return;

                // A door in the cell shows while the tile is a door (184).
                foreach (var go in list)
                    if (go != null && go.name.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The sound plays only when visibility changes. The door disappearing
                        // counts as opening and reappearing as closing.
                        if (go.activeSelf != (tile == TheView.Door)) DoorSound(go.transform.position, tile != TheView.Door);
                        go.SetActive(tile == TheView.Door);
                    }
            }

            /// Who a tile of the View stands for; the same tile is a different
            /// figure in the bedroom than elsewhere.
            private string Who(int tile) => (tile + 256) switch {
                282        => scene == 0 ? "avatar_asleep" : "shamino_abed",
                278        => "glow",
                336        => scene == 0 ? "avatar_night" : "iolo",
                332        => "avatar",
                305        => "avatar_seated",
                324        => "shamino",
                286        => "shamino_down",
                306        => "iolo_lute",
                508        => "shadowlord",
                261 or 262 => "ankh",
                _          => "someone"
            };

            private IEnumerator Place(ViewEvent ev)
            {
                // A known figure keeps its slot when redrawn. Any other figure replaces whatever
                // stood in the slot.
                string who = Who(ev.Tile);
                var at = Cell(ev.X, ev.Y);
                var existing = slots[ev.Slot];

                // Same slot and same figure means the View moved it by one square, so it walks
                // instead of popping.
                if (existing?.Go != null && existing.Who == who)
                {
                    // The same figure drawn again is a step, not an arrival.
                    Walk(ev.Slot, ev.X, ev.Y);
                    yield break;
                }

                // The old figure is removed before the special case below as well, so the scene-3
                // avatar never doubles up.
                Remove(ev.Slot);

                // The last scene: the avatar and Shamino walk up to the door,
                // she knocks, and they go in.
                if (scene == 3 && who == "avatar" && !knocked)
                {
                    // Shown once: the house front appears, and the avatar and Shamino are made at
                    // the street end instead of where the event puts her.
                    knocked = true;
                    foreach (var f in front) if (f != null) f.SetActive(true);

                    // Shamino goes into slot 1, where the View's later events for him expect to
                    // find him.
                    var lady = slots[ev.Slot] = Make(who, Cell(8, 8));
                    var shamino = slots[1] = Make("shamino", Cell(9, 9));
                    // Both walk up at 1.6 instead of the default 2.4. Without Shamino the avatar
                    // keeps the default.
                    if (shamino != null) lady.Speed = shamino.Speed = 1.6f;

                    foreach (int y in new[] { 7, 6, 5 }) lady.Path.Enqueue(Cell(8, y));
                    foreach (int y in new[] { 8, 7, 6 }) shamino?.Path.Enqueue(Cell(8, y) + Vector3.right * 0.9f);
                    // The scene waits only on her path. Shamino's, set 0.9 to the side, finishes
                    // on its own while Tick runs.
                    while (lady.Path.Count > 0 && Here && !Skipped) { Tick(); yield return null; }

                    // Faces the door squarely before the knocking pose, whatever direction she
                    // walked from.
                    lady.Go.transform.rotation = Quaternion.LookRotation(Vector3.forward);
                    Stage.Pose(lady.Go, "challenge");
                    Knock(Cell(8, 4));
                    yield return Wait(2.5f);

                    // Redraws the door cell with tile 68. Its door pieces stay visible only if
                    // that equals TheView.Door, and a change plays the door sound.
                    Ground(8, 4, 68);
                    foreach (var f in front) if (f != null) f.SetActive(false);
                    // The assignment inside the conditional also sets Shamino's speed, so both
                    // step in at 2.4.
                    lady.Speed = shamino == null ? 2.4f : shamino.Speed = 2.4f;
                    foreach (int y in new[] { 4, 3 }) lady.Path.Enqueue(Cell(8, y));
                    yield break;
                }

                // The ordinary case: a new figure at the event's cell. The cell is also passed so
                // seated figures can find the nearest seat.
                slots[ev.Slot] = Make(who, at, ev.X, ev.Y);
            }

            private Actor Make(string who, Vector3 at, int x = -1, int y = -1)
            {
                // Each figure name picks an outfit and, for some, a seat, a pose or an effect.
                // Unknown names get a figure with no gear.
                var actor = new Actor { Who = who };

                // The nightclothes and dressed outfits are shared by the standing and the seated
                // or sleeping forms of the avatar.
                var whole = new[] { "ArmorRagsChest", "ArmorRagsLegs" };
                var looking = new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" };
                switch (who)
                {
                    // The avatar in her nightclothes, standing or in bed.
                    case "avatar_night":
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            whole, root.transform);
                        break;
                    case "avatar_asleep":
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            whole, root.transform);
                        Sit(actor, x, y, "attach_bed");
                        break;
                    // Dressed, standing or seated.
                    case "avatar":
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            looking, root.transform);
                        break;
                    case "avatar_seated":
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            looking, root.transform);
                        Sit(actor, x, y, "attach_chair");
                        break;
                    // Shamino and Iolo.
                    case "shamino":
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
                            root.transform);
                        break;
                    case "shamino_abed":
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" }, root.transform);
                        Sit(actor, x, y, "attach_bed");
                        break;
                    case "shamino_down":
                        // Fallen, lying on his side.
                        actor.Go = Stage.Figure(at + Vector3.up * 0.15f,
                            Quaternion.LookRotation(Vector3.left),
                            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
                            root.transform);
                        // Fallen Shamino is marked still and given the bed-lying animation flag,
                        // so he lies where he falls.
                        actor.Still = true;
                        actor.Anim = actor.Go?.GetComponentInChildren<Animator>();
                        actor.Anim?.SetBool("attach_bed", true);
                        break;
                    case "iolo":
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            new[] { "HelmetMidsummerCrown", "ArmorLeatherChest", "ArmorRagsLegs", "CapeLinen" },
                            root.transform);
                        break;
                    case "iolo_lute":
                        // Iolo seated with his lute.
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back),
                            new[] { "HelmetMidsummerCrown", "ArmorLeatherChest", "ArmorRagsLegs", "CapeLinen" },
                            root.transform);
                        Sit(actor, x, y, "attach_chair");
                        break;

                    // The Shadowlord: a dark wraith.
                    case "shadowlord":
                        actor.Go = Shadowlord(at);
                        actor.Speed = 1.4f;
                        break;

                    // The glowing circle over the bed.
                    case "glow":
                        actor.Go = Circle(at + Vector3.up * 2.4f);
                        actor.Still = true;
                        break;

                    // The ankh: out of its glass case if the set has one,
                    // otherwise a golden light appearing.
                    case "ankh":
                        if (caseAnkh != null)
                        {
                            // With a glass case on the set, no figure is made for the ankh. An
                            // empty marker fills the slot, and each such placement advances
                            // OpenCase by one step.
                            actor.Go = new GameObject("u5_intro_nobody");
                            actor.Go.transform.SetParent(root.transform, false);
                            actor.Still = true;
                            Plugin.Instance.StartCoroutine(OpenCase());
                            break;
                        }
                        // Without a case the ankh appears as a golden light and a flash at the
                        // cell.
                        Stage.Effect("vfx_odin_despawn", at + Vector3.up * 0.8f, root.transform);
                        actor.Go = Stage.Glow(at + Vector3.up * 1.2f, new Color(1, 0.85f, 0.4f), 1.5f, 4f, root.transform);
                        actor.Still = true;
                        break;

                    default:
                        actor.Go = Stage.Figure(at, Quaternion.LookRotation(Vector3.back), new string[0], root.transform);
                        break;
                }
                // Every actor ends up with a Go, so later code can read its position once a slot
                // is filled.
                if (actor.Go == null) actor.Go = new GameObject("u5_intro_nobody");
                // Seated figures already found their animator in Sit. Others take the first one in
                // their children.
                if (actor.Anim == null) actor.Anim = actor.Go.GetComponentInChildren<Animator>();

                // Her likeness is the player's own, and she carries what she holds.
                if (who.StartsWith("avatar"))
                {
                    // The avatar takes the playing character's looks, then whatever the held flags
                    // say she carries.
                    Stage.Likeness(actor.Go, me);
                    Carry(actor);
                }

                if (who == "shadowlord") Smoke(at, 2.5f);
                return actor;
            }

            /// Into the nearest seat of the right kind: a bed or a chair.
            private void Sit(Actor a, int x, int y, string pose)
            {
                // Figures that could not be made stay unseated, and nothing else happens.
                if (a.Go == null) return;

                a.Still = true;
                var cell = MapCell(x, y);
                bool bed = pose == "attach_bed";
                // Only seats of the pose's kind count. The nearest is chosen by the sum of row and
                // column differences, with 32 cells to a row. For example, cells 101 and 71 are
                // (3,5) and (2,7), which are 1 + 2 = 3 apart.
                var seat = seats.Where(s => s.Value.bed == bed).OrderBy(s =>
                        Mathf.Abs(s.Key % 32 - cell % 32)
                      + Mathf.Abs(s.Key / 32 - cell / 32))
                    .Select(s => (KeyValuePair<int, (Vector3 at, Quaternion turn, bool bed)>?)s)
                    .FirstOrDefault();
                // The nullable cast makes FirstOrDefault give null when no seat matches. The
                // figure then stays where it was made, and only its pose changes.
                if (seat != null) { a.Go.transform.position = seat.Value.Value.at; a.Go.transform.rotation = seat.Value.Value.turn; }

                // Looked up again, since Make may not have done so yet for seated figures.
                a.Anim = a.Go.GetComponentInChildren<Animator>();
                if (a.Anim != null)
                {
                    a.Anim.SetBool(pose, true);
                    a.Anim.SetBool("onGround", true);
                }
            }

            /// One square of walking.
            private void Walk(int slot, int x, int y)
            {
                // An empty slot ignores the step. The View's next Place may create the figure.
                var a = slots[slot];
                if (a?.Go == null) return;

                // A new walk starts from a standing pose.
                if (a.Path.Count == 0) a.Anim?.SetTrigger("emote_stop");

                // Each call queues one square. Tick consumes the queue in order at the figure's
                // speed.
                a.Path.Enqueue(Cell(x, y));
            }

            private void Remove(int slot)
            {
                // The slot is cleared even when the figure was already gone.
                var a = slots[slot];
                if (a?.Go != null) Object.Destroy(a.Go);
                slots[slot] = null;
            }

            private GameObject Shadowlord(Vector3 at)
            {
                // Uses the wraith prefab, or the ghost if there is none. Without either the slot
                // gets an empty marker from Make.
                var prefab = ZNetScene.instance.GetPrefab("Wraith") ?? ZNetScene.instance.GetPrefab("Ghost");
                if (prefab == null) return null;
                var go = Stage.Still(prefab, at, Quaternion.LookRotation(Vector3.right), 1, 0.6f, root.transform);
                // Darkened only when Recolour can draw, in which case it tints the model.
                if (Recolour.Draws) Recolour.Model(go, new Color(0.12f, 0.08f, 0.16f));
                Stage.Glow(at + Vector3.up * 1.6f, new Color(0.5f, 0.25f, 0.9f), 1.2f, 4f, go.transform);
                return go;
            }

            /// A small blue portal for the glow, or a plain light without one.
            private GameObject Circle(Vector3 at)
            {
                // Without a portal model the glow is a plain blue light with the same strength and
                // range as before.
                var gate = MoongateKeeper.Build(at);
                if (gate == null) return Stage.Glow(at, new Color(0.45f, 0.6f, 1f), 2f, 6f, root.transform);
                gate.transform.SetParent(root.transform, true);
                gate.transform.position = at + Vector3.down * 0.7f;
                gate.transform.rotation = Quaternion.LookRotation(Vector3.forward);
                // A small copy of the gate, with its solid meshes hidden so that only its
                // particles and lights remain.
                gate.transform.localScale = Vector3.one * 0.22f;
                Blue(gate);
                foreach (var r in gate.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
                return gate;
            }

            /// Turns a portal's particles, lights and materials blue.
            private static void Blue(GameObject gate)
            {
                // One shared blue: particles keep their own alpha, lights take the colour
                // outright, and materials get a doubled emission.
                var blue = new Color(0.35f, 0.55f, 1f);
                foreach (var ps in gate.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // Only the hue is replaced. Each system's starting transparency is kept.
                    float alpha = main.startColor.color.a;
                    main.startColor = new Color(blue.r, blue.g, blue.b, alpha);
                    var overLife = ps.colorOverLifetime;
                    // The colour-over-lifetime curve would retint the particles, so it is turned
                    // off.
                    if (overLife.enabled) overLife.enabled = false;
                    var custom = ps.customData;
                    // Custom data streams in colour mode are often used by particle shaders as a
                    // tint, so they are rehued as well.
                    if (custom.enabled)
                        foreach (var stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                            if (custom.GetMode(stream) == ParticleSystemCustomDataMode.Color)
                                custom.SetColor(stream, Rehue(custom.GetColor(stream)));
                    if (ps.trails.enabled)
                    {
                        var trails = ps.trails;
                        trails.colorOverLifetime = Rehue(trails.colorOverLifetime);
                        trails.colorOverTrail = Rehue(trails.colorOverTrail);
                    }
                }
                foreach (var l in gate.GetComponentsInChildren<Light>(true)) l.color = blue;
                // Renderers named like runes are hidden instead of recoloured.
                foreach (var r in gate.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    if (r.name.IndexOf("Runes", StringComparison.OrdinalIgnoreCase) >= 0) r.enabled = false;
                foreach (var r in gate.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderer.materials gives this renderer its own material instances, so the
                    // changes here stay on this gate.
                    foreach (var m in r.materials)
                    {
                        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", blue * 2f);
                        // Any gradient or ramp texture property is swapped for the generated blue
                        // ramp.
                        for (int i = 0; i < m.shader.GetPropertyCount(); i++)
                        {
                            string name = m.shader.GetPropertyName(i);
                            if (m.shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture
                                && (name.IndexOf("grad", StringComparison.OrdinalIgnoreCase) >= 0
                                    || name.IndexOf("ramp", StringComparison.OrdinalIgnoreCase) >= 0))
                                m.SetTexture(name, BlueRamp());
                        }
                        // Colour and tint are forced blue only on particle, additive or unlit
                        // materials. Lit surfaces keep their colour and get only the emission.
                        if (r is ParticleSystemRenderer
                            || m.shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.shader.name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.shader.name.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            foreach (var p in new[] { "_Color", "_TintColor" })
                                if (m.HasProperty(p))
                                {
                                    var was = m.GetColor(p);
                                    m.SetColor(p, new Color(blue.r, blue.g, blue.b, was.a));
                                }
                        }
                    }
                }
            }

            /// <summary>
            /// Turns each colour of a particle gradient into its blue equivalent through BlueOf,
            /// keeping the times and alpha keys.
            /// </summary>
            private static ParticleSystem.MinMaxGradient Rehue(ParticleSystem.MinMaxGradient g)
            {
                // Keeps the gradient's blend mode and alpha keys, and rebuilds only the colour
                // keys.
                Gradient G(Gradient x)
                {
                    if (x == null) return null;
                    var b = new Gradient { mode = x.mode };
                    b.SetKeys(x.colorKeys.Select(k => new GradientColorKey(BlueOf(k.color), k.time)).ToArray(), x.alphaKeys);
                    return b;
                }
                switch (g.mode)
                {
                    case ParticleSystemGradientMode.Color:
                        return new ParticleSystem.MinMaxGradient(BlueOf(g.color));
                    case ParticleSystemGradientMode.TwoColors:
                        return new ParticleSystem.MinMaxGradient(BlueOf(g.colorMin), BlueOf(g.colorMax));
                    case ParticleSystemGradientMode.TwoGradients:
                        return new ParticleSystem.MinMaxGradient(G(g.gradientMin), G(g.gradientMax));
                    default:
                        // The remaining modes carry a single gradient. The original mode is set
                        // back after construction.
                        return new ParticleSystem.MinMaxGradient(G(g.gradient)) { mode = g.mode };
                }
            }

            /// <summary>
            /// 256 by 4 pixels, made once and shared.
            /// </summary>
            private static Texture2D BlueRamp()
            {
                if (blueRamp != null) return blueRamp;
                blueRamp = new Texture2D(256, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int i = 0; i < 256; i++)
                {
                    float t = i / 255f;
                    // For t below 0.6 it runs from a transparent near-black to full blue, then on
                    // to pale blue-white. Halfway, at t = 0.5, it is most of the way to full blue.
                    var c = t < 0.6f
                        ? Color.Lerp(new Color(0, 0.02f, 0.1f, 0), new Color(0.2f, 0.4f, 1f, 1f), t / 0.6f)
                        : Color.Lerp(new Color(0.2f, 0.4f, 1f, 1f), new Color(0.85f, 0.95f, 1f, 1f), (t - 0.6f) / 0.4f);
                    for (int y = 0; y < 4; y++) blueRamp.SetPixel(i, y, c);
                }
                blueRamp.Apply();
                return blueRamp;
            }

            /// A figure appearing or vanishing by scale.
            private IEnumerator Dissolve(int slot, bool appearing, float seconds)
            {
                // With no figure in the slot it still waits the event's time, so the picture keeps
                // its pace.
                var a = slots[slot];
                // The Shadowlord leaves in smoke for a second longer than the dissolve. Others get
                // the flash effect instead.
                if (a?.Go == null) { yield return Wait(seconds); yield break; }

                if (a.Who == "shadowlord") Smoke(a.Pos, seconds + 1f);
                else Stage.Effect("vfx_odin_despawn", a.Pos + Vector3.up, root.transform);

                var full = a.Go.transform.localScale;
                // Appearing starts from 1% of full size.
                if (appearing) a.Go.transform.localScale = full * 0.01f;
                float start = Now;
                while (Now < start + seconds && Here && !Skipped)
                {
                    float k = Mathf.Clamp01((Now - start) / seconds);
                    // Never below 1% of full size. A vanished figure stays in its slot, shrunk,
                    // until removed.
                    if (a.Go != null) a.Go.transform.localScale = full * Mathf.Max(0.01f, appearing ? k : 1f - k);
                    Tick();
                    yield return null;
                }
                // The end state is set exactly, in case the loop was cut short by a skip or by
                // frame timing.
                if (a.Go != null) a.Go.transform.localScale = appearing ? full : full * 0.01f;
            }

            /// A moongate rising out of the ground, or sinking back into it.
            private IEnumerator Gate(int x, int y, bool opens, float seconds)
            {
                // An open gate is positioned from this cell, so closing finds the gate nearest the
                // same cell.
                var at = Cell(x, y);
                GameObject gate;
                if (opens)
                {
                    gate = MoongateKeeper.Build(at);
                    if (gate == null) { yield return Wait(seconds); yield break; }
                    gate.transform.SetParent(root.transform, true);
                    gate.transform.rotation = Quaternion.LookRotation(Vector3.back);
                    Blue(gate);
                    // Metal parts of the portal model are hidden, leaving the glowing parts to
                    // rise.
                    foreach (var r in gate.GetComponentsInChildren<MeshRenderer>(true))
                        if (r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("Portal_Metal"))
                            r.enabled = false;
                    gates.Add(gate);
                    Stage.Effect("vfx_odin_despawn", at + Vector3.up, root.transform);
                }
                else
                {
                    // Destroyed gates sort last, so a live gate is always preferred.
                    gate = gates.OrderBy(g => g == null ? float.MaxValue : (g.transform.position - at).sqrMagnitude)
                        .FirstOrDefault();
                    if (gate == null) { yield return Wait(seconds); yield break; }
                }

                float start = Now;
                // Short events are stretched to 2.5 seconds, so the rise or fall can be seen.
                seconds = Mathf.Max(seconds, 2.5f);
                while (Now < start + seconds && Here && !Skipped)
                {
                    float k = Mathf.Clamp01((Now - start) / seconds);
                    float risen = opens ? k : 1f - k;
                    // Starts 6 units below the floor. Halfway through an opening, for example, it
                    // is 3 below.
                    if (gate != null) gate.transform.position = at + Vector3.down * 6f * (1f - risen);
                    Tick();
                    yield return null;
                }
                if (gate != null) gate.transform.position = at + Vector3.down * 6f * (opens ? 0f : 1f);
                // A closed gate is removed from the list and destroyed, and the next close picks
                // another.
                if (!opens && gate != null)
                {
                    gates.Remove(gate);
                    Object.Destroy(gate);
                }
            }

            /// The Shadowlord's arrow: it forms before him and strikes the figure.
            private IEnumerator Bolt(int slot, float seconds)
            {
                // The caster is the Shadowlord nearest the target. If there is no caster or
                // target, only the event's time is waited.
                var target = slots[slot];
                // The distance ordering needs a target. Without one every Shadowlord scores 0 and
                // the first in slot order is taken.
                var caster = slots.Where(a => a?.Go != null && a.Who == "shadowlord")
                    .OrderBy(a => target?.Go == null ? 0f : (a.Pos - target.Pos).sqrMagnitude)
                    .FirstOrDefault();
                if (target?.Go == null || caster == null) { yield return Wait(seconds); yield break; }

                caster.Go.transform.rotation = Stage.Face(caster.Pos, target.Pos);
                var dir = (target.Pos - caster.Pos).normalized;
                // Forms 1.5 up and 0.9 in front of the caster, and flies to 1.25 up on the target.
                var start = caster.Pos + Vector3.up * 1.5f + dir * 0.9f;
                var end = target.Pos + Vector3.up * 1.25f;
                var arrow = Arrow();
                arrow.transform.position = start;
                arrow.transform.rotation = Quaternion.LookRotation(end - start);
                var swirl = Particles("u5_intro_arrow_dark", start, new Color(0.04f, 0.02f, 0.07f, 0.9f),
                    0.35f, 0.9f, 50f, 0.35f, 4f, 0f);

                float t0 = Now;
                float form = 1.6f;
                while (Now < t0 + form && Here && !Skipped)
                {
                    float k = (Now - t0) / form;
                    // Grows from 5% to full size over 1.6 seconds with a small bob. The dark swirl
                    // then stops.
                    arrow.transform.localScale = Vector3.one * Mathf.SmoothStep(0.05f, 1f, k);
                    arrow.transform.position = start + Vector3.up * 0.05f * Mathf.Sin(Now * 6f);
                    Tick();
                    yield return null;
                }
                // After forming, it hangs 0.6 seconds before the caster points and it flies.
                StopParticles(swirl);
                arrow.transform.localScale = Vector3.one;
                yield return Wait(0.6f);

                Stage.Pose(caster.Go, "point");
                t0 = Now;
                float flight = 0.3f;
                while (Now < t0 + flight && Here && !Skipped)
                {
                    arrow.transform.position = Vector3.Lerp(start, end, (Now - t0) / flight);
                    Tick();
                    yield return null;
                }
                arrow.transform.position = end;
                // Stays where it hit, so ShaminoFalls can lay it with him and Hurl can later take
                // it.
                stuck = arrow;
                Stage.Effect("vfx_HitSparks", end, root.transform);
                Stage.Thunder(end, 0.6f);
                yield return Wait(seconds);
            }

            /// A knock at the door, and Iolo's lute falls silent.
            private void Knock(Vector3 door)
            {
                // Uses the wooden door's open effect as the knock. The call also fades out the
                // lute.
                var prefab = ZNetScene.instance.GetPrefab("wood_door")?.GetComponent<Door>();
                if (prefab != null)
                    prefab.m_openEffects.Create(door + Vector3.up, Quaternion.identity, null, 1f, -1, default(ZDOID));
                Plugin.Instance.StartCoroutine(LuteStops());
            }

            // ---------------------------------------------------------------
            //  The captions, the title and the fade
            // ---------------------------------------------------------------

            private void BuildUi()
            {
                // Built on the custom front GUI canvas. When that or the GUI manager is missing,
                // the intro plays with no captions, title, hint or fader.
                var canvas = GUIManager.CustomGUIFront;
                var gui = GUIManager.Instance;
                // Every later use of words, title and fader checks for null, so returning here is
                // enough.
                if (canvas == null || gui == null) return;

                ui = new GameObject("U5IntroStage", typeof(RectTransform));
                ui.transform.SetParent(canvas.transform, false);
                var rt = ui.GetComponent<RectTransform>();
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;

                // The caption panel, at the bottom of the screen.
                var panel = new GameObject("words", typeof(RectTransform));
                panel.transform.SetParent(ui.transform, false);
                var prt = panel.GetComponent<RectTransform>();
                prt.anchorMin = new Vector2(0.5f, 0);
                prt.anchorMax = new Vector2(0.5f, 0);
                prt.pivot = new Vector2(0.5f, 0);
                prt.sizeDelta = new Vector2(1180f, 120f);
                prt.anchoredPosition = new Vector2(0, 30f);
                panel.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);
                // The caption text sits inside a half-transparent black panel 1180 wide, 30 above
                // the bottom edge.
                words = gui.CreateText("", panel.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, gui.AveriaSerifBold, 17, new Color(0.93f, 0.9f, 0.82f), true, Color.black,
                    1140f, 100f, false).GetComponent<Text>();
                words.alignment = TextAnchor.MiddleLeft;
                // Text may run past its box. ShowPage then grows the panel to the text's preferred
                // height.
                words.verticalOverflow = VerticalWrapMode.Overflow;
                // Hidden until Say shows the first page.
                panel.SetActive(false);

                title = gui.CreateText("", ui.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0, -110f), gui.Norse, 54, gui.ValheimOrange, true, Color.black,
                    1000f, 80f, false).GetComponent<Text>();
                title.alignment = TextAnchor.MiddleCenter;

                hint = gui.CreateText("Space: on      Escape: skip", ui.transform, new Vector2(1f, 0), new Vector2(1f, 0),
                    new Vector2(-150f, 12f), gui.AveriaSerifBold, 14, new Color(0.7f, 0.7f, 0.7f), true, Color.black,
                    280f, 22f, false).GetComponent<Text>();
                hint.alignment = TextAnchor.MiddleRight;

                var fade = new GameObject("fade", typeof(RectTransform));
                fade.transform.SetParent(ui.transform, false);
                var frt = fade.GetComponent<RectTransform>();
                frt.anchorMin = Vector2.zero;
                frt.anchorMax = Vector2.one;
                frt.offsetMin = frt.offsetMax = Vector2.zero;
                // A full-screen black image. Its alpha is the fade, and Run sets it to 1 before
                // anything is built.
                fader = fade.AddComponent<Image>();
                fader.color = Color.black;
                // Does not catch pointer events, so the screen stays usable behind it.
                fader.raycastTarget = false;
            }

            private void ShowTitle(string text)
            {
                // Shown at full alpha. Tick fades it out over the last 1.5 of its 6 seconds.
                if (title == null) return;
                title.text = text;
                title.color = new Color(title.color.r, title.color.g, title.color.b, 1f);
                titleUntil = Now + 6f;
            }

            private void SetFade(float a)
            {
                if (fader != null) fader.color = new Color(0, 0, 0, a);
            }

            private IEnumerator Fade(float to, float seconds)
            {
                // Starts from the fader's present alpha, so a fade can follow a partial one.
                // Without a fader it counts from 0.
                float from = fader != null ? fader.color.a : 0f;
                float start = Now;
                while (Now < start + seconds && Here && !Skipped)
                {
                    SetFade(Mathf.Lerp(from, to, (Now - start) / seconds));
                    Tick();
                    yield return null;
                }
                // Always ends on the target, so a skipped fade still leaves the screen black or
                // clear.
                SetFade(to);
            }

            /// Tears the stage down and puts the character back where they were.
            public void Clean()
            {
                // ClearSet destroys the last set and figures. Then the slab, UI and darkness go,
                // and the stage's camera and HUD settings are reset.
                ClearSet();
                if (slab != null) Object.Destroy(slab);
                if (ui != null) Object.Destroy(ui);
                Stage.Darkness(false, null, 60f);
                Stage.Held = false;
                Stage.Fov = 0f;
                Stage.SafeSpot = null;
                if (Hud.instance != null) Hud.instance.m_userHidden = hudWas;
                // The character is brought home only when alive and still local. Otherwise they
                // are left where they are.
                if (me != null && !me.IsDead() && me == Player.m_localPlayer)
                    me.TeleportTo(home, homeFacing, false);
            }

            // ---------------------------------------------------------------
            //  The picture's own moments
            // ---------------------------------------------------------------

            /// Played before an event; `instead` marks the event as replaced.
            private IEnumerator Before(ViewEvent ev, Action instead)
            {
                // The tower offering and the kneeling retrieval replace the View's own event.
                // Their time is kept as the event's frames.
                if (scene == 1 && ev.At == 736) { instead(); return Offering(Frames(ev.Frames)); }
                if (scene == 2 && ev.At == 816) { instead(); return Retrieve(Frames(ev.Frames)); }
                // At 830 Shamino takes up his sword, and the event still plays as the View wrote
                // it.
                if (scene == 2 && ev.At == 830) DrawSword(slots[1]);
                // At 900 the amulet's flare plays before the event, and the event then plays as
                // well.
                if (scene == 2 && ev.At == 900) return Flare();
                if (scene == 2 && ev.At == 933) { instead(); return Hurl(Frames(ev.Frames)); }
                return null;
            }

            /// Played after an event.
            private IEnumerator After(ViewEvent ev)
            {
                // Events with no slot give no actor. Only cases that need one read it.
                var a = ev.Slot >= 0 ? slots[ev.Slot] : null;
                switch (scene)
                {
                    case 0:
                        // When the glow has dissolved in over the bed, its centre is remembered
                        // and the sign starts inside it.
                        if (ev.Kind == ViewEventKind.DissolveIn && a?.Go != null && a.Who == "glow")
                        {
                            glowAt = Centre(a.Go);
                            Plugin.Instance.StartCoroutine(Codex(a));
                        }
                        // Returned, so Run waits for the amulet to land before the next event.
                        if (ev.At == 533) return AmuletFalls();
                        if (ev.At == 537) CandleOn();
                        break;
                    case 1:
                        if (ev.At == 746) Through();
                        break;
                    case 2:
                        if (ev.At == 799) Plugin.Instance.StartCoroutine(Strike(Cell(14, 3) + Vector3.back * 1.5f));
                        if (ev.At == 809) AtFeet();
                        if (ev.At == 882) ShaminoFalls(a);
                        if (ev.At == 937) DrawSword(a);
                        break;
                    case 3:
                        // Placing the seated avatar in the last scene sets two tankards on the
                        // table.
                        if (ev.Kind == ViewEventKind.Place && a?.Who == "avatar_seated") Mugs();
                        break;
                }
                return null;
            }

            /// What each scene has besides its map: the bedroom's candle and
            /// glass case, the tower's moonbeams, the tavern's fires and lute.
            private void SetDressing(int n)
            {
                // Every scene but the storm starts with both items in hand. In the storm she lost
                // them, and Retrieve gives them back.
                ankhHeld = amuletHeld = n != 2;
                if (n == 0)
                {
                    Plugin.Instance.StartCoroutine(Clouds());
                    GlassCase(Cell(15, 1));
                    var bed = BedAt();
                    // The candle goes on the nearest table to the bed, then the nearest chest, or
                    // beside the bed when there are none.
                    var at = Top("table", bed) ?? Top("chest", bed) ?? bed + new Vector3(1.2f, -0.5f, 0);
                    var prefab = ZNetScene.instance.GetPrefab("Candle_resin");
                    candle = prefab != null
                        ? Stage.Still(prefab, at, Quaternion.identity, 1, 1, root.transform)
                        : new GameObject("u5_intro_candle");
                    candle.transform.SetParent(root.transform, true);
                    candle.transform.position = at;
                }
                if (n == 1)
                {
                    // Three beams 30 up over columns 4, 9 and 14 of row 1, with phases 0, 2.1 and
                    // 4.2 so they move out of step.
                    for (int i = 0; i < 3; i++)
                    {
                        var beam = Stage.Spot(Cell(4 + i * 5, 1) + Vector3.up * 30f, Cell(4 + i * 5, 1),
                            new Color(0.6f, 0.7f, 1f), 2.2f, 45f, 14f, root.transform).GetComponent<Light>();
                        beam.name = "u5_intro_moonbeam";
                        beams.Add((beam, Cell(4 + i * 5, 1), i * 2.1f));
                    }
                }
                if (n == 3)
                {
                    // The last scene gets the lute at the table, a flickering hearth glow when
                    // there is a hearth, three warm room lights and hearth smoke.
                    Plugin.Instance.StartCoroutine(PlaysLute(Cell(10, 2) + Vector3.up * 1.2f));
                    if (hearthAt.HasValue)
                        Flicker(Stage.Glow(hearthAt.Value + Vector3.up, new Color(1f, 0.55f, 0.25f), 2f, 9f, root.transform), 2f);
                    Flicker(Stage.Glow(Cell(8, 3) + Vector3.up * 1.6f, new Color(1f, 0.6f, 0.3f), 1.4f, 9f, root.transform), 1.4f);
                    Flicker(Stage.Glow(Cell(5, 3) + Vector3.up * 1.4f, new Color(1f, 0.55f, 0.25f), 0.9f, 6f, root.transform), 0.9f);
                    Flicker(Stage.Glow(Cell(12, 3) + Vector3.up * 1.4f, new Color(1f, 0.55f, 0.25f), 0.9f, 6f, root.transform), 0.9f);
                    if (hearthAt.HasValue)
                        Particles("u5_intro_hearth_smoke", hearthAt.Value + Vector3.up * 1.2f,
                            new Color(0.32f, 0.3f, 0.29f, 0.3f), 0.9f, 4f, 5f, 0.25f, 0.3f, 0.55f);
                }
            }

            private void Remember(string name, GameObject go)
            {
                // The last hearth or fire pit placed wins, since a later one overwrites the
                // position.
                if (name == "fire_pit" || name == "hearth") hearthAt = go.transform.position;
            }

            private void ClearEffects()
            {
                // Only references are dropped here. The objects themselves go with the root that
                // ClearSet destroys.
                windowLight = null;
                candle = null;
                heldAnkh = heldAmulet = caseAnkh = caseGlass = bedAmulet = groundAnkh = groundAmulet = stuck = droppedSword = null;
                caseStep = 0;
                lute = null;
                shimmer = null;
                hearthAt = null;
                flickers.Clear();
                beams.Clear();
            }

            private void TickEffects()
            {
                // Each light varies between 80% and 120% of its strength, with its own noise seed.
                foreach (var (light, strength, seed) in flickers)
                    if (light != null)
                        light.intensity = strength * (0.8f + 0.4f * Mathf.PerlinNoise(Now * 2.5f + seed, seed));

                // The moonbeams drift across the floor and come and go.
                foreach (var (light, at, phase) in beams)
                {
                    if (light == null) continue;
                    // Each beam sweeps up to 9 units sideways and 5 in depth around its floor
                    // point, slowly and at different rates.
                    var target = at + new Vector3(Mathf.Sin(Now * 0.11f + phase) * 9f, 0,
                                                  Mathf.Cos(Now * 0.07f + phase) * 5f);
                    light.transform.rotation = Quaternion.LookRotation(target - light.transform.position);
                    // Noise below 0.2 turns a beam off and above 0.7 turns it full on (2.2), so
                    // beams come and go instead of glowing steadily.
                    light.intensity = 2.2f * Mathf.Clamp01(Mathf.PerlinNoise(Now * 0.25f + phase, 7f) * 2f - 0.4f);
                }
            }

            /// Clouds drawing over the bedroom's moonlight.
            private IEnumerator Clouds()
            {
                // Runs on the plugin, outside Tick. It stops when the window light is gone or the
                // scene changes.
                var w = windowLight;
                if (w == null) yield break;
                float t0 = Now;
                float span = 14f;
                float from = w.intensity;
                float moonFrom = moon != null ? moon.intensity : 0f;
                // Over 14 seconds the window light falls to 12% and the moon to 40%.
                while (w != null && scene == 0 && Now < t0 + span)
                {
                    float k = (Now - t0) / span;
                    // The window also flickers between 70% and 100% with noise. Halfway, it is
                    // about 56% of its start times that flicker.
                    w.intensity = Mathf.Lerp(from, from * 0.12f, k) * (0.7f + 0.3f * Mathf.PerlinNoise(Now * 1.4f, 3f));
                    if (moon != null) moon.intensity = Mathf.Lerp(moonFrom, moonFrom * 0.4f, k);
                    yield return null;
                }
            }

            /// The codex's sign inside the glow, facing the camera.
            private IEnumerator Codex(Actor glow)
            {
                // Two quads: a dark disc behind, and the sign just in front of it, nearer the
                // camera.
                if (glow?.Go == null) yield break;
                var dark = Quad("u5_intro_codex_dark", Soft(), new Color(0, 0, 0.04f, 0), 0.7f);
                var sign = Quad("u5_intro_codex", CodexSign(), new Color(0.75f, 0.88f, 1f, 0), 0.55f);
                float t0 = Now;
                // The fade is timed by 30 View frames plus a second.
                float span = Frames(30) + 1f;
                float full = glow.Go.transform.localScale.x;
                // Runs until the glow or the set is destroyed, then removes both quads.
                while (glow.Go != null && root != null)
                {
                    float k = (Now - t0) / span;
                    // Follows the glow's scale, so the sign grows and shrinks with a dissolve.
                    float grown = full > 0 ? glow.Go.transform.localScale.x / full : 1f;
                    var centre = Centre(glow.Go);
                    foreach (var r in new[] { dark, sign })
                    {
                        // Set slightly toward the camera, the sign twice as far as the disc, so
                        // the disc never hides the sign.
                        r.transform.position = centre + (camAt - centre).normalized * 0.05f * (r == sign ? 2 : 1);
                        r.transform.rotation = Quaternion.LookRotation(centre - camAt);
                    }
                    dark.transform.localScale = Vector3.one * 0.7f * grown;
                    sign.transform.localScale = Vector3.one * 0.55f * grown;
                    // The disc reaches 0.9 alpha halfway through. The sign starts at 35% of the
                    // span and is opaque by 85%.
                    Alpha(dark, Mathf.Clamp01(k * 2f) * 0.9f);
                    Alpha(sign, Mathf.Clamp01(k * 2f - 0.7f));
                    yield return null;
                }
                if (dark != null) Object.Destroy(dark.gameObject);
                if (sign != null) Object.Destroy(sign.gameObject);
            }

            /// The amulet drops from the glow onto the bed.
            private IEnumerator AmuletFalls()
            {
                // The amulet lands slightly beside and below the bed's seat point.
                var bed = BedAt() + new Vector3(0.45f, -0.2f, -0.2f);
                // Without a remembered glow it falls from 1.5 above the landing spot.
                var from = glowAt == Vector3.zero ? bed + Vector3.up * 1.5f : glowAt;
                bedAmulet = Amulet(from, root.transform);
                float t0 = Now;
                float fall = 0.55f;
                while (Now < t0 + fall && bedAmulet != null && Here && !Skipped)
                {
                    float k = (Now - t0) / fall;
                    // Squared progress, so it speeds up as it falls, over 0.55 seconds.
                    bedAmulet.transform.position = Vector3.Lerp(from, bed, k * k);
                    Tick();
                    yield return null;
                }
                if (bedAmulet != null) bedAmulet.transform.position = bed;
            }

            /// She lights the candle and takes up the amulet.
            private void CandleOn()
            {
                // With no candle, only the amulet is taken.
                if (candle != null)
                {
                    var flame = candle.transform.position + Vector3.up * 0.32f;
                    // Parts of the candle named for its lit state or its flame are switched on,
                    // along with a warm flickering light, flame particles and the lighting effect.
                    foreach (var t in candle.GetComponentsInChildren<Transform>(true))
                        if (t.name.IndexOf("enabled", StringComparison.OrdinalIgnoreCase) >= 0
                            || t.name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0)
                            t.gameObject.SetActive(true);
                    Flicker(Stage.Glow(flame + Vector3.up * 0.2f, new Color(1f, 0.7f, 0.4f), 1.6f, 7f, root.transform), 1.6f);
                    Particles("u5_intro_candle_flame", flame, new Color(1f, 0.75f, 0.35f, 0.9f),
                        0.07f, 0.35f, 30f, 0.01f, 0, 0.35f);
                    Stage.Effect("fx_candle_on", flame, root.transform);
                }
                // The amulet on the bed goes, and the held flag makes Carry put one in her hand
                // when she is next made.
                if (bedAmulet != null) Object.Destroy(bedAmulet);
                bedAmulet = null;
                amuletHeld = true;
            }

            /// The ankh on red velvet under glass, on whatever stands at the
            /// spot or on a stand of its own.
            private void GlassCase(Vector3 at)
            {
                // Set 0.4 in from the cell centre, toward the back of the room.
                at += Vector3.forward * 0.4f;
                // Stands on top of whatever pieces fill cell (15,1). A 0.9-high stand is built
                // when nothing is there.
                Vector3? top = byCell.TryGetValue(MapCell(15, 1), out var list) && list.Count > 0 ? Top(list) : null;
                if (!top.HasValue)
                {
                    Block("u5_intro_stand", at + Vector3.up * 0.45f, new Vector3(0.6f, 0.9f, 0.45f),
                        Lit(new Color(0.25f, 0.16f, 0.09f)));
                    top = at + Vector3.up * 0.9f;
                }
                var on = top.Value;
                Block("u5_intro_velvet", on + Vector3.up * 0.02f, new Vector3(0.5f, 0.04f, 0.34f),
                    Lit(new Color(0.45f, 0.04f, 0.06f)));
                caseAnkh = Ankh(0.34f, root.transform);
                caseAnkh.transform.position = on + Vector3.up * 0.05f;
                caseAnkh.transform.rotation = Quaternion.Euler(-15, 0, 0);
                Stage.Glow(on + Vector3.up * 0.3f + Vector3.back * 0.3f, new Color(1f, 0.85f, 0.45f), 0.8f, 1.6f,
                    caseAnkh.transform);
                // A faint, mostly see-through box around velvet and ankh. OpenCase lifts and fades
                // it.
                caseGlass = Block("u5_intro_glass", on + Vector3.up * 0.23f, new Vector3(0.54f, 0.42f, 0.38f),
                    Unlit(new Color(0.7f, 0.85f, 1f, 0.16f)));
            }

            /// The first call lifts the glass away; the next carries the ankh
            /// to her hand.
            private IEnumerator OpenCase()
            {
                // The first ankh placement in the set lifts the glass over 1.2 seconds while
                // fading it, then destroys it.
                if (++caseStep == 1)
                {
                    var glass = caseGlass;
                    if (glass == null) yield break;
                    var from = glass.transform.position;
                    float t0 = Now;
                    while (glass != null && Now < t0 + 1.2f)
                    {
                        float k = (Now - t0) / 1.2f;
                        glass.transform.position = from + Vector3.up * 0.45f * k;
                        Alpha(glass.GetComponent<Renderer>(), 0.16f * (1f - k));
                        yield return null;
                    }
                    if (glass != null) Object.Destroy(glass);
                    yield break;
                }

                var ankh = caseAnkh;
                // Flies to whoever stands in slot 0. Without a figure it rises half a unit and
                // vanishes.
                var av = slots[0];
                if (ankh == null) yield break;
                Stage.Effect("vfx_odin_despawn", ankh.transform.position + Vector3.up * 0.2f, root.transform);
                var start = ankh.transform.position;
                float s0 = Now;
                while (ankh != null && Now < s0 + 1f)
                {
                    float k = Now - s0;
                    // Aims at her right hand bone when one is found, or 1.2 above her feet, and
                    // retargets every frame as she moves.
                    var to = av?.Go != null
                        ? Hand(av.Go, true)?.position ?? av.Pos + Vector3.up * 1.2f
                        : start + Vector3.up * 0.5f;
                    // Over one second it rises 0.3 in an arc and closes on the hand with squared
                    // progress, arriving fast.
                    ankh.transform.position = Vector3.Lerp(start + Vector3.up * 0.3f * Mathf.Sin(k * Mathf.PI), to, k * k);
                    yield return null;
                }
                if (ankh != null) Object.Destroy(ankh);
                caseAnkh = null;
                ankhHeld = true;
                // The flying ankh is destroyed and a new one is put in her hand through Carry.
                if (av?.Go != null) Carry(av);
            }

            /// At the tower she lays down the amulet and the ankh, and they
            /// answer with a blue light.
            private IEnumerator Offering(float seconds)
            {
                // She turns to the spot, lays down the amulet, then the ankh. The blue answer
                // plays between the two, and the rest of the event's time is waited out.
                float t0 = Now;
                var av = slots[0];
                var spot = Cell(13, 1);
                if (av?.Go == null) { yield return Wait(seconds); yield break; }

                av.Go.transform.rotation = Stage.Face(av.Pos, spot);
                yield return Wait(1.5f);

                // Uses the amulet in her hand, or makes one at chest height when she carries none.
                groundAmulet = heldAmulet != null ? heldAmulet : Amulet(av.Pos + Vector3.up, root.transform);
                heldAmulet = null;
                amuletHeld = false;
                groundAmulet.transform.SetParent(root.transform, true);
                var from = groundAmulet.transform.position;
                float f0 = Now;
                while (Now < f0 + 0.5f && Here && !Skipped)
                {
                    float k = (Now - f0) / 0.5f;
                    groundAmulet.transform.position = Vector3.Lerp(from, spot + Vector3.up * 0.05f, k * k);
                    Tick();
                    yield return null;
                }
                groundAmulet.transform.position = spot + Vector3.up * 0.05f;
                yield return Wait(1.2f);

                var blue = new Color(0.45f, 0.65f, 1f);
                shimmer = Particles("u5_intro_shimmer", spot + Vector3.up * 0.7f, new Color(blue.r, blue.g, blue.b, 0.85f),
                    0.12f, 1.4f, 30f, 0.4f, 1.5f, 0.35f);
                var light = Stage.Glow(spot + Vector3.up * 0.7f, blue, 0f, 5f, root.transform).GetComponent<Light>();
                Flicker(light, 1.6f);
                // The ankh in her hand glows blue before she lays it down.
                if (heldAnkh != null)
                {
                    Stage.Glow(heldAnkh.transform.position, blue, 1.2f, 2.5f, heldAnkh.transform);
                    Tint(heldAnkh, new Color(0.55f, 0.75f, 1f));
                    Particles("u5_intro_ankh_glow", heldAnkh.transform.position, new Color(blue.r, blue.g, blue.b, 0.7f),
                        0.08f, 0.8f, 18f, 0.15f, 1f, 0.2f, 0.1f, heldAnkh.transform);
                }
                yield return Wait(1.8f);

                Stage.Pose(av.Go, "kneel");
                yield return Wait(1.2f);
                if (heldAnkh != null)
                {
                    groundAnkh = heldAnkh;
                    heldAnkh = null;
                    groundAnkh.transform.SetParent(root.transform, true);
                    groundAnkh.transform.position = spot + Vector3.right * 0.45f;
                    groundAnkh.transform.rotation = Quaternion.identity;
                }
                ankhHeld = false;
                // At least 0.8 seconds more, or whatever remains of the event's time, whichever is
                // longer.
                yield return Wait(Mathf.Max(0.8f, seconds - (Now - t0)));
                av.Anim?.SetTrigger("emote_stop");
            }

            /// She goes through; what she laid down goes with her.
            private void Through()
            {
                // Destroys the laid-down items and stops the blue shimmer when she steps through.
                foreach (var go in new[] { groundAnkh, groundAmulet })
                    if (go != null) Object.Destroy(go);
                groundAnkh = groundAmulet = null;
                if (shimmer != null) StopParticles(shimmer);
                shimmer = null;
            }

            /// A lightning strike into the ground, and what it leaves behind.
            private IEnumerator Strike(Vector3 at)
            {
                // Runs on the plugin in parallel with the picture. Its pulses use game time,
                // unaffected by Speed.
                if (root == null) yield break;
                var go = new GameObject("u5_intro_strike");
                go.transform.SetParent(root.transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                // A jagged line of 18 points from 50 above down to the ground.
                line.positionCount = 18;
                line.widthMultiplier = 0.7f;
                line.widthCurve = AnimationCurve.Linear(0, 0.5f, 1, 1);
                line.material = Unlit(new Color(0.88f, 0.92f, 1f));
                var flash = Stage.Glow(at + Vector3.up * 4f, new Color(0.85f, 0.9f, 1f), 4f, 40f, root.transform);
                Stage.Thunder(at, 1f);
                float was = moon != null ? moon.intensity : 0f;

                // Three flashes: the middle one holds 0.12 seconds and the others 0.07, with 0.06
                // seconds of dark between them.
                for (int pulse = 0; pulse < 3 && go != null; pulse++)
                {
                    for (int i = 0; i < line.positionCount; i++)
                    {
                        float k = i / (line.positionCount - 1f);
                        // The top and ground points stay fixed, so the bolt always meets its
                        // strike point. Only the middle points jitter.
                        var jitter = i == 0 || i == line.positionCount - 1
                            ? Vector3.zero
                            : new Vector3(UnityEngine.Random.Range(-1.6f, 1.6f), 0, UnityEngine.Random.Range(-1.2f, 1.2f));
                        line.SetPosition(i, at + Vector3.up * 50f * (1f - k) + jitter);
                    }
                    line.enabled = true;
                    if (flash != null) flash.SetActive(true);
                    if (moon != null) moon.intensity = 1.1f;
                    // After each wait the line may already be gone with its set, so it is checked
                    // before being used.
                    yield return new WaitForSeconds(pulse == 1 ? 0.12f : 0.07f);
                    if (go == null) yield break;
                    line.enabled = false;
                    if (flash != null) flash.SetActive(false);
                    if (moon != null) moon.intensity = was;
                    yield return new WaitForSeconds(0.06f);
                }
                if (go != null) line.enabled = true;
                // The final bolt fades over half a real second, then the scorch and its smoke
                // remain.
                float t0 = Time.time;
                while (go != null && Time.time < t0 + 0.5f)
                {
                    var c = new Color(0.88f, 0.92f, 1f, 1f - (Time.time - t0) / 0.5f);
                    line.startColor = line.endColor = c;
                    yield return null;
                }
                if (go != null) Object.Destroy(go);
                if (flash != null) Object.Destroy(flash);
                if (root == null) yield break;

                Stage.Effect("fx_chainlightning_hit", at, root.transform);
                // A short burst stopped after 0.15 seconds. Embers stop after 2.5 and smoke after
                // 12.
                StopParticles(Particles("u5_intro_strike_burst", at + Vector3.up * 0.3f, new Color(0.85f, 0.9f, 1f, 1f),
                    0.15f, 0.5f, 400f, 0.3f, 0, 0.5f, 6f), 0.15f);
                var scorch = Quad("u5_intro_scorch", Soft(), new Color(0, 0, 0, 0.8f), 3f);
                scorch.transform.position = at + Vector3.up * 0.04f;
                scorch.transform.rotation = Quaternion.Euler(90, 0, 0);
                var smoke = Particles("u5_intro_strike_smoke", at + Vector3.up * 0.4f, new Color(0.2f, 0.2f, 0.22f, 0.5f),
                    0.8f, 3.5f, 8f, 0.6f, 0.2f, 0.8f);
                var embers = Particles("u5_intro_strike_embers", at + Vector3.up * 0.2f, new Color(1f, 0.55f, 0.2f, 1f),
                    0.06f, 1.2f, 25f, 0.6f, 0, 1.2f, 0.8f);
                StopParticles(embers, 2.5f);
                StopParticles(smoke, 12f);
            }

            /// The ankh and the amulet lying at her feet.
            private void AtFeet()
            {
                // Without the avatar in slot 0 the items are laid at cell (9,2).
                var av = slots[0];
                var at = av?.Go != null ? av.Pos : Cell(9, 2);
                groundAnkh = Ankh(0.34f, root.transform);
                groundAnkh.transform.position = at + new Vector3(0.5f, 0.05f, -0.4f);
                groundAnkh.transform.rotation = Quaternion.Euler(90, 30, 0);
                groundAmulet = Amulet(at + new Vector3(-0.4f, 0.05f, -0.3f), root.transform);
            }

            /// She kneels and picks them up again.
            private IEnumerator Retrieve(float seconds)
            {
                // Kneels only when there is something to pick up, then restores both held flags
                // and dresses her hands through Carry.
                float t0 = Now;
                var av = slots[0];
                if (av?.Go != null && (groundAnkh != null || groundAmulet != null))
                {
                    Stage.Pose(av.Go, "kneel");
                    yield return Wait(1.3f);
                    foreach (var go in new[] { groundAnkh, groundAmulet })
                        if (go != null) Object.Destroy(go);
                    groundAnkh = groundAmulet = null;
                    ankhHeld = amuletHeld = true;
                    Carry(av);
                    yield return Wait(0.6f);
                    av.Anim?.SetTrigger("emote_stop");
                }
                // Waits out whatever remains of the event's time, which may be nothing.
                yield return Wait(Mathf.Max(0f, seconds - (Now - t0)));
            }

            /// Shamino takes up his sword.
            private void DrawSword(Actor shamino)
            {
                // A sword dropped earlier is removed before he is dressed with his own.
                if (droppedSword != null)
                {
                    Object.Destroy(droppedSword);
                    droppedSword = null;
                }
                var vis = shamino?.Go != null ? shamino.Go.GetComponent<VisEquipment>() : null;
                // Dresses his equipment with an iron sword, when the figure has equipment.
                if (vis != null) Stage.Dress(vis, new[] { "SwordIron" });
            }

            private void ShaminoFalls(Actor down)
            {
                // A sword lies beside him, and the arrow is moved to stick from him pointing
                // mostly down.
                if (down?.Go == null) return;

                var sword = ZNetScene.instance.GetPrefab("SwordIron");
                if (sword != null) droppedSword = Stage.Still(sword, down.Pos + new Vector3(0.8f, 0.08f, -0.5f),
                                           Quaternion.Euler(0, 35, 90), 1, 1, root.transform);
                // The arrow stays in him as he lies.
                if (stuck != null)
                {
                    var d = stuck.transform.forward;
                    stuck.transform.position = down.Pos + Vector3.up * 0.55f;
                    // Keeps the arrow's old direction across the ground, tipped 0.8 downward
                    // against 0.6 across.
                    stuck.transform.rotation = Quaternion.LookRotation(Vector3.down * 0.8f + new Vector3(d.x, 0, d.z).normalized * 0.6f);
                }
            }

            /// The amulet flares with blue light.
            private IEnumerator Flare()
            {
                // The flare centres on the amulet in her hand, or 1.2 above her when she holds
                // none.
                var av = slots[0];
                if (av?.Go == null) yield break;
                var at = heldAmulet != null ? heldAmulet.transform.position : av.Pos + Vector3.up * 1.2f;
                var blue = new Color(0.5f, 0.72f, 1f);
                var light = Stage.Glow(at, blue, 0f, 16f, root.transform).GetComponent<Light>();
                var burst = Particles("u5_intro_flare", at, new Color(blue.r, blue.g, blue.b, 0.9f),
                    0.18f, 1f, 160f, 0.2f, 3f, 0.2f, 2.5f);
                Stage.Effect("vfx_odin_despawn", at, root.transform);
                float t0 = Now;
                while (Now < t0 + 0.4f && Here && !Skipped)
                {
                    // The light ramps from 0 to 8 over 0.4 seconds. A burst and the flash effect
                    // go off with it.
                    if (light != null) light.intensity = 8f * (Now - t0) / 0.4f;
                    Tick();
                    yield return null;
                }
                StopParticles(burst, 0.5f);
                yield return Wait(0.5f);
                // The light's fade runs on the plugin, so the picture moves on while it dims.
                Plugin.Instance.StartCoroutine(Fades(light, 3f));
            }

            /// <summary>
            /// Dims to 0.8 over the given time, then destroys the light. It never goes fully dark
            /// before removal.
            /// </summary>
            private IEnumerator Fades(Light light, float seconds)
            {
                if (light == null) yield break;
                float from = light.intensity;
                float t0 = Now;
                while (light != null && Now < t0 + seconds)
                {
                    light.intensity = Mathf.Lerp(from, 0.8f, (Now - t0) / seconds);
                    yield return null;
                }
                if (light != null) Object.Destroy(light.gameObject);
            }

            /// She pulls the arrow out and hurls it away into the night.
            private IEnumerator Hurl(float seconds)
            {
                // She pulls the stuck arrow to her hand, then throws it in an arc into the
                // distance. Without an arrow or avatar, only the event's time passes.
                float t0 = Now;
                var av = slots[0];
                var arrow = stuck;
                if (arrow == null || av?.Go == null) { yield return Wait(seconds); yield break; }
                // Cleared at once, so nothing else moves this arrow while it flies.
                stuck = null;

                av.Go.transform.rotation = Stage.Face(av.Pos, arrow.transform.position);
                var from = arrow.transform.position;
                var hand = av.Pos + Vector3.up * 1.6f + av.Go.transform.forward * 0.2f;
                float f0 = Now;
                while (Now < f0 + 0.35f && Here && !Skipped)
                {
                    arrow.transform.position = Vector3.Lerp(from, hand, (Now - f0) / 0.35f);
                    Tick();
                    yield return null;
                }
                Stage.Effect("vfx_HitSparks", from, root.transform);
                yield return Wait(0.5f);

                // The arrow flies 12 to the left, 15 ahead and 4 up from her.
                var far = av.Pos + new Vector3(-12f, 4f, 15f);
                av.Go.transform.rotation = Stage.Face(av.Pos, far);
                Stage.Pose(av.Go, "point");
                var trail = Particles("u5_intro_arrow_trail", hand, new Color(0.6f, 0.3f, 1f, 0.8f),
                    0.12f, 0.6f, 60f, 0.1f, 0, 0, 0.3f, arrow.transform);
                Stage.Thunder(hand, 0.3f);
                var glow = Stage.Glow(hand, new Color(0.65f, 0.4f, 1f), 2f, 5f, arrow.transform).GetComponent<Light>();
                Flicker(glow, 2.5f);

                float flight = 1.4f;
                float spark = 0f;
                var last = hand;
                f0 = Now;
                while (Now < f0 + flight && Here && !Skipped && arrow != null)
                {
                    float k = (Now - f0) / flight;
                    // Rises 3 above the straight line at mid-flight, following sin(kπ).
                    var at = Vector3.Lerp(hand, far, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 3f;
                    var step = at - last;
                    if (step.sqrMagnitude > 0.0001f) arrow.transform.rotation = Quaternion.LookRotation(at - last);
                    last = at;
                    arrow.transform.position = at;
                    // Sparks every 0.15 seconds along the way.
                    if (Now > spark)
                    {
                        spark = Now + 0.15f;
                        Stage.Effect("vfx_HitSparks", at, root.transform);
                    }
                    Tick();
                    yield return null;
                }
                // The trail is handed to the set before the arrow is destroyed, so its last
                // particles fade out.
                if (trail != null)
                {
                    trail.transform.SetParent(root.transform, true);
                    StopParticles(trail);
                }
                if (arrow != null) Object.Destroy(arrow);
                // Waits out whatever remains of the event's time.
                yield return Wait(Mathf.Max(0f, seconds - (Now - t0)));
            }

            /// Iolo's lute, fading in where he sits.
            private IEnumerator PlaysLute(Vector3 at)
            {
                // The clip's samples come from Lute.Play as a mono 44100 Hz clip, made once and
                // kept static.
                if (luteClip == null)
                {
                    float[] samples = Lute.Play();
                    // Built the first time only. Later playings reuse the clip.
                    luteClip = AudioClip.Create("u5_iolos_lute", samples.Length, 1, 44100, false);
                    luteClip.SetData(samples, 0);
                }
                var go = new GameObject("u5_intro_lute");
                go.transform.SetParent(root.transform, false);
                go.transform.position = at;
                lute = go.AddComponent<AudioSource>();
                lute.clip = luteClip;
                lute.loop = true;
                // Fully 3D, loudest within 6 units and silent beyond 45, so the music follows the
                // camera around the room.
                lute.spatialBlend = 1f;
                lute.rolloffMode = AudioRolloffMode.Linear;
                lute.minDistance = 6f;
                lute.maxDistance = 45f;
                lute.outputAudioMixerGroup = AudioMan.instance?.m_ambientMixer;
                lute.volume = 0f;
                lute.Play();
                float t0 = Now;
                // Rises to 0.7 over 2 seconds.
                while (lute != null && lute.volume < 0.7f)
                {
                    lute.volume = Mathf.Clamp01((Now - t0) / 2f) * 0.7f;
                    yield return null;
                }
            }

            /// <summary>
            /// The lute field is cleared first, so a second call finds nothing to stop.
            /// </summary>
            private IEnumerator LuteStops()
            {
                var source = lute;
                lute = null;
                float t0 = Now;
                float from = source != null ? source.volume : 0f;
                // Fades from its volume to 0 over 0.6 seconds, then stops the source.
                while (source != null && source.volume > 0f)
                {
                    source.volume = Mathf.Lerp(from, 0f, (Now - t0) / 0.6f);
                    yield return null;
                }
                if (source != null) source.Stop();
            }

            /// Two steaming tankards on the table.
            private void Mugs()
            {
                // Needs a table near cell (10,2). Without one nothing is placed.
                var top = Top("table", Cell(10, 2));
                if (!top.HasValue) return;
                var prefab = ZNetScene.instance.GetPrefab("Tankard") ?? ZNetScene.instance.GetPrefab("prop_Tankard");
                // Two mugs, at −0.28 and 0.3 across and 40% of that in depth, each turned by 300
                // times its offset.
                foreach (float e in new[] { -0.28f, 0.3f })
                {
                    var at = top.Value + new Vector3(e, 0, e * 0.4f);
                    if (prefab != null)
                    {
                        var mug = Stage.Still(prefab, at, Quaternion.Euler(0, e * 300f, 0), 1, 1, root.transform);
                        var b = Bounds(mug);
                        // Lifted so the mug's lowest point sits on the table top.
                        if (b.HasValue) mug.transform.position += Vector3.up * (at.y - b.Value.min.y);
                    }
                    Particles("u5_intro_steam", at + Vector3.up * 0.22f, new Color(0.9f, 0.9f, 0.9f, 0.22f),
                        0.09f, 1.6f, 6f, 0.04f, 0.4f, 0.35f);
                }
            }

            /// A golden ankh built of bars.
            private GameObject Ankh(float height, Transform parent)
            {
                // Built about one unit tall from colliderless cubes, then scaled to the requested
                // height.
                var go = new GameObject("u5_intro_ankh");
                go.transform.SetParent(parent, false);
                var gold = Lit(new Color(0.95f, 0.72f, 0.22f));
                void Bar(Vector3 at, Vector3 size, float roll)
                {
                    var bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Object.Destroy(bar.GetComponent<Collider>());
                    bar.name = "u5_intro_ankh_part";
                    bar.transform.SetParent(go.transform, false);
                    bar.transform.localPosition = at;
                    bar.transform.localRotation = Quaternion.Euler(0, 0, roll);
                    bar.transform.localScale = size;
                    bar.GetComponent<Renderer>().sharedMaterial = gold;
                }
                // A stem 0.62 tall rising from the base, and a 0.5-wide crossbar at 0.6.
                Bar(new Vector3(0, 0.31f, 0), new Vector3(0.09f, 0.62f, 0.06f), 0);
                Bar(new Vector3(0, 0.6f, 0), new Vector3(0.5f, 0.08f, 0.06f), 0);
                // The loop, in twelve segments.
                for (int i = 0; i < 12; i++)
                {
                    float a0 = i * Mathf.PI * 2f / 12f;
                    float a1 = (i + 1) * Mathf.PI * 2f / 12f;
                    // The loop is an oval 0.24 wide and 0.34 tall centred at 0.81, traced in 12
                    // segments.
                    var p0 = new Vector3(Mathf.Sin(a0) * 0.12f, 0.81f + Mathf.Cos(a0) * 0.17f, 0);
                    var p1 = new Vector3(Mathf.Sin(a1) * 0.12f, 0.81f + Mathf.Cos(a1) * 0.17f, 0);
                    var d = p1 - p0;
                    // Each segment is lengthened by 0.02 to close the joints and rolled to the
                    // segment's angle.
                    Bar((p0 + p1) / 2f, new Vector3(d.magnitude + 0.02f, 0.07f, 0.06f), Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                }
                // The whole ankh is scaled at the end, so every bar scales together.
                go.transform.localScale = Vector3.one * height;
                return go;
            }

            private GameObject Amulet(Vector3 at, Transform parent)
            {
                // Uses the silver necklace prefab, or a small sphere when there is none. Either
                // way it gets a faint blue glow.
                var prefab = ZNetScene.instance.GetPrefab("SilverNecklace");
                GameObject go;
                if (prefab != null)
                {
                    go = Stage.Still(prefab, at, Quaternion.identity, 1, 1, parent);
                }
                else
                {
                    go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    Object.Destroy(go.GetComponent<Collider>());
                    go.transform.SetParent(parent, false);
                    go.transform.position = at;
                    go.transform.localScale = Vector3.one * 0.08f;
                    go.GetComponent<Renderer>().sharedMaterial = Lit(new Color(0.75f, 0.8f, 0.9f));
                }
                go.name = "u5_intro_amulet";
                Stage.Glow(at + Vector3.up * 0.1f, new Color(0.45f, 0.6f, 1f), 0.5f, 1.2f, go.transform);
                return go;
            }

            /// Puts what she is holding into her hands: the ankh in the right,
            /// the amulet in the left.
            private void Carry(Actor a)
            {
                // Uses the two held flags. A figure without hand bones carries nothing.
                if (a?.Go == null) return;
                if (ankhHeld)
                {
                    var hand = Hand(a.Go, true);
                    if (hand != null)
                    {
                        // Scaled against the hand's world scale, so the ankh is 0.3 in the world
                        // whatever the bone's scale.
                        heldAnkh = Ankh(0.3f / Mathf.Max(0.01f, hand.lossyScale.y), hand);
                        heldAnkh.transform.localPosition = Vector3.zero;
                        heldAnkh.transform.rotation = a.Go.transform.rotation;
                    }
                }
                if (amuletHeld)
                {
                    var hand = Hand(a.Go, false);
                    if (hand != null)
                    {
                        heldAmulet = Amulet(hand.position, hand);
                        // The amulet is scaled against the hand the same way, to 0.8 world scale.
                        heldAmulet.transform.localScale = Vector3.one * 0.8f / Mathf.Max(0.01f, hand.lossyScale.y);
                    }
                }
            }

            /// <summary>
            /// Reads the equipment's private hand transforms through Traverse. Null when the figure
            /// has no equipment.
            /// </summary>
            private static Transform Hand(GameObject figure, bool right)
            {
                var vis = figure != null ? figure.GetComponent<VisEquipment>() : null;
                return vis == null ? null
                    : Traverse.Create(vis).Field<Transform>(right ? "m_rightHand" : "m_leftHand").Value;
            }

            /// The Shadowlord's arrow: black, with a red aura and a trail.
            private GameObject Arrow()
            {
                // The shaft runs along the arrow's forward axis, the head in front and the
                // fletching behind.
                var arrow = new GameObject("u5_intro_arrow");
                arrow.transform.SetParent(root.transform, false);

                var black = Unlit(new Color(0.02f, 0.02f, 0.03f));
                // Each part is a black box placed and turned in the arrow's own frame.
                foreach (var (name, at, size, roll) in new[] {
                        ("shaft",    Vector3.zero, new Vector3(0.04f, 0.04f, 0.85f), 0f),
                        ("head",     new Vector3(0, 0, 0.47f), new Vector3(0.1f, 0.03f, 0.1f), 45f),
                        ("fletching",new Vector3(0, 0, -0.36f), new Vector3(0.14f, 0.01f, 0.16f), 0f) })
                {
                    var part = Block(name, Vector3.zero, size, black);
                    part.transform.SetParent(arrow.transform, false);
                    part.transform.localPosition = at;
                    part.transform.localRotation = Quaternion.Euler(0, roll, 0);
                }

                var fire = new Color(1f, 0.12f, 0.05f);
                // A red aura with an additive material moves with the arrow. A short fading trail
                // follows it.
                Particles("u5_intro_arrow_aura", arrow.transform.position,
                    new Color(1f, 0.15f, 0.05f, 0.7f), 0.22f, 0.45f, 90f, 0.3f, 0, 0.15f, 0.05f,
                    arrow.transform).GetComponent<ParticleSystemRenderer>().sharedMaterial
                    = Additive(Soft());
                // The trail lives 0.35 seconds, tapering to nothing, and casts no shadow.
                var trail = arrow.AddComponent<TrailRenderer>();
                trail.time = 0.35f;
                trail.widthCurve = AnimationCurve.Linear(0, 0.14f, 1, 0);
                trail.sharedMaterial = Additive(null);
                trail.startColor = new Color(fire.r, fire.g, fire.b, 0.9f);
                trail.endColor = new Color(fire.r, fire.g, fire.b, 0);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                Stage.Glow(arrow.transform.position, fire, 3f, 4f, arrow.transform);
                return arrow;
            }

            /// <summary>
            /// Dark smoke that stops after the given time. Without a set nothing happens.
            /// </summary>
            private void Smoke(Vector3 at, float seconds)
            {
                if (root == null) return;
                var ps = Particles("u5_intro_darkness", at + Vector3.up, new Color(0.03f, 0.02f, 0.05f, 0.85f),
                    1.1f, 1.8f, 45f, 0.7f, 3, 0.4f);
                StopParticles(ps, seconds);
            }

            /// The sound of a wooden door opening or closing.
            private void DoorSound(Vector3 at, bool opens)
            {
                // Without the wooden door prefab, no sound is made.
                var prefab = ZNetScene.instance.GetPrefab("wood_door")?.GetComponent<Door>();
                if (prefab == null) return;
                (opens ? prefab.m_openEffects : prefab.m_closeEffects)
                    .Create(at + Vector3.up, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }

            /// <summary>
            /// Lights in a glow object are added to the flicker list. Objects without a light are
            /// ignored.
            /// </summary>
            private void Flicker(GameObject go, float strength)
            {
                var l = go != null ? go.GetComponent<Light>() : null;
                if (l != null) Flicker(l, strength);
            }

            /// <summary>
            /// Each light gets a random seed between 0 and 100, so no two flicker alike.
            /// </summary>
            private void Flicker(Light l, float strength) =>
                flickers.Add((l, strength, UnityEngine.Random.Range(0f, 100f)));

            /// The bed nearest the bedroom's corner, or a spot there if the set
            /// has none.
            private Vector3 BedAt()
            {
                // The bed seats are compared by distance to cell (3,3). Without a bed the spot is
                // 0.5 above that cell.
                var near = Cell(3, 3);
                var set = seats.Values.Where(s => s.bed).Select(s => s.at).ToList();
                return set.Count > 0
                    ? set.OrderBy(b => (b - near).sqrMagnitude).First()
                    : near + Vector3.up * 0.5f;
            }

            /// The top of the nearest piece of a given kind to a point.
            private Vector3? Top(string part, Vector3 near)
            {
                // Searches only the set's direct children, by case-insensitive substring of the
                // name.
                if (root == null) return null;
                var piece = root.transform.Cast<Transform>().Where(t =>
                        t.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(t => (t.position - near).sqrMagnitude).FirstOrDefault();
                return piece == null ? (Vector3?)null : Top(new List<GameObject> { piece.gameObject });
            }

            /// <summary>
            /// Combined bounds of all the pieces, returning the middle of the top face.
            /// </summary>
            private static Vector3? Top(List<GameObject> gos)
            {
                Bounds? all = null;
                foreach (var go in gos)
                {
                    var b = Bounds(go);
                    if (b == null) continue;
                    if (all == null) all = b; else { var a = all.Value; a.Encapsulate(b.Value); all = a; }
                }
                // Null when none of the pieces has a renderer.
                return all == null ? (Vector3?)null : new Vector3(all.Value.center.x, all.Value.max.y, all.Value.center.z);
            }

            /// <summary>
            /// Bounds of every non-particle renderer. Null when there are none.
            /// </summary>
            private static Bounds? Bounds(GameObject go)
            {
                Bounds? b = null;
                foreach (var r in go.GetComponentsInChildren<Renderer>())
                {
                    // Particles are left out, so smoke or flames do not raise a table top.
                    if (r is ParticleSystemRenderer) continue;
                    if (b == null) b = r.bounds;
                    else { var e = b.Value; e.Encapsulate(r.bounds); b = e; }
                }
                return b;
            }

            /// <summary>
            /// A fixed 1.85 above the pivot, times the object's vertical scale. For example, scale
            /// 0.22 gives about 0.41.
            /// </summary>
            private static Vector3 Centre(GameObject go) =>
                go.transform.position + Vector3.up * 1.85f * go.transform.localScale.y;

            // ---------------------------------------------------------------
            //  Small building blocks
            // ---------------------------------------------------------------

            private GameObject Block(string name, Vector3 at, Vector3 size, Material material)
            {
                // A colliderless cube under the set, sized in world units by its scale.
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(go.GetComponent<Collider>());
                go.name = name;
                go.transform.SetParent(root.transform, false);
                go.transform.position = at;
                go.transform.localScale = size;
                go.GetComponent<Renderer>().sharedMaterial = material;
                return go;
            }

            /// <summary>
            /// A colliderless quad with its own material instance, so Alpha changes only this one.
            /// </summary>
            private Renderer Quad(string name, Texture texture, Color colour, float size)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Object.Destroy(go.GetComponent<Collider>());
                go.name = name;
                go.transform.SetParent(root.transform, false);
                go.transform.localScale = Vector3.one * size;
                var r = go.GetComponent<Renderer>();
                r.sharedMaterial = Unlit(colour, texture);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return r;
            }

            /// <summary>
            /// Changes the renderer's own material. The materials here are made per object, so the
            /// change stays with that object.
            /// </summary>
            private static void Alpha(Renderer r, float a)
            {
                if (r == null) return;
                var c = r.sharedMaterial.color;
                r.sharedMaterial.color = new Color(c.r, c.g, c.b, a);
            }

            /// <summary>
            /// One lit material in the colour, given to every mesh renderer of the object.
            /// </summary>
            private static void Tint(GameObject go, Color colour)
            {
                var m = Lit(colour);
                foreach (var r in go.GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = m;
            }

            /// <summary>
            /// The sprite shader draws without lighting, and its colour includes transparency.
            /// </summary>
            private static Material Unlit(Color colour, Texture texture = null)
            {
                var m = new Material(Shader.Find("Sprites/Default")) { color = colour };
                if (texture != null) m.mainTexture = texture;
                return m;
            }

            /// <summary>
            /// Tries the additive particle shaders in turn, falling back to the sprite shader.
            /// </summary>
            private static Material Additive(Texture texture)
            {
                var m = new Material(Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive")
                                  ?? Shader.Find("Sprites/Default"));
                if (texture != null) m.mainTexture = texture;
                return m;
            }

            /// <summary>
            /// A diffuse lit material, or the sprite shader when neither diffuse shader is found.
            /// </summary>
            private static Material Lit(Color colour) =>
                new Material(Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Diffuse")
                          ?? Shader.Find("Sprites/Default")) { color = colour };

            // ---------------------------------------------------------------
            //  Particles
            // ---------------------------------------------------------------

            private ParticleSystem Particles(string name, Vector3 at, Color colour,
                float size, float life, float rate, float radius, float orbit, float rise,
                float speed = 0.1f, Transform parent = null)
            {
                // Size varies ±30%, life is in seconds and rate is per second. Radius is the
                // emitter sphere's size, orbit spins about the local up axis, rise is upward
                // speed, and speed is the start speed.
                var go = new GameObject(name);
                go.transform.SetParent(parent != null ? parent : root.transform, false);
                go.transform.position = at;
                var ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared first, so it is configured while not playing. It is started
                // again at the end.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                var main = ps.main;
                main.loop = true;
                main.startLifetime = life;
                main.startSpeed = speed;
                main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.3f);
                main.startColor = colour;
                main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
                // Particles live in world space, so a moving parent such as an arrow leaves them
                // behind as a trail.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 500;

                var emission = ps.emission;
                emission.rateOverTime = rate;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = Mathf.Max(0.001f, radius);

                var vol = ps.velocityOverLifetime;
                vol.enabled = true;
                // Rise and orbit are in the emitter's local frame, relative to its parent.
                vol.space = ParticleSystemSimulationSpace.Local;
                vol.x = 0;
                vol.y = rise;
                vol.z = 0;
                vol.orbitalX = 0;
                vol.orbitalY = orbit;
                vol.orbitalZ = 0;

                var color = ps.colorOverLifetime;
                color.enabled = true;
                var gradient = new Gradient();
                // Alpha fades in to full by a quarter of the life, falls to 0.8 by 70%, then fades
                // out.
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                    new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.25f),
                            new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0, 1) });
                color.color = gradient;

                var size_ = ps.sizeOverLifetime;
                size_.enabled = true;
                // Grows from 60% to 130% of the start size over its life.
                size_.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 0.6f, 1, 1.3f));

                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = Unlit(Color.white, Soft());
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // All emitters loop until StopParticles ends them.
                ps.Play();
                return ps;
            }

            /// <summary>
            /// Runs on the plugin, so stopping happens after the delay whether the picture waits
            /// for it or not.
            /// </summary>
            private void StopParticles(ParticleSystem ps, float after = 0) =>
                Plugin.Instance.StartCoroutine(Stopping(ps, after));

            private IEnumerator Stopping(ParticleSystem ps, float after)
            {
                // The delay is in scaled time. A destroyed system simply ends the wait.
                float until = Now + after;
                while (ps != null && Now < until) yield return null;
                if (ps == null) yield break;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Stops emitting, and destroys the object once the longest particle life plus half
                // a second has passed.
                Object.Destroy(ps.gameObject, ps.main.startLifetime.constantMax + 0.5f);
            }

            /// <summary>
            /// 64 by 64, made once. Transparency falls from the centre to the edge.
            /// </summary>
            private static Texture2D Soft()
            {
                if (soft != null) return soft;
                soft = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, name = "u5_soft" };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float dx = (x + 0.5f) / 64f * 2 - 1, dy = (y + 0.5f) / 64f * 2 - 1;
                        // Squared falloff: alpha is (1 − r)², so halfway out it is 0.25, and the
                        // corners are clear.
                        float v = Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy));
                        soft.SetPixel(x, y, new Color(1, 1, 1, v * v));
                    }
                soft.Apply(false);
                return soft;
            }

            /// The codex's sign: a circle around two crossed triangles.
            private static Texture2D CodexSign()
            {
                // Distance from a point to the nearest point on a line segment, clamped to the
                // segment's ends.
                float Segment(Vector2 p, Vector2 a, Vector2 b)
                {
                    var ab = b - a;
                    float along = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                    return (p - (a + ab * along)).magnitude;
                }

                if (codexSign != null) return codexSign;
                codexSign = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                    { wrapMode = TextureWrapMode.Clamp, name = "u5_codex" };
                var verts = new List<Vector2>();
                // Two triangles inside a radius of 0.72, one pointing up and one pointing down.
                foreach (float offset in new[] { 90f, 270f })
                    for (int i = 0; i < 3; i++)
                    {
                        float a = (offset + i * 120f) * Mathf.Deg2Rad;
                        verts.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.72f);
                    }
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        var p = new Vector2((x + 0.5f) / 128f * 2 - 1, (y + 0.5f) / 128f * 2 - 1);
                        // The circle has radius 0.86. Each pixel takes its distance to the nearest
                        // line or circle.
                        float d = Mathf.Abs(p.magnitude - 0.86f);
                        for (int triangle = 0; triangle < 2; triangle++)
                            for (int i = 0; i < 3; i++)
                                d = Mathf.Min(d, Segment(p, verts[triangle * 3 + i], verts[triangle * 3 + (i + 1) % 3]));
                        // Solid within 0.025 of a line and clear beyond 0.055, with a soft edge
                        // between.
                        float ink = Mathf.Clamp01(1f - (d - 0.025f) / 0.03f);
                        codexSign.SetPixel(x, y, new Color(1, 1, 1, ink));
                    }
                codexSign.Apply(true);
                return codexSign;
            }

            /// The first material of a stock building piece.
            internal static Material StockMaterial(string prefab)
            {
                // The first mesh renderer with a material in the structure template. Null when
                // there is no template.
                var template = Structures.Template(prefab);
                return template?.GetComponentsInChildren<MeshRenderer>(true)
                    .FirstOrDefault(r => r.sharedMaterial != null)?.sharedMaterial;
            }

            /// A colour turned to the portal's blue, keeping its brightness.
            internal static Color BlueOf(Color c)
            {
                // Keeps the brightest channel. Pure orange (1, 0.5, 0.1), for example, becomes
                // (0.32, 0.58, 1).
                float v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                return new Color(v * 0.32f, v * 0.58f, v, c.a);
            }
        }

        /// <summary>
        /// A figure in one slot of the View: its object, animator, walk queue and kind.
        /// </summary>
        private class Actor
        {
            public GameObject Go;
            public Animator Anim;
            /// <summary>
            /// Callers check Go before reading this.
            /// </summary>
            public Vector3 Pos => Go.transform.position;
            /// <summary>
            /// World points queued by Walk and the knock. Tick takes them in order.
            /// </summary>
            public readonly Queue<Vector3> Path = new();
            public string Who;
            /// Whoever must not walk: a seated, lying or floating figure.
            public bool Still;
            /// <summary>
            /// Walking speed in units per scaled second. The Shadowlord and the knock walk change
            /// it.
            /// </summary>
            public float Speed = 2.4f;
        }
    }
}
