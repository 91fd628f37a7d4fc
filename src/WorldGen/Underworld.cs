using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The Underworld, which lies beneath Britannia: a land of darkness with its own dungeon entrances.
    ///
    /// It is reached by whirlpools at sea (falling into one carries the ship and its crew to the
    /// Underworld) and by waterfalls, which carry anyone who goes over them. It is always night in
    /// there: a dark environment of its own.
    /// </summary>
    public static class Underworld
    {
        public const string EnvName = "U5_Underworld";
        public const string BelowKey = "u5_dng_below";

        /// How the journey goes: down the whirlpool or over the falls.
        public enum Way { Whirlpool, Falls }

        public static bool Transferring
        {
            // The flag reads false once 60 seconds have passed since it was last set, so a carry
            // coroutine that never clears it cannot block Carry and UnderworldWatch forever.
            get => transferring && Time.time - transferSince < 60f;
            // Setting the flag, true or false, also restarts the 60-second clock that the getter
            // measures against.
            private set { transferring = value; transferSince = Time.time; }
        }
        private static bool transferring;
        private static float transferSince;
        private static Type clearAreaType;

        private static Bretaheim.Data.DataOvl Ovl => Plugin.U5.Ovl;
        private static readonly System.Random random = new();

        // ---------------------------------------------------------------------
        //   Installing
        // ---------------------------------------------------------------------

        public static void Install(Harmony harmony)
        {
            // Below a dungeon's last level, the way out leads into the Underworld.
            Dungeons.UnderworldExit = ExitBelow;

            // The Underworld gets an environment of its own.
            var getEnv = AccessTools.Method(typeof(EnvMan), nameof(EnvMan.GetEnvironmentOverride));
            if (getEnv != null)
                harmony.Patch(getEnv, postfix: new HarmonyMethod(typeof(Underworld), nameof(EnvironmentOverride_Postfix)));
            else Plugin.Log.LogWarning("Underworld: EnvMan.GetEnvironmentOverride not found (the Underworld has Valheim's weather)");

            // The ways in from below: dungeon entrances placed in the Underworld as zones are put down.
            clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
            var place = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations));
            if (place != null && clearAreaType != null)
                harmony.Patch(place, postfix: new HarmonyMethod(typeof(Underworld), nameof(PlaceLocations_Postfix)));
            else Plugin.Log.LogError("Underworld: ZoneSystem.PlaceLocations/ClearArea not found; no ways in from below");
        }

        /// <summary>
        /// Where a tile stands, on the surface or in the Underworld, never lower than 30 metres.
        /// </summary>
        public static Vector3 Ground(int x, int y, bool under)
        {
            var p = Britannia.TileCentre(x, y, under);
            // The 30 m floor keeps a spot above low or missing terrain. Every arrival point in
            // this class goes through this method.
            p.y = Mathf.Max(p.y, Britannia.SeaLevel);
            return p;
        }

        /// <summary>
        /// Where Doom's entrance stands in the Underworld.
        /// </summary>
        public static Vector3? DoomEntrance()
        {
            if (Britannia.Under == null) return null;
            var from = Plugin.U5.Location(DungeonInfo.Location(UnderworldLinks.Doom));
            return Ground(from.X, from.Y, under: true);
        }

        /// <summary>
        /// Below a dungeon's last level there is somewhere to be: the spot just south of its entrance
        /// in the Underworld, on the ground there.
        /// </summary>
        private static Vector3? ExitBelow(int d)
        {
            if (Britannia.Under == null || d < 0 || d >= DungeonInfo.Count) return null;

            var e = Plugin.U5.Location(DungeonInfo.Location(d));
            var spot = Ground(e.X, e.Y, under: true) + new Vector3(0, 0, -9f);
            // The terrain height is added to a 30 m floor, and the result is at least 30 m plus
            // one metre of clearance. The 9 m shift south happens before the height is sampled, so
            // the height belongs to the spot where the player actually stands.
            spot.y = Mathf.Max(Britannia.SeaLevel, Britannia.SeaLevel + Britannia.Under.Height(spot.x, spot.z)) + 1f;
            Plugin.Log.LogInfo($"Exit to the Underworld from {Dungeons.Name(d)}: {spot}");
            Message(Player.m_localPlayer, Ovl.CStr(Dungeons.SExitTo).Trim() + " " + Ovl.CStr(Dungeons.SUnderworld).Trim());
            return spot;
        }

        /// <summary>
        /// Standing in the Underworld the sky belongs to no biome, so Valheim's weather would play over
        /// a black land and look wrong. The special environment is used instead.
        /// </summary>
        private static void EnvironmentOverride_Postfix(EnvMan __instance, ref string __result)
        {
            // A result set by another override is kept; only an empty one is filled in.
            if (!string.IsNullOrEmpty(__result) || Britannia.Under == null) return;
            var where = Player.m_localPlayer != null
                ? (Vector3?)Player.m_localPlayer.transform.position
                : Utils.GetMainCamera()?.transform.position;
            // Positions above 1000 m count as off-world, the same cut-off UnderworldWatch uses.
            if (where == null || where.Value.y > 1000f || !Britannia.InUnderworld(where.Value)) return;
            if (Environment(__instance) != null)
                __result = EnvName;
        }

        /// <summary>
        /// Found by name once made; made the first time from the Crypt environment, or Clear, or the
        /// first there is.
        /// </summary>
        public static EnvSetup Environment(EnvMan env)
        {
            // Once made, the environment is found again by name, so AppendEnvironment runs only
            // once for each EnvMan.
            var made = env.m_environments.FirstOrDefault(e => e.m_name == EnvName);
            if (made != null) return made;

            var source = env.m_environments.FirstOrDefault(e => e.m_name == "Crypt")
                      ?? env.m_environments.FirstOrDefault(e => e.m_name == "Clear")
                      ?? env.m_environments.FirstOrDefault();
            if (source == null) return null;

            var created = source.Clone();
            created.m_name = EnvName;
            created.m_default = false;
            created.m_alwaysDark = true;
            // None of the cold, wet or snow effects apply underground, whichever environment was
            // cloned.
            created.m_isWet = created.m_isFreezing = created.m_isFreezingAtNight = created.m_isCold = created.m_isColdAtNight = false;
            created.m_snowBuildup = 0;

            var torch = new Color(0.16f, 0.15f, 0.18f);       // the only light that matters down here is the player's
            created.m_ambColorDay = created.m_ambColorNight = torch;
            var fog = new Color(0.04f, 0.04f, 0.05f);
            created.m_fogColorDay = created.m_fogColorNight = created.m_fogColorMorning = created.m_fogColorEvening = fog;
            created.m_fogColorSunDay = created.m_fogColorSunNight = created.m_fogColorSunMorning = created.m_fogColorSunEvening = fog;
            created.m_fogDensityDay = created.m_fogDensityNight = created.m_fogDensityMorning = created.m_fogDensityEvening = 0.012f;
            var sun = new Color(0.25f, 0.22f, 0.3f);          // moonlight, faint and cold
            created.m_sunColorDay = created.m_sunColorNight = created.m_sunColorMorning = created.m_sunColorEvening = sun;
            created.m_lightIntensityDay = created.m_lightIntensityNight = 0.15f;
            created.m_windMin = 0; created.m_windMax = 0.2f;

            created.m_psystems = Array.Empty<GameObject>();
            created.m_auroraColors ??= new Gradient();
            created.m_envObject = null;                               // no sky prefab of its own
            created.m_rainCloudAlpha = 0f;
            created.m_cloudOpacityDay = created.m_cloudOpacityNight = created.m_cloudOpacityMorning = created.m_cloudOpacityEvening = 0f;
            created.m_auroraIntensityDay = created.m_auroraIntensityNight = created.m_auroraIntensityMorning = created.m_auroraIntensityEvening = 0f;

            env.AppendEnvironment(created);
            Plugin.Log.LogInfo($"Underworld: environment {EnvName} made from {source.m_name}");
            return created;
        }

        /// <summary>
        /// After a zone's locations are put down, the entrances of the dungeons that stand on the
        /// surface are placed in the Underworld too, below their own tiles.
        /// </summary>
        private static void PlaceLocations_Postfix(Vector2s zoneID, System.Collections.IList clearAreas,
            ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            var under = Britannia.Under;
            if (under == null || Britannia.Active == null) return;
            // Only Full and Ghost placement put down entrances; other modes place nothing here.
            if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;

            // Each surface dungeon gets an entrance at its own tile in the Underworld.
            for (var d = 0; d < DungeonInfo.Count; d++)
            {
                var e = Plugin.U5.Location(DungeonInfo.Location(d));
                // Dungeons whose location is already in the Underworld get no second entrance
                // below.
                if (e.InUnderworld) continue;

                under.TileCentre(e.X, e.Y, out var x, out var y);
                Dungeons.PlaceEntrance(zoneID, clearAreas, mode, spawnedObjects, d, under,
                    new Vector2(x, y), true);
            }
        }

        // ---------------------------------------------------------------------
        //   Arriving from below
        // ---------------------------------------------------------------------

        /// <summary>
        /// A player below an entrance tile walks the passage into it, to the level and cell the
        /// dungeon's link from below gives.
        /// </summary>
        public static void EnterFromBelow(Player player, int d)
        {
            if (player == null) return;
            Plugin.Instance.StartCoroutine(IntoDungeon(player, d));
        }

        /// <summary>
        /// Into a dungeon from below: teleported to the arrival cell, held there until the level is
        /// built, then stood on free ground.
        /// </summary>
        private static IEnumerator IntoDungeon(Player player, int d)
        {
            var (level, cx, cy, rotation) = Bretaheim.WorldGen.Core.UnderworldLinks.DungeonArrival(d, true);

            // The arrival cell index is row-major on an 8-wide grid. For example, cx 3 and cy 2
            // give cell 19.
            var (x, y) = DungeonLevelPlan.CellCentre(cy * 8 + cx);
            var to = Dungeons.World(d, level, x, y, 0.5f);
            var rot = Quaternion.Euler(0, rotation * 90f, 0);
            if (!player.TeleportTo(to, rot, true)) yield break;
            Message(player, Dungeons.Name(d));
            Plugin.Log.LogInfo($"{player.GetPlayerName()} enters {Dungeons.Name(d)} from the Underworld (level {level})");

            var t0 = Time.time;
            DungeonLevelPlan plan = null;
            // The player is held at the arrival point until the level is built, at most 60
            // seconds. Each frame Move pulls them back so they cannot fall through a level that is
            // not there yet.
            while (player != null && Time.time - t0 < 60f)
            {
                // The build is only checked once the teleport has finished.
                if (!player.IsTeleporting() && (plan = DungeonRunner.EnsureBuilt(d, level)) != null)
                    break;
                if (!player.IsTeleporting()) Dungeons.Move(player, to);
                yield return null;
            }
            if (player == null) yield break;
            if (plan == null)
            {
                Plugin.Log.LogWarning($"Underworld: {Dungeons.Name(d)} level {level} was not built");
                yield break;
            }
            DungeonEntrance.Get(d)?.Prepare();
            // The arrival cell may be blocked, so the player is placed on the nearest free ground
            // and set down a little lower, at 0.3 instead of 0.5.
            var (cx2, cy2) = Dungeons.Stand(plan, x, y, true);
            Dungeons.Move(player, Dungeons.World(d, level, cx2, cy2, 0.3f));
        }

        // ---------------------------------------------------------------------
        //   Going below
        // ---------------------------------------------------------------------

        /// <summary>
        /// Takes the ship and the player on it below. A player without a ship is carried alone.
        /// </summary>
        public static void Carry(Player player, Ship ship, Vector3 centre, Vector3 dest, Way way)
        {
            // Only one carry runs at a time. A call made while one is running is dropped, not
            // queued.
            if (Transferring || (player == null && ship == null)) return;
            Plugin.Instance.StartCoroutine(Carrying(player, ship, centre, dest, way));
        }

        private static IEnumerator Carrying(Player player, Ship ship, Vector3 centre, Vector3 dest, Way way)
        {
            Transferring = true;
            if (player != null)
                GameCamera.instance?.AddShake(player.transform.position, 30f, way == Way.Whirlpool ? 3f : 2f, false);

            // No ship: just swimmers, carried at once.
            if (ship == null)
            {
                yield return new WaitForSeconds(1f);
                if (player != null)
                    player.TeleportTo(dest + Vector3.up * (way == Way.Falls ? 8f : 1f), player.transform.rotation, true);
                Transferring = false;
                yield break;
            }

            var body = ship.GetComponent<Rigidbody>();
            var playerBody = player != null ? player.GetComponent<Rigidbody>() : null;
            var attached = player != null && player.IsAttached();
            // Kinematic while carried, so physics and buoyancy cannot fight the positions set each
            // frame below; physics comes back on only after arrival.
            if (body != null) body.isKinematic = true;

            var start = ship.transform.position;
            var last = start;
            var startRot = ship.transform.rotation;
            var t0 = Time.time;
            const float spinUp = 3f;                   // how long the ship is drawn down before it goes

            while (ship != null && Time.time - t0 < spinUp)
            {
                // the Underworld may not be loaded yet (see WorldWrap.Prewarm)
                var k = (Time.time - t0) / spinUp;
                WorldWrap.Prewarm(dest);
                Vector3 p;
                Quaternion q;
                if (way == Way.Falls)
                {
                    // away downhill, and a little lower
                    p = start + ship.transform.forward * 12f * k;
                    // The drop is quadratic in k, so it is slow at first and steepest at the end:
                    // 10 m in total, 2.5 m by halfway.
                    p.y = start.y - 10f * k * k;
                    q = startRot * Quaternion.Euler(30f * k, 0, 0);
                }
                else
                {
                    // a turn and more, sucked in toward the centre: the spin speeds up as the hole
                    // closes around it
                    var angle = 400f * k * k;
                    var r = Quaternion.Euler(0, angle, 0) * (start - centre);
                    r.y = 0;
                    p = centre + r * (1f - 0.6f * k);
                    p.y = start.y - 6f * k * k;
                    q = Quaternion.Euler(0, angle, 0) * startRot * Quaternion.Euler(0, 0, 12f * k);
                }

                ship.transform.SetPositionAndRotation(p, q);
                if (body != null) body.position = p;
                // A player who is attached, at the helm or seated, moves with the ship already; a
                // player standing on the deck is moved by how far the ship moved this frame.
                if (!attached && player != null) WorldWrap.MoveBody(player.transform, playerBody, p - last);
                last = p;
                yield return null;
            }
            // Once the spin-up ends the ship stays kinematic and hangs where it is until the
            // destination reports ready, giving up 20 seconds after the start, so it can go ahead
            // into terrain that is not loaded yet.
            while (ship != null && !WorldWrap.DestinationReady(dest) && Time.time - t0 < 20f)
            {
                WorldWrap.Prewarm(dest);
                yield return null;
            }
            // A ship destroyed along the way ends the carry here, and the flag is cleared so that
            // later whirlpools and falls still work.
            if (ship == null) { Transferring = false; yield break; }

            // Arrive: upright over the destination, the player moved along with the ship. Out of a
            // whirlpool the ship is thrown upward; over the falls it drops from higher up.
            var yaw = ship.transform.eulerAngles.y;
            // The height is fixed rather than taken from the ground: 26 metres out of a whirlpool,
            // where the ship is then thrown up at 9 m/s, and 40 metres over the falls.
            var arrive = new Vector3(dest.x, way == Way.Whirlpool ? 26f : 40f, dest.z);
            var step = arrive - ship.transform.position;
            ship.transform.rotation = Quaternion.Euler(0, yaw, 0);
            WorldWrap.MoveBody(ship.transform, body, step);
            if (player != null) WorldWrap.MoveBody(player.transform, playerBody, step);
            Plugin.Log.LogInfo($"Carried {(way == Way.Falls ? "over the falls" : "down a whirlpool")}: ship and player by {step} to {arrive}");

            yield return null;
            // Moving on comes before this wait: physics comes back on only when the arrival point
            // is ready or 40 seconds have passed, so the ship does not fall through ground that is
            // not there yet.
            while (ship != null && !WorldWrap.DestinationReady(arrive) && Time.time - t0 < 40f)
                yield return null;
            if (ship != null && body != null)
            {
                body.isKinematic = false;
                body.linearVelocity = way == Way.Whirlpool ? Vector3.up * 9f : Vector3.zero;
                VehicleDamage(ship);
            }
            Transferring = false;
        }

        private static void VehicleDamage(Ship ship)
        {
            var wnt = ship.GetComponent<WearNTear>();
            if (wnt == null) return;
            var hit = new HitData { m_point = ship.transform.position, m_dir = Vector3.down };
            // Blunt damage of 1/99 to 30/99 of the current health, so about 1% to 30%, and never
            // enough to break the ship in one hit. For example, 600 health and a roll of 15 gives
            // about 90.9.
            hit.m_damage.m_blunt = wnt.GetHealthPercentage() * wnt.m_health * random.Next(1, 31) / 99f;
            wnt.Damage(hit);
        }

        public static void Message(Player p, string text)
        {
            if (p != null && p == Player.m_localPlayer)
                p.Message(MessageHud.MessageType.Center, text);
        }

        // ---------------------------------------------------------------------
        //   Commands
        // ---------------------------------------------------------------------

        public static void Command(string[] args, Action<string> print)
        {
            var player = Player.m_localPlayer;
            if (player == null || Britannia.Under == null) { print("u5 under: only in a Britannia world"); return; }
            var (tx, ty, surface) = Britannia.Tile(player.transform.position);
            if (args.Length < 2)
            {
                print($"tile ({tx},{ty}) {(surface == 0 ? "Britannia" : "Underworld")}, world {player.transform.position}");
                return;
            }
            // With no arguments the command only reports where the player is; every teleport needs
            // devcommands.
            if (!Terminal.m_cheat) { print("u5 under needs devcommands"); return; }

            switch (args[1].ToLowerInvariant())
            {
                case "whirlpool":
                    var ahead = player.transform.position + Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized * 40f;
                    print(Whirlpool.Spawn(ahead) != null ? $"a whirlpool at {ahead}" : "no whirlpool prefab");
                    return;

                case "falls":
                    Vector3 lip = Ground(54, 135, false);
                    player.TeleportTo(lip + Vector3.up * 1.5f, player.transform.rotation, true);
                    print($"to {lip}");
                    return;

                // This case needs both coordinates to parse. Otherwise it falls to default, where
                // "surface" is looked up as a location name.
                case "surface" when args.Length > 3 && int.TryParse(args[2], out var sx) && int.TryParse(args[3], out var sy):
                    var dest = Ground(sx, sy, false);
                    player.TeleportTo(dest + Vector3.up * 1.5f, player.transform.rotation, true);
                    print($"to {dest}");
                    return;

                default:
                    if (int.TryParse(args[1], out var x) && args.Length > 2 && int.TryParse(args[2], out var y))
                    {
                        var p = Ground(x, y, true);
                        player.TeleportTo(p + Vector3.up * 1.5f, player.transform.rotation, true);
                        print($"to {p}");
                    }
                    else
                    {
                        var loc = Plugin.U5.FindLocation(args[1]);
                        if (loc == null) { print("u5 under [<x> <y> | surface <x> <y> | falls | whirlpool | doom | ararat | <dungeon>]"); return; }
                        // The player lands 24 m south of the location, presumably so as not to
                        // stand on the entrance itself; the height has the same 30 m floor as
                        // Ground.
                        var p = Ground(loc.X, loc.Y, true) + new Vector3(0, 0, -24f);
                        p.y = Britannia.SeaLevel + Mathf.Max(0f, Britannia.Under.Height(p.x, p.z));
                        player.TeleportTo(p + Vector3.up * 1.5f, player.transform.rotation, true);
                        print($"to {p}");
                    }
                    return;
            }
        }

    }

    /// <summary>
    /// What the Underworld does to the local player: whirlpools, waterfalls, darkness and earthquakes.
    /// </summary>
    public class UnderworldWatch : MonoBehaviour
    {
        private const float TurnEvery = 8f;
        private const float FallsAgain = 15f;
        private const byte Darkness = 255;

        private static Bretaheim.Data.DataOvl Ovl => Plugin.U5.Ovl;
        private readonly System.Random random = new();
        private float nextTurn;
        private float fallsAfter;
        private float sayAgain;
        private Vector3? lit;                 // where the light still was

        private void Update()
        {
            var player = Player.m_localPlayer;
            if (Britannia.Under == null || player == null || player.IsDead() || player.IsTeleporting()
                || Underworld.Transferring || ZoneSystem.instance == null) return;
            var pos = player.transform.position;
            if (pos.y > 1000f) return;                      // off-world

            // In the water, whirlpools pull at the ship over them, and a ship goes over a waterfall
            // with everyone on it.
            var ship = Ship.GetLocalShip();
            // Only the player who owns the ship drives the whirlpool and falls logic, so a ship is
            // not pulled or carried once per crew member.
            var inShip = ship != null && WorldWrap.IsOwner(ship);
            if (inShip)
            {
                foreach (var w in Whirlpool.All)
                {
                    if (w == null || !w.Valid) continue;
                    var toIt = w.transform.position - ship.transform.position;
                    toIt.y = 0;
                    var dist = toIt.magnitude;
                    if (dist > 60f) continue;

                    // Pulled but not yet taken: farther than 14 m from the centre, or riding above
                    // 27 m. The ship is taken only inside 14 m and low enough.
                    if (dist > Whirlpool.Funnel || ship.transform.position.y > 27f)
                    {
                        // not in yet: drawn inward and around, less strongly further out
                        var rb = ship.GetComponent<Rigidbody>();
                        if (rb != null && dist > 0.5f)
                        {
                            var radial = toIt / dist;
                            var spin = new Vector3(-radial.z, 0, radial.x);
                            // The pull grows as the ship gets closer: a factor of 1.2 at the
                            // centre and 0.2 at the 60 m edge. It is scaled by deltaTime so the
                            // change in velocity does not depend on frame rate.
                            rb.AddForce((radial * 3f + spin * 1.5f) * (1.2f - dist / 60f) * Time.deltaTime,
                                ForceMode.VelocityChange);
                        }
                        continue;                           // still sailing; there is more than one pool
                    }

                    Underworld.Message(player, Ovl.CStr(Bretaheim.WorldGen.Core.UnderworldLinks.SWhirlpool).Trim());
                    var centre = w.transform.position;
                    // The pool vanishes before the carry starts, so it cannot catch the same ship
                    // on a later frame.
                    w.Vanish();
                    Plugin.Log.LogInfo($"{player.GetPlayerName()}'s ship falls into a whirlpool at {centre}");
                    Underworld.Carry(player, ship, centre,
                        Underworld.Ground(34, 18, true),
                        Underworld.Way.Whirlpool);
                    return;
                }
            }

            // Over a waterfall, into the current: a ship first, anyone else on their own.
            if (Time.time >= fallsAfter && (inShip || (ship == null && player.IsSwimming())))
            {
                var at = inShip ? ship.transform.position : pos;
                var (tx, ty, s) = Britannia.Tile(at);
                if (Bretaheim.WorldGen.Core.UnderworldLinks.IsWaterfall(Britannia.ShapeAt(at).TileAt(at.x, at.z)))
                {
                    // After going over, the falls are not checked again for 15 seconds, so the
                    // water at the landing point does not trigger another drop at once.
                    fallsAfter = Time.time + FallsAgain;
                    // The tile one row north of the current one is what OverFalls is given.
                    var (nx, ny, under) = Bretaheim.WorldGen.Core.UnderworldLinks.OverFalls(tx, ty - 1, s != 0);
                    var text = Ovl.CStr(Bretaheim.WorldGen.Core.UnderworldLinks.SFalls).Trim();
                    // the less dexterous are the more likely to be hurt going over
                    if (AvatarStats.Mine.Dexterity <= random.Next(1, 31)) Dungeons.Hurt(player, 1, false, false);
                    if (under && s == 0) text += "\n" + Ovl.CStr(Bretaheim.WorldGen.Core.UnderworldLinks.SFallingInto).Trim();
                    Underworld.Message(player, text);
                    Plugin.Log.LogInfo($"{player.GetPlayerName()} goes over the falls at ({tx},{ty}) to ({nx},{ny}){(under && s == 0 ? " in the Underworld" : "")}");
                    Underworld.Carry(player, inShip ? ship : null, at, Underworld.Ground(nx, ny, under), Underworld.Way.Falls);
                    return;
                }
            }

            // Unending darkness: on a dark tile of the Underworld, without the amulet, the player is
            // held back where the light still was.
            if (Britannia.InUnderworld(pos) && Britannia.Under.TileAt(pos.x, pos.z) == Darkness
                && !WornEffects.Wears(player, WornEffects.AmuletPrefab))
            {
                // The player is pulled back only if the last lit point is within 12 m. A teleport
                // or a longer jump onto a dark tile is not undone.
                if (lit.HasValue && Vector3.Distance(lit.Value, pos) < 12f)
                    Dungeons.Move(player, lit.Value);       // squares not seen are squares not entered
                if (Time.time >= sayAgain)
                {
                    Underworld.Message(player, "Unending darkness!\nThou canst see nothing.");
                    sayAgain = Time.time + 4f;
                }
            }
            else lit = pos;

            // One turn in eight seconds; each turn in the Underworld may bring an earthquake, which
            // does 1 to 8 damage.
            if (Time.time < nextTurn) return;
            // The turn timer runs on the surface as well, but earthquakes are only rolled in the
            // Underworld.
            nextTurn = Time.time + TurnEvery;
            if (!Britannia.InUnderworld(pos) || !Bretaheim.WorldGen.Core.UnderworldLinks.Earthquake(random)) return;

            Underworld.Message(player, Ovl.CStr(Bretaheim.WorldGen.Core.UnderworldLinks.SEarthquake).Trim());
            GameCamera.instance?.AddShake(pos, 50f, 4f, false);
            Dungeons.Hurt(player, Dungeons.Roll8(), false, false);
            Plugin.Log.LogInfo($"Earthquake under {player.GetPlayerName()}");
        }
    }
}
