using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bretaheim.Data;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Iolo's hut. The gypsy waits beside the door: a clone of Valheim's Hildir without her trade. [Talk]
    /// to her asks the virtue questions that make the Avatar. The hut's doors stay locked while anyone
    /// inside it has not been made yet. On the server the keeper spawns her while she is needed and
    /// removes her once everyone in the hut is made.
    /// </summary>
    public static class IolosHut
    {
        /// <summary>
        /// The gypsy's character: a clone of Valheim's Hildir.
        /// </summary>
        public const string HildirName = "u5_hildir";

        /// <summary>Player ZDO: u5_made is 1 until the Avatar is made, then 2.</summary>
        public const string MadeKey = "u5_made";

        /// <summary>How far beside the hut's spawn point the gypsy waits.</summary>
        const float Beside = 1.3f;

        private static bool Active => Britannia.Active != null;

        private static VirtueCasting.Art art;

        private static readonly System.Random random = new System.Random();

        /// <summary>The hut's settlement.</summary>
        public static Settlements.Built Hut => Settlements.Get(13);

        /// <summary>Prefabs and the door patch. Called from Plugin.Awake.</summary>
        public static void Install(Harmony harmony)
        {
            // Create runs once the vanilla prefabs can be cloned; before that Hildir's prefab does
            // not exist.
            PrefabManager.OnVanillaPrefabsAvailable += Create;

            // Without this patch the hut's doors open freely; the rest of the hut still works.
            MethodInfo door = AccessTools.Method(typeof(Door), nameof(Door.Interact));
            if (door != null)
            {
                harmony.Patch(door, prefix: new HarmonyMethod(typeof(IolosHut), nameof(DoorInteract_Prefix)));
            }
            else
            {
                Plugin.Log.LogWarning("Iolo's hut: Door.Interact not found");
            }
        }

        private static void Create()
        {
            // Unsubscribing first makes the clone happen only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(HildirName, "Hildir");
            if (prefab == null)
            {
                Plugin.Log.LogError("Iolo's hut: no Hildir prefab");
                return;
            }
            // Inactive children are searched too, so no Trader is left to open her shop; Gypsy
            // takes over [Use].
            foreach (Trader trader in prefab.GetComponentsInChildren<Trader>(true))
            {
                UnityEngine.Object.DestroyImmediate(trader);
            }
            prefab.AddComponent<Gypsy>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        /// <summary>Where Hildir waits: beside the hut's spawn point.</summary>
        public static Vector3 HildirSpot(Settlements.Built hut)
        {
            // The gypsy stands Beside (1.3) along x from the spawn point, lifted 0.05 so she does
            // not sink into the floor.
            Vector3 o = hut.Origin;
            return new Vector3(o.x + hut.Plan.SpawnX + Beside, o.y + 0.05f, o.z + hut.Plan.SpawnZ);
        }

        public static bool InHut(Vector3 p)
        {
            Settlements.Built hut = Hut;
            // A square test, not a circle: with Half 8, a point 8 along x and 8 along z is still
            // inside.
            return hut != null && Mathf.Max(Mathf.Abs(p.x - hut.Origin.x),
                Mathf.Abs(p.z - hut.Origin.z)) <= hut.Site.Half;
        }

        /// <summary>Does anyone in the hut still have to be made?</summary>
        public static bool Locked => Active && Player.GetAllPlayers().Any(p => p != null && InHut(p.transform.position) &&
            p.GetComponent<ZNetView>()?.GetZDO()?.GetInt(MadeKey) == 1);

        /// <summary>A closed door of the hut stays closed while the hut is locked, and says why.</summary>
        static bool DoorInteract_Prefix(Door __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Holding the key, another mod being active, doors outside the hut or an unlocked hut
            // all fall through to the normal door.
            if (hold || !Active || !InHut(__instance.transform.position) || !Locked) return true;

            ZNetView znet = __instance.GetComponent<ZNetView>();
            // Only a closed door (state 0) is held shut; an open door may still be closed by
            // anyone.
            if (znet == null || znet.GetZDO()?.GetInt(ZDOVars.s_state) != 0) return true;

            // The message differs for whoever is still unmade themselves and for someone already
            // made who waits on others.
            bool hasUnmade = character is Player && !AvatarStats.Mine.Made;
            character.Message(MessageHud.MessageType.Center, hasUnmade
                ? "Locked! Speak first with Hildir, who waits beside thee."
                : "Locked! Not all here have spoken with Hildir.");
            // Reporting the interaction as handled keeps Door.Interact from running and from
            // opening the door.
            __result = true;
            return false;
        }

        /// <summary>[Talk] to the gypsy opens her questions; answering them all makes the Avatar.</summary>
        public static void Cast(Player me)
        {
            // A second [Talk] while the panel is open would stack a new casting over the current
            // one.
            if (me == null || UltimaScreenPanel.IsOpen) return;

            if (AvatarStats.Mine.Made)
            {
                me.Message(MessageHud.MessageType.Center, "\"Thy path is chosen,\" says Hildir. \"Go now, Avatar.\"");
                return;
            }

            // The art is read once and kept; a failed read leaves it null, so the next [Talk]
            // tries again.
            try { art ??= new VirtueCasting.Art(Plugin.U5.Directory, Plugin.U5.Ovl); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Iolo's hut: the gypsy's files could not be read ({e.Message}); the Avatar is made as INIT.GAM has it");
                // Without the art the questions cannot be shown, so the Avatar is made from the
                // casting straight from INIT.GAM's first character.
                Make(me, new VirtueCasting(Plugin.U5.Ovl, Plugin.U5.InitialGame.Character(0), random), "");
                return;
            }
            VirtueCasting casting = new VirtueCasting(Plugin.U5.Ovl, Plugin.U5.InitialGame.Character(0), random);
            UltimaScreenPanel.Show(art.Opening(out _), "Space: on      Escape: leave",
                onKey: () => Read(),
                onCancel: () => UltimaScreenPanel.Close());

            // Read calls itself after each answer, so every question is one panel; once Done it
            // shows the closing and makes the Avatar.
            void Read()
            {
                if (casting.Done)
                {
                    UltimaScreenPanel.Show(art.Closing(out _), "Space: on",
                        onKey: () =>
                        {
                            UltimaScreenPanel.Close();
                            Make(me, casting, "");
                        },
                        onCancel: null);
                    return;
                }

                // Next must run before the panel is built, since the prompt reads Left, Right and
                // Asked from it.
                casting.Next();
                UltimaScreenPanel.Show(art.Question(casting, out _),
                    $"Question {casting.Asked + 1} of 7: A ({VirtueCasting.Names[casting.Left]}) or B ({VirtueCasting.Names[casting.Right]})      Escape: leave",
                    onKey: null,
                    onCancel: () => UltimaScreenPanel.Close(),
                    keys: "AB",
                    onAnswer: c =>
                    {
                        // Answer gives the chosen virtue; the casting counts the question as
                        // asked, so the next Read moves on.
                        int answer = casting.Answer(c);
                        Plugin.Log.LogInfo($"Gypsy: {VirtueCasting.Names[answer]}");
                        Read();
                    });
            }
        }

        /// <summary>
        /// why is empty for a normal casting and only appears in the log when it is not.
        /// </summary>
        private static void Make(Player me, VirtueCasting casting, string why)
        {
            if (me == null) return;

            Avatar a = AvatarStats.Mine;
            // Made is set and saved after Apply, so stats and flag reach m_customData together.
            casting.Apply(a);
            a.Made = true;
            a.Save(me.m_customData);
            // Setting the ZDO to 2 now, not on the keeper's next tick, lets other clients and the
            // server see it at once.
            me.GetComponent<ZNetView>()?.GetZDO()?.Set(MadeKey, 2);

            Plugin.Log.LogInfo($"Iolo's hut: {me.GetPlayerName()} is made{(why.Length > 0 ? $" ({why})" : "")}: " +
                               $"STR {a.Strength} DEX {a.Dexterity} INT {a.Intelligence} MP {a.Mana}");
            me.Message(MessageHud.MessageType.Center,
                $"Strength {a.Strength}, dexterity {a.Dexterity}, intelligence {a.Intelligence}.");
        }

        /// <summary>
        /// Extra player ZDOs counted as souls by the keeper, besides the local player and the peers.
        /// </summary>
        public static readonly List<ZDO> StandIns = new();

        /// <summary>
        /// The gypsy beside the door: Hildir's model, no trade. [E] opens the questions.
        /// </summary>
        public class Gypsy : MonoBehaviour, Hoverable, Interactable
        {
            public string GetHoverName() => "Hildir";
            public float GetHoverOffset() => 0f;
            public string GetHoverText() => Localization.instance.Localize("Hildir\n[<color=yellow><b>$KEY_Use</b></color>] Talk");

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // Only the local player may start a casting; the panel and AvatarStats.Mine belong
                // to this client.
                if (hold || user != Player.m_localPlayer) return false;
                Cast((Player)user);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        }

        /// <summary>
        /// Once a second: keeps the local player's made flag on his ZDO, shuts the hut's doors while he is
        /// unmade inside it, and on the server spawns or removes the gypsy.
        /// </summary>
        public class Keeper : MonoBehaviour
        {
            private float checkAt;
            private string why;

            private void Update()
            {
                // About once a second, not every frame.
                if (Time.time < checkAt) return;
                // Time.time stops while the game is paused, so no checks pile up.
                checkAt = Time.time + 1f;

                if (!Active || ZNet.instance == null) return;

                Settlements.Built hut = IolosHut.Hut;

                Player me = Player.m_localPlayer;
                if (me != null)
                {
                    // Without a hut there is no gypsy to ask: the Avatar is made straight away.
                    if (!AvatarStats.Mine.Made && hut == null)
                    {
                        Make(me, new VirtueCasting(Plugin.U5.Ovl, Plugin.U5.InitialGame.Character(0), IolosHut.random), "no hut");
                    }

                    ZDO mine = me.GetComponent<ZNetView>()?.GetZDO();
                    // u5_made is 1 until the Avatar is made, then 2.
                    int owed = AvatarStats.Mine.Made ? 2 : 1;
                    // Written only when it differs, so the ZDO is not marked changed every second.
                    if (mine != null && mine.GetInt(MadeKey) != owed) mine.Set(MadeKey, owed);

                    // Doors are shut from the unmade player's own client, so an open door is
                    // closed again while he stays inside.
                    if (owed == 1 && hut != null && InHut(me.transform.position)) ShutDoors();
                }

                // Only the server spawns or removes the gypsy, so two clients never place her
                // twice.
                if (ZNet.instance.IsServer() && hut != null && hut.Plan.HasSpawn) KeepHildir(hut);
                else Why($"server {ZNet.instance.IsServer()}, hut {hut != null}, spawn {hut?.Plan.HasSpawn}");
            }

            private void Why(string now)
            {
                // The reason is logged only when it changes, not each second.
                if (now == why) return;
                why = now;
                Plugin.Log.LogInfo($"Iolo's hut keeper: {now}");
            }

            /// <summary>Closes every open door inside the hut.</summary>
            private static void ShutDoors()
            {
                foreach (Door door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
                {
                    if (!InHut(door.transform.position)) continue;
                    ZNetView znet = door.GetComponent<ZNetView>();
                    if (znet?.GetZDO() != null && znet.GetZDO().GetInt(ZDOVars.s_state) != 0)
                    {
                        // UseDoor with true flips the open door, which closes it; closed doors are
                        // left alone.
                        znet.InvokeRPC("UseDoor", true);
                    }
                }
            }

            /// <summary>The souls to check: the stand-ins, the local player and every peer's character.</summary>
            private static IEnumerable<ZDO> PlayerZdos()
            {
                foreach (ZDO stand in StandIns)
                    if (stand != null) yield return stand;
                ZDO local = Player.m_localPlayer?.GetComponent<ZNetView>()?.GetZDO();
                if (local != null) yield return local;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // A peer whose character is not spawned yet has no ZDO and is skipped.
                    ZDO zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo != null) yield return zdo;
                }
            }

            /// <summary>The objects found in the gypsy's sector on the last check.</summary>
            private readonly List<ZDO> near = new();

            /// <summary>
            /// Looked up by reflection; if it is not found, Ready falls back on IsZoneLoaded alone.
            /// </summary>
            private static readonly System.Reflection.MethodInfo zoneGenerated =
                AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new[] { typeof(Vector2s) });

            /// <summary>Is the zone loaded or generated?</summary>
            private static bool Ready(Vector2s zone) => ZoneSystem.instance.IsZoneLoaded(zone) ||
                                                        zoneGenerated != null && (bool)zoneGenerated.Invoke(ZoneSystem.instance, new object[] { zone });

            private void KeepHildir(Settlements.Built hut)
            {
                // A soul counts only while unmade (1) and inside the hut; a made soul or one
                // elsewhere lets her go.
                bool souls = PlayerZdos().Any(z => z.GetInt(MadeKey) == 1 && InHut(z.GetPosition()));
                Vector3 spot = HildirSpot(hut);
                Vector2s zone = ZoneSystem.GetZone(spot);

                // FindSectorObjects appends to what it is given.
                near.Clear();
                // The sector of her spot is searched, so a gypsy outside it would not be counted
                // and another is spawned.
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), near, null);
                // Prefabs are matched by stable hash of the name, so HildirName must match the
                // cloned prefab's name.
                int hash = HildirName.GetStableHashCode();
                List<ZDO> gypsies = near.Where(z => z.GetPrefab() == hash).ToList();
                List<ZDO> players = PlayerZdos().ToList();
                Why($"{players.Count} players ({string.Join(", ", players.Select(z => $"made {z.GetInt(MadeKey)} in hut {InHut(z.GetPosition())}"))}), " +
                    $"{gypsies.Count} Hildir, zone {zone} ready {Ready(zone)}, prefab {ZNetScene.instance.GetPrefab(HildirName) != null}");

                if (souls && gypsies.Count == 0)
                {
                    // Spawning into an ungenerated zone could be overwritten when the zone is
                    // built.
                    if (!Ready(zone)) return; // next second
                    GameObject prefab = ZNetScene.instance.GetPrefab(HildirName);
                    if (prefab == null) return;

                    // She faces negative x, back toward the spawn point, as she stands Beside on
                    // positive x.
                    Quaternion looking = Quaternion.LookRotation(Vector3.left);
                    UnityEngine.Object.Instantiate(prefab, spot, looking);
                    Plugin.Log.LogInfo($"Iolo's hut: Hildir waits at {spot}");
                }
                else if (!souls && gypsies.Count > 0)
                {
                    foreach (ZDO gypsy in gypsies)
                    {
                        // Only the owner may destroy a ZDO, so the server takes ownership first.
                        if (!gypsy.IsOwner()) gypsy.SetOwner(ZDOMan.GetSessionID());
                        GameObject copy = ZNetScene.instance.FindInstance(gypsy.m_uid);
                        // A gypsy with no live instance is still in the world as a ZDO, and that
                        // is destroyed directly.
                        if (copy != null) ZNetScene.instance.Destroy(copy);
                        else ZDOMan.instance.DestroyZDO(gypsy);
                    }
                    Plugin.Log.LogInfo("Iolo's hut: everyone is made; Hildir is gone");
                }
            }
        }
    }
}
