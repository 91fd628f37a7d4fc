using System;
using System.Reflection;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The moongates: eight moonstones, each of which holds a gate once buried. A gate is open
    /// while the moons allow it, and it takes you to the moonstone named by today's phases.
    /// Burying a moonstone records its site; Vas Rel Por takes the caster to a buried stone.
    /// </summary>
    public static class Moongates
    {
        public const string SiteKey = "u5_moonstone";

        const int SMoonstone = 18280, SBuried = 18291, SCannot = 18300;

        /// <summary>Stone <paramref name="i"/>'s buried site: its world key, or the starting game's default.</summary>
        public static MoonstoneSite Site(int i)
        {
            // A saved key that fails to parse falls back to the starting game's default, as if
            // nothing were saved.
            string saved = WorldKeys.Get(SiteKey + i);
            if (saved != null && MoonstoneSite.TryParse(saved, out MoonstoneSite s)) return s;
            (int x, int y, bool buried, int z) = Plugin.U5.InitialGame.Moonstone(i);
            return buried ? MoonstoneSite.At(x, y, z) : MoonstoneSite.InPack;
        }

        /// <summary>Whether stone <paramref name="i"/> still lies buried on tile (x, y) of its level,
        /// never moved to a place of its own.</summary>
        public static bool StillAt(int i, int x, int y, int z = 0) =>
            Site(i) is { Buried: true } s && (s.Z == 0) == (z == 0) && s.X == x && s.Y == y && s.WorldX == null;

        /// <summary>Where site <paramref name="s"/> lies in the world right now, or null when it is not buried.
        /// A placed site: its recorded spot, else its tile's centre, lifted to the ground.</summary>
        public static Vector3? Position(MoonstoneSite s)
        {
            BritanniaShape land = Britannia.Active == null ? null : Britannia.Level(s.Z);
            if (land == null || !s.Buried) return null;
            float x, z;
            if (s.WorldX.HasValue && s.WorldZ.HasValue) { x = s.WorldX.Value; z = s.WorldZ.Value; }
            else land.TileCentre(s.X, s.Y, out x, out z);
            // The provisional height is 30 above the land shape, never below 30; the ground probe,
            // when it answers, overrides it.
            var p = new Vector3(x, Britannia.SeaLevel + Mathf.Max(land.Height(x, z), 0f), z);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float g))
                p.y = g;
            return p;
        }

        /// <summary>Whether stone <paramref name="i"/>'s gate is open right now: the moons allow it
        /// this hour, and the stone is buried.</summary>
        public static bool GateUpAt(int i) => Moons.GatesUp(Calendar.Hour) && Site(i).Buried;

        /// <summary>Someone has dug the stone up: it is carried now, and the gate goes out.</summary>
        public static void DugUp(int i)
        {
            WorldKeys.Set(SiteKey + i, "carried");
            Plugin.Log.LogInfo($"Moonstone {i} dug up: its moongate is gone");
        }

        public static void Install(Harmony harmony)
        {
            SpellEffects.GateTravel = GateTravel;
            MethodInfo useItem = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UseItem));
            if (useItem != null) harmony.Patch(useItem,
                prefix: new HarmonyMethod(typeof(Moongates), nameof(UseItem_Prefix)));
            else Plugin.Log.LogWarning("Moongates: Humanoid.UseItem not found (moonstones cannot be buried)");
        }

        /// <summary>VAS REL POR: asks which stone to step through when no phase is given,
        /// else takes you to that stone. True: the casting is spent.</summary>
        public static bool GateTravel(Player me, int phase)
        {
            if (me == null || me.IsAttachedToShip()) return false;
            if (phase >= 0) return TravelTo(me, phase);
            PhasePrompt.Ask(me);
            return true;
        }

        static bool TravelTo(Player me, int stone)
        {
            MoonstoneSite s = Site(stone);
            // A carried stone is refused before its position is looked up.
            Vector3? p = s.Buried ? Position(s) : null;
            if (p == null) { me.Message(MessageHud.MessageType.Center, "Failed!"); return false; }
            SpellStatus.Fx("vfx_odin_despawn", me.transform.position, 3f);
            // The traveller lands three units south of the stone, half a unit up, facing south, so
            // they do not arrive standing on the gate itself.
            me.TeleportTo(p.Value + Vector3.back * 3f + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.back), true);
            Plugin.Log.LogInfo($"{me.GetPlayerName()} casts Vas Rel Por to moonstone {stone}");
            return true;
        }

        /// <summary>Using a moonstone: the local player tries to bury it where they stand.</summary>
        static bool UseItem_Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Only the local player's own use of a moonstone is taken over; every other item and
            // every other user goes on to the normal use.
            if (!(__instance is Player me) || !ReferenceEquals(me, Player.m_localPlayer)
                || item?.m_dropPrefab == null || UltimaItems.Map == null) return true;
            var def = UltimaItems.Map.Get(item.m_dropPrefab.name);
            if (def == null || def.Kind != ItemKind.Moonstone) return true;
            me.Message(MessageHud.MessageType.Center, Bury(me, def.Id, inventory ?? me.GetInventory(), item));
            // Returning false skips the game's own use, whether the burial succeeded or was
            // refused.
            return false;
        }

        /// <summary>
        /// Bury moonstone <paramref name="stone"/> where player <paramref name="p"/> stands: keep the
        /// site, spend the item, hand it to the treasure in the ground, and answer with the text.
        /// Refused on a tile that cannot take it, inside a settlement, in water, well below the
        /// land's floor, or outside the map.
        /// </summary>
        public static string Bury(Player p, int stone, Inventory inv, ItemDrop.ItemData item)
        {
            DataOvl ovl = Plugin.U5.Ovl;
            string refuse = (ovl.CStr(SMoonstone) + ovl.CStr(SCannot)).Trim();
            if (Britannia.Active == null) return refuse;
            Vector3 at = p.transform.position;
            BritanniaShape land = Britannia.ShapeAt(at);
            // Any land other than the active surface counts as the underworld level, recorded as
            // -1.
            int z = land == Britannia.Active ? 0 : -1;
            land.ToTile(at.x, at.z, out double u, out double v);
            // Tile coordinates wrap into 0..255 even for negative positions; a u of -0.5 floors to
            // -1 and lands on tile 255.
            int tx = ((int)Math.Floor(u) % 256 + 256) % 256, ty = ((int)Math.Floor(v) % 256 + 256) % 256;
            bool town = System.Linq.Enumerable.Any(land.Sites, s => Mathf.Max(
                Mathf.Abs(at.x - s.CentreX), Mathf.Abs(at.z - s.CentreZ)) <= s.Half + s.Blend);
            float floorY = Britannia.SeaLevel + land.Height(at.x, at.z);
            if (!MoonstoneSite.CanBuryOn(land.TileAt(at.x, at.z)) || town
                || p.InWater() || at.y < floorY - 6f || land.OutsideTiles(u, v) > 0) return refuse;
            var site = MoonstoneSite.At(tx, ty, z, at.x, at.z);
            // The site is saved before the item is spent, so the gate follows the new spot even if
            // removal fails.
            WorldKeys.Set(SiteKey + stone, site.Format());
            inv.RemoveItem(item, 1);
            Treasure.BuryMoonstone(at, stone);
            Plugin.Log.LogInfo($"{p.GetPlayerName()} buried moonstone {stone} at tile ({tx},{ty}) {at}");
            return (ovl.CStr(SMoonstone) + ovl.CStr(SBuried)).Trim();
        }

        /// <summary>Asks which stone to step through.</summary>
        class PhasePrompt : TextReceiver
        {
            static readonly PhasePrompt one = new PhasePrompt();

            public static void Ask(Player me) => Plugin.Instance.StartCoroutine(Later());

            static System.Collections.IEnumerator Later()
            {
                // Waits one frame so the text box opens after the current casting has finished.
                yield return null;
                TextInput.instance?.RequestText(one, Plugin.U5.Ovl.CStr(17895).Trim().TrimEnd(':'), 1);
            }

            public string GetText() => "";
            public void SetText(string text)
            {
                Player me = Player.m_localPlayer;
                if (me == null) return;
                // Only a single digit 1 to 8 is accepted and becomes stone 0 to 7; empty, longer
                // or other input fails.
                if (text != null && text.Length == 1 && text[0] is >= '1' and <= '8') TravelTo(me, text[0] - '1');
                else me.Message(MessageHud.MessageType.Center, "Failed!");
            }
        }
    }

    /// <summary>
    /// Keeps a moongate body near each buried moonstone close to the local player, raises and
    /// sinks it with the moons, and steps the player through an open one. Every client keeps
    /// its own gates and takes its own player.
    /// </summary>
    public class MoongateKeeper : MonoBehaviour
    {
        /// <summary>
        /// StandHeight is the vertical tolerance for standing in a gate.
        /// </summary>
        const float Near = 300f, Reach = 1.4f, RiseSeconds = 4f, Sunk = 6f, StandHeight = 3f;

        class Gate { public int Stone; public Vector3 At; public GameObject Body; public float Height; }

        readonly System.Collections.Generic.Dictionary<int, Gate> gates = new System.Collections.Generic.Dictionary<int, Gate>();
        float scanAt;
        bool armed = true;
        int lastHour = -1;

        void Update()
        {
            Player me = Player.m_localPlayer;
            if (me == null || Britannia.Active == null || Plugin.U5 == null || ZNetScene.instance == null)
            { Clear(); return; }

            int hour = Calendar.Hour;
            bool up = Moons.GatesUp(hour);
            // The dusk message fires only on the change into hour 20, never on the first frame
            // after Clear resets lastHour.
            if (lastHour >= 0 && hour != lastHour && hour == 20) Dusk(me);
            lastHour = hour;

            if (Time.time >= scanAt) { scanAt = Time.time + 1f; Scan(me.transform.position); }

            Gate under = null;
            foreach (Gate g in gates.Values)
            {
                // Height moves from 0 to 1 over RiseSeconds, so a gate takes four seconds to rise
                // or sink fully.
                g.Height = Mathf.MoveTowards(g.Height, up ? 1f : 0f, Time.deltaTime / RiseSeconds);
                if (g.Body != null)
                {
                    g.Body.SetActive(g.Height > 0f);
                    g.Body.transform.position = g.At + Vector3.down * Sunk * (1f - g.Height);
                }
                Vector3 d = me.transform.position - g.At;
                if (Mathf.Abs(d.y) < StandHeight && new Vector2(d.x, d.z).magnitude < Reach) under = g;
            }
            // Leaving every gate re-arms the step, so a player who stays in a gate after arriving
            // or failing is not sent again until they step out.
            if (under == null) { armed = true; return; }
            // Only a fully risen gate takes the player, and never while already teleporting or
            // dead.
            if (!armed || under.Height < 1f || me.IsTeleporting() || me.IsDead()) return;
            armed = false;
            Enter(me, under);
        }

        /// <summary>Each buried moonstone near the player gets its gate: built once, kept, dropped when it leaves.</summary>
        void Scan(Vector3 from)
        {
            for (int i = 0; i < 8; i++)
            {
                Vector3? p = Moongates.Position(Moongates.Site(i));
                bool near = p != null && Vector2.Distance(new Vector2(p.Value.x, p.Value.z), new Vector2(from.x, from.z)) < Near;
                gates.TryGetValue(i, out Gate g);
                // A gate whose stone now sits more than one unit away is rebuilt at the new spot.
                if (near && g != null && (g.At - p.Value).sqrMagnitude > 1f) { Drop(i); g = null; } // dug and reburied elsewhere
                if (near && g == null)
                    gates[i] = new Gate { Stone = i, At = p.Value, Body = Recolour.Draws ? Build(p.Value) : null,
                        Height = Moons.GatesUp(Calendar.Hour) ? 1f : 0f };
                else if (!near && g != null) Drop(i);
            }
        }

        void Drop(int i)
        {
            if (gates.TryGetValue(i, out Gate g) && g.Body != null) Destroy(g.Body);
            gates.Remove(i);
        }

        void Clear() { foreach (int i in new System.Collections.Generic.List<int>(gates.Keys)) Drop(i); lastHour = -1; }
        void OnDestroy() => Clear();

        static void Dusk(Player me)
        {
            UltimaDate d = Calendar.Now;
            me.Message(MessageHud.MessageType.TopLeft, "The moons rise: Trammel "
                + Moons.PhaseName(Calendar.Moons.Trammel(d.Day)) + ", Felucca " + Moons.PhaseName(Calendar.Moons.Felucca(d.Day)));
        }

        /// <summary>Steps you through: to the moonstone the gate names today, or to the Shrine one.</summary>
        void Enter(Player me, Gate from)
        {
            UltimaDate d = Calendar.Now;
            int to = Calendar.Moons.Destination(d);
            if (to == -1)
            {
                Plugin.Log.LogInfo($"Moongate at {d}: the way to the Shrine of Spirituality (not built yet)");
                me.Message(MessageHud.MessageType.Center, "The gate shimmers toward the Shrine of Spirituality, but its way is closed.");
                return;
            }
            Vector3? p = Moongates.Position(Moongates.Site(to));
            // A gate leading to itself or to a carried stone does nothing, and the player stays
            // disarmed until they step out.
            if (p == null || to == from.Stone)
            {
                Plugin.Log.LogInfo($"Moongate {from.Stone} at {d}: leads to moonstone {to}, {(p == null ? "not buried" : "this one")}: nothing happens");
                return;
            }
            Vector3 at = p.Value + Vector3.back * 3f + Vector3.up * 0.5f;
            Plugin.Log.LogInfo($"{me.GetPlayerName()} steps into moongate {from.Stone} at {d}: to moonstone {to} at {p.Value}");
            me.TeleportTo(at, Quaternion.LookRotation(Vector3.back), true);
        }

        /// <summary>Makes a sunken portal stone from Valheim's own parts: a clone of a portal, stripped
        /// of its scripts, colliders and bodies, sunk below its spot, lit blue, with its glow on.</summary>
        internal static GameObject Build(Vector3 at)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("portal_stone") ?? ZNetScene.instance.GetPrefab("portal_wood");
            if (prefab == null) return null;
            var holder = new GameObject("u5_moongate_holder") { };
            // The clone is made under an inactive holder so its scripts never wake before they are
            // stripped.
            holder.SetActive(false);
            GameObject g = UnityEngine.Object.Instantiate(prefab, holder.transform);
            var tw = g.GetComponent<TeleportWorld>();
            EffectFade fade = tw != null ? tw.m_target_found : null;
            MeshRenderer model = tw != null ? tw.m_model : null;
            Color blue = tw != null ? tw.m_colorTargetfound : Color.cyan;
            // Several passes are made because some components cannot be destroyed while others
            // that require them remain.
            for (int pass = 0; pass < 4; pass++)
                foreach (Component c in g.GetComponentsInChildren<Component>(true))
                    if ((c is MonoBehaviour && !(c is EffectFade)) || c is Collider || c is Rigidbody) UnityEngine.Object.DestroyImmediate(c);
            g.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(holder);
            g.name = "u5_moongate";
            g.transform.position = at + Vector3.down * Sunk;
            g.transform.rotation = Quaternion.identity;
            var lamp = new GameObject("u5_moongate_light").AddComponent<Light>();
            lamp.transform.SetParent(g.transform, false);
            lamp.transform.localPosition = Vector3.up * 2f;
            lamp.type = LightType.Point; lamp.color = new Color(0.45f, 0.6f, 1f); lamp.range = 12f; lamp.intensity = 1.6f;
            g.SetActive(true);
            if (fade != null)
            {
                fade.gameObject.SetActive(true);
                fade.SetActive(true); // the ring of sparks, lit and waiting
            }
            if (model != null)
            {
                // A visible gate from where it stands: the ring itself, not just its sparks.
                model.material.SetColor("_EmissionColor", blue);
            }
            return g;
        }
    }
}
