using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The three Shadowlords: Falsehood, Hatred and Cowardice. Each haunts the towns along a seeded
    /// route, one town a day. A wild one slain is gone until midnight. Speaking his name at the shrine
    /// summons him, and using his shard at its site while he is near destroys him for good.
    /// </summary>
    public static class Shadowlords
    {
        public const string IndexKey = "u5_shadowlord";
        public const string SummonedKey = "u5_shadowlord_summoned";

        /// <summary>Set once a Shadowlord is destroyed: he is gone for good.</summary>
        public const string DoomKey = "u5_shadowlord_doomed";

        /// <summary>
        /// Driven off rather than destroyed: stored as the world day he was slain, so he is back
        /// once that day is over.
        /// </summary>
        public const string GoneKey = "u5_shadowlord_gone";

        public const int CreatureType = 47;          // "Shadow Lord"
        public const int Stonegate = 29;

        private const int SAirOf = 10168;
        private const int SSurround = 10180;
        private const int SBegone = 10122;
        private const int SStolen = 38108;
        private const int SDontHurt = 37238;
        private const int SGemShard = 18324;
        private const int SCast = 18430;
        private const int SDoom = 18491;
        private const int SWrought = 18548;
        private const int SNoEffect = 18416;
        private const int SAppears = 17445;
        private const int SYellNoEffect = 17432;
        private const int ShardX = 18562;
        private const int ShardY = 18566;
        private const int ShardLoc = 18570;
        private const int ShardZ = 18574;
        private const int SpawnY = 5029;

        private static ShadowlordRoutes routes;
        private static int routesSeed;

        private static DataOvl Ovl => Plugin.U5.Ovl;

        public static ShadowlordRoutes Routes
        {
            get
            {
                // The routes are rebuilt whenever the world seed changes, so a different world
                // never reuses another world's routes.
                if (routes == null || routesSeed != Britannia.Seed)
                {
                    SaveGame initial = Plugin.U5.InitialGame;
                    // Each route starts from the Shadowlords' positions in the initial save, taken
                    // for indices 0..2.
                    routes = new ShadowlordRoutes(Britannia.Seed, Enumerable.Range(0, ShadowlordRoutes.Count).Select(initial.ShadowlordLocation).ToArray());
                    routesSeed = Britannia.Seed;
                }
                return routes;
            }
        }

        public static string Name(int i) => ShadowlordRoutes.Names[i];

        /// <summary>Destroyed for good.</summary>
        public static bool Doomed(int i) => WorldKeys.Get(DoomKey + i) != null;

        /// <summary>Driven off until the day ends: true while today is the day he was slain.</summary>
        private static bool GoneToday(int i) => WorldKeys.Get(GoneKey + i) == Calendar.WorldDay.ToString();

        private static readonly int[] towns = new int[ShadowlordRoutes.Count];
        private static float townsAt = -1f;
        private static long townsDay = -1L;

        /// <summary>The town each Shadowlord haunts right now, or 0. Cached for half a second.</summary>
        public static int TownOf(int i)
        {
            long now = Calendar.WorldDay;
            // The cache is refreshed every half second. It is also refreshed when the world day
            // changes, so the route moves on at midnight without waiting for the timer. townsAt
            // starts at -1 to force the first fill.
            if (Time.time - townsAt > 0.5f || now != townsDay || townsAt < 0f)
            {
                townsAt = Time.time;
                townsDay = now;
                for (int k = 0; k < towns.Length; k++)
                    towns[k] = Doomed(k) || GoneToday(k) ? 0 : Routes.TownOf(k, now);
            }
            return towns[i];
        }

        /// <summary>Which Shadowlord haunts this town (0..2), or -1.</summary>
        public static int In(int location)
        {
            // Only locations 1..8 can be haunted. Any other number returns -1 without looking at
            // the routes.
            if (location < 1 || location > 8 || Britannia.Active == null) return -1;
            for (int i = 0; i < ShadowlordRoutes.Count; i++)
                if (TownOf(i) == location) return i;
            return -1;
        }

        /// <summary>A Shadowlord's air, as a single line.</summary>
        public static string Air(int i) => (Ovl.CStr(SAirOf) + Ovl.PtrStr(10204, i) + Ovl.CStr(SSurround)).Replace("\n", " ").Trim();

        public static string Describe() =>
            string.Join("\n", Enumerable.Range(0, ShadowlordRoutes.Count).Select(i =>
            {
                int t = TownOf(i);
                string where = Doomed(i) ? "destroyed"
                    : GoneToday(i) ? "driven off until midnight"
                    : t > 0 ? "in " + Plugin.U5.Location(t).Name : "in no town yet";
                return Name(i) + " (" + ShadowlordRoutes.Airs[i] + "): " + where;
            }));

        /// <summary>
        /// The Shadowlord of Hatred (1) or Cowardice (2) swaying this resident of the town at this hour,
        /// else 0.
        /// </summary>
        public static int Sway(int location, int slot, byte[] times)
        {
            int who = In(location);
            // Only Hatred (1) and Cowardice (2) sway residents. Falsehood (0) robs the player
            // instead.
            if (who != 1 && who != 2) return 0;
            SettlementNpc[] npcs = Plugin.U5.NpcsOf(Plugin.U5.Location(location));
            // npcs[4].Type feeds the route's choice of which residents are affected today.
            if (!Routes.Affected(Calendar.WorldDay, location, slot, times, npcs[4].Type)) return 0;
            return who;
        }

        /// <summary>
        /// The player a Shadowlord torments: the nearest living one in his town, within 30 m.
        /// Null if none is near.
        /// </summary>
        public static Player HateTarget(TownNpc t)
        {
            Settlements.Built town = t.Home;
            if (town == null) return null;
            Player nearest = null;
            // Players 30 m or more away are never chosen, even if they are in town.
            float best = 30f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || !InTown(town, player.transform.position)) continue;
                float d = Vector3.Distance(player.transform.position, t.transform.position);
                if (d < best)
                {
                    nearest = player;
                    best = d;
                }
            }
            return nearest;
        }

        /// <summary>
        /// BEGONE!: he cries out, and every player within a tile of <paramref name="at"/> is hurt
        /// for 10..80.
        /// </summary>
        public static void Begone(GameObject speaker, Vector3 at)
        {
            Chat.instance?.SetNpcText(speaker, Vector3.up * 2.1f, 20f, 5f, "", Ovl.CStr(SBegone).Replace("\n", " ").Trim(), false);

            List<Player> near = new List<Player>();
            Player.GetPlayersInRange(at, Plugin.TileMetres.Value, near);
            foreach (Player player in near)
            {
                HitData hit = new HitData { m_point = player.GetCenterPoint(), m_dir = (player.transform.position - speaker.transform.position).normalized };
                // Next(1, 9) gives 1..8, so the damage is 10, 20, ... 80.
                hit.m_damage.m_damage = random.Next(1, 9) * 10f;
                player.Damage(hit);
            }
        }

        public static string DontHurtMe => Ovl.CStr(SDontHurt).Replace("\n", " ").Trim();

        /// <summary>
        /// The Shadowlord of Falsehood takes up to 64 coins from the player's purse.
        /// </summary>
        public static void Cheat(Player me, int location)
        {
            // Only Falsehood (index 0) robs, and only when he is in this location.
            if (me == null || In(location) != 0) return;
            // Next(1, 65) gives 1..64, capped at the coins carried. With 20 coins and a roll of
            // 50, 20 are taken.
            int take = Mathf.Min(random.Next(1, 65), me.GetInventory().CountItems("$item_coins"));
            // With no coins, nothing is removed.
            if (take <= 0) return;
            me.GetInventory().RemoveItem("$item_coins", take);
            Plugin.Log.LogInfo($"Falsehood in {Plugin.U5.Location(location).Name}: {take} more gold gone from {me.GetPlayerName()}");
        }

        /// <summary>
        /// Falsehood's second trick, after a talk: he takes a Key, Gem or Torch if one is carried,
        /// else a creature's item or a resource, else up to 15 coins.
        /// </summary>
        public static void AfterConversation(int location)
        {
            Player me = Player.m_localPlayer;
            if (me == null || In(location) != 0) return;
            Inventory inv = me.GetInventory();
            me.Message(MessageHud.MessageType.Center, Ovl.CStr(SStolen).Trim());
            // Equipped items are never taken. An item matches by its drop prefab name.
            ItemDrop.ItemData ItemData(string prefab) => prefab == null ? null : inv.GetAllItems().FirstOrDefault(i => !i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

            // A Key, Gem or Torch carried is taken first, one of them at random.
            ItemMap map = UltimaItems.Map;
            ItemDrop.ItemData Special(string s) => ItemData(map?.Special(s)?.Prefab);
            List<ItemDrop.ItemData> pocket = new[] { "Key", "Gem", "Torch" }.Select(Special).Where(i => i != null).ToList();
            ItemDrop.ItemData taken = pocket.Count > 0 ? pocket[random.Next(pocket.Count)] : null;
            // Next come creature items, from type 47 down to 0, then resources from slots
            // 111..104, then 103..96. The first match carried is taken.
            for (int t = CreatureType; taken == null && t >= 0; t--)
                taken = ItemData(map?.Inventory(t)?.Prefab);
            for (int s = 7; taken == null && s >= 0; s--)
                taken = ItemData(map?.Inventory(104 + s)?.Prefab);
            for (int s = 7; taken == null && s >= 0; s--)
                taken = ItemData(map?.Inventory(96 + s)?.Prefab);
            string what;
            if (taken != null)
            {
                what = taken.m_shared.m_name;
                inv.RemoveItem(taken, 1);
            }
            else
            {
                // Next(1, 16) gives 1..15, capped at the coins carried. With none carried, the
                // message reports "0 gold".
                int stole = Mathf.Min(random.Next(1, 16), inv.CountItems("$item_coins"));
                if (stole > 0) inv.RemoveItem("$item_coins", stole);
                what = $"{stole} gold";
            }
            Plugin.Log.LogInfo($"Falsehood in {Plugin.U5.Location(location).Name}: {what} stolen from {me.GetPlayerName()}");
        }

        public static bool InTown(Settlements.Built b, Vector3 at)
        {
            Vector3 r = at - b.Origin;
            // The town is a square of half-width Site.Half around its origin. Vertically it runs
            // from 4 m below the basement to four storeys up.
            return Mathf.Max(Mathf.Abs(r.x), Mathf.Abs(r.z)) <= b.Site.Half && r.y > -b.Plan.BasementDepth - 4f && r.y < 4f * b.Plan.Storey;
        }

        public static Settlements.Built TownAt(Vector3 at) => Settlements.All.FirstOrDefault(b => InTown(b, at));

        /// <summary>Shadowlords on this client.</summary>
        public static IEnumerable<Shadowlord> Loaded => Shadowlord.All.Where(s => s != null && s.IsValid);

        /// <summary>
        /// Where a Shadowlord appears in his town: a tile of its plan on the ground floor, its row read
        /// from the data overlay.
        /// </summary>
        public static Vector3 SpawnPoint(Settlements.Built b)
        {
            int row = Ovl.U8(SpawnY + b.Location.Number);
            // The row comes from the overlay and the column is fixed at 15. A row of 2 gives tile
            // index 79 on floor 0.
            var (px, py, pz) = b.Plan.TilePos(0, row * SettlementPlan.Size + 15);
            // The spawn is lifted 0.3 m so the body does not start inside the floor.
            return b.Origin + new Vector3(px, py + 0.3f, pz);
        }

        public static Character Spawn(int i, int location, Vector3 at, bool called = false)
        {
            Character c = UltimaCreatures.Spawn(CreatureType, at, false);
            if (c == null)
            {
                Plugin.Log.LogWarning("Shadowlords: no body for the Shadow Lord (monsters.json type 47)");
                return null;
            }
            var zdo = c.GetComponent<ZNetView>().GetZDO();
            zdo.Set("u5_resident", location);
            zdo.Set("u5_resident_ai", 6);
            // Index + 1 is stored so that 0, the default for an unset key, means "not a
            // Shadowlord".
            zdo.Set(IndexKey, i + 1);
            zdo.Set(SummonedKey, called);
            // The components are added only if the prefab lacks them, so they are never doubled.
            if (c.GetComponent<ResidentMonster>() == null) c.gameObject.AddComponent<ResidentMonster>();
            if (c.GetComponent<Shadowlord>() == null) c.gameObject.AddComponent<Shadowlord>();
            Plugin.Log.LogInfo($"Shadowlord {Name(i)} {(called ? "summoned" : "appears")} in {Plugin.U5.Location(location).Name} at {at}");
            return c;
        }

        /// <summary>Spawns the town's wild Shadowlord if he haunts it today and is not loaded yet.</summary>
        public static void EnsureIn(Settlements.Built b)
        {
            int location = b.Location.Number;
            int sl = In(location);
            // A summoned copy in the same town does not stop the wild one from spawning.
            if (sl < 0 || Loaded.Any(s => s.Index == sl && !s.Summoned)) return;
            Vector3 at = SpawnPoint(b);
            // A spawn in an unloaded area is skipped. The watch calls again a second later.
            if (!ZNetScene.instance.IsAreaReady(at)) return;   // retried on the next check
            Spawn(sl, location, at, false);
        }

        public static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(Character), "Awake", postfix: nameof(Awake_Postfix));
            Patch(harmony, typeof(Character), "OnDeath", prefix: nameof(OnDeath_Prefix));
            Patch(harmony, typeof(Chat), "SendText", postfix: nameof(SendText_Postfix));
            Patch(harmony, typeof(Humanoid), "UseItem", prefix: nameof(UseItem_Prefix));
        }

        private static void Patch(Harmony h, Type t, string m, string prefix = null, string postfix = null)
        {
            MethodInfo o = AccessTools.Method(t, m);
            // A method missing from the game only logs a warning. The other patches are still
            // applied.
            if (o == null)
            {
                Plugin.Log.LogWarning($"Shadowlords: {t.Name}.{m} not found");
                return;
            }
            h.Patch(o,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(Shadowlords), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(Shadowlords), postfix));
        }

        private static readonly System.Random random = new System.Random();

        private static void Awake_Postfix(Character __instance)    // a Shadowlord loaded from the world gets his component back
        {
            ZDO z = __instance.GetComponent<ZNetView>()?.GetZDO();
            // The ZDO key marks a Shadowlord. Objects that already carry the component are left
            // alone, as are ordinary creatures.
            if (z == null || z.GetInt(IndexKey, 0) == 0 || __instance.GetComponent<Shadowlord>() != null) return;
            __instance.gameObject.AddComponent<Shadowlord>();
        }

        private static void OnDeath_Prefix(Character __instance)   // only a wild Shadowlord is driven off by death
        {
            Shadowlord s = __instance.GetComponent<Shadowlord>();
            // Only the owner records the slaying, so the gone-key is written once. A summoned
            // Shadowlord's death leaves no record.
            if (s == null || s.Summoned || !__instance.GetComponent<ZNetView>().IsOwner()) return;
            // The value stored is the day of death. GoneToday stops matching once the world day
            // advances.
            WorldKeys.Set(GoneKey + s.Index, Calendar.WorldDay.ToString());
            Plugin.Log.LogInfo($"Shadowlord {Name(s.Index)} slain: gone until midnight");
        }

        /// <summary>
        /// A Shadowlord's name said aloud in the shrine's town summons him; the result is shown to the speaker.
        /// </summary>
        private static void SendText_Postfix(string text)
        {
            Player me = Player.m_localPlayer;
            if (me == null || string.IsNullOrEmpty(text) || Britannia.Active == null) return;
            string said = Summon(me, text);
            if (said != null) me.Message(MessageHud.MessageType.Center, said);
        }

        /// <summary>
        /// If the text names a Shadowlord and the speaker stands in one of locations 30..32, that
        /// Shadowlord is spawned in front of him, unless he is destroyed or a summoned one is already there.
        /// </summary>
        public static string Summon(Player me, string text)
        {
            // The first name contained anywhere in the text wins, ignoring case.
            int who = Array.FindIndex(ShadowlordRoutes.Names, n => text.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
            if (who < 0) return null;
            Settlements.Built town = TownAt(me.transform.position);
            int location = town?.Location.Number ?? 0;
            // Summoning works only in settlements 30..32. Anywhere else the chat is ignored
            // silently.
            if (location < 30 || location > 32) return null;
            // Only one summoned Shadowlord may stand in a shrine town at a time, whichever one he
            // is.
            if (Doomed(who) || Loaded.Any(s => s.Summoned && InTown(town, s.transform.position))) return Ovl.CStr(SYellNoEffect).Trim();
            // He appears two tiles along world +Z from the speaker, whatever way the speaker
            // faces.
            Spawn(who, location, me.transform.position + Vector3.forward * 2f * town.Plan.Tile + Vector3.up * 0.3f, true);
            return Ovl.CStr(SAppears).Trim();
        }

        private static bool UseItem_Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returning true lets the game handle the item normally. Only the local player's
            // shards are intercepted.
            if (!(__instance is Player me) || me != Player.m_localPlayer || item?.m_dropPrefab == null || UltimaItems.Map == null) return true;
            int shard = Array.FindIndex(Shards, s => UltimaItems.Map.Special(s)?.Prefab == item.m_dropPrefab.name);
            if (shard < 0) return true;
            UseShard(me, shard, inventory ?? me.GetInventory(), item);
            // Returning false skips the game's own use of the shard.
            return false;
        }

        // Where each shard must be used: a settlement and a tile in it, read from the data overlay.
        public static System.Nullable<Vector3> ShardSite(int shard)
        {
            Settlements.Built b = Settlements.Get(Ovl.U8(ShardLoc + shard));
            if (b == null) return null;
            // The floor value is read signed, so the site may lie below ground level.
            int x = Ovl.U8(ShardX + shard), y = Ovl.U8(ShardY + shard); int z = Ovl.I8(ShardZ + shard);
            var (px, py, pz) = b.Plan.TilePos(z, y * SettlementPlan.Size + x);
            return b.Origin + new Vector3(px, py, pz);
        }

        /// <summary>
        /// Using a shard: away from its site nothing happens. At the site the camera shakes, and the
        /// summoned Shadowlord of that shard, if near, is destroyed and the shard is used up.
        /// </summary>
        public static string UseShard(Player me, int shard, Inventory inv, ItemDrop.ItemData item)
        {
            string line = (Ovl.CStr(SGemShard) + Ovl.CStr(ShardNames[shard])).Replace("\n", " ").Trim();
            UnityEngine.Vector3? site = ShardSite(shard);
            var gap = site.HasValue ? me.transform.position - site.Value : default;
            // The player must be within 2.5 m horizontally and 2 m vertically of the site.
            bool near = site.HasValue && new Vector2(gap.x, gap.z).magnitude <= 2.5f && UnityEngine.Mathf.Abs(gap.y) <= 2f;
            if (!near)
            {
                line = line + "\n" + Ovl.CStr(SNoEffect).Trim();
                me.Message(MessageHud.MessageType.Center, line);
                return line;
            }
            line = line + "\n" + (Ovl.CStr(SCast) + Ovl.CStr(FlameNames[shard])).Replace("\n", " ").Trim();
            GameCamera.instance?.AddShake(me.transform.position, 30f, 2f, false);
            // The shard is used up only if a matching summoned Shadowlord was destroyed. Otherwise
            // only the shake and the flame line happen.
            if (CastIntoFlame(shard, me.transform.position)) { inv.RemoveItem(item, 1); line = line + "\n" + (Ovl.CStr(SDoom) + Ovl.CStr(DoomNames[shard]) + Ovl.CStr(SWrought)).Replace("\n", " ").Trim(); Plugin.Log.LogInfo($"{me.GetPlayerName()}: the doom of the Shadowlord {Name(shard)} is wrought"); }
            me.Message(MessageHud.MessageType.Center, line);
            return line;
        }

        private static readonly int[] ShardNames = { 18380, 18393, 18403 };
        private static readonly int[] FlameNames = { 18466, 18474, 18481 };
        private static readonly int[] DoomNames = { 18520, 18529, 18538 };

        private static readonly string[] Shards = { "Shard of Falsehood", "Shard of Hatred", "Shard of Cowardice" };

        /// <summary>
        /// Destroys the nearest summoned Shadowlord of <paramref name="shard"/> within 8 m of
        /// <paramref name="at"/> and remembers it; false if none was near.
        /// </summary>
        public static bool CastIntoFlame(int shard, Vector3 at)
        {
            // Only a summoned Shadowlord of this shard closer than 8 m counts. The nearest of them
            // is destroyed.
            Shadowlord near = Loaded.Where(s => s.Index == shard && s.Summoned && Vector3.Distance(s.transform.position, at) < 8f).OrderBy(s => Vector3.Distance(s.transform.position, at)).FirstOrDefault();
            if (near == null) return false;
            // Any value marks him doomed, since Doomed only checks that the key is set.
            WorldKeys.Set(DoomKey + shard, Calendar.WorldDay.ToString());
            near.Vanish();
            return true;
        }
    }

    /// <summary>
    /// A Shadowlord's body: reads his index, summoning and town from the ZDO and removes him once
    /// the world has moved on.
    /// </summary>
    public class Shadowlord : MonoBehaviour, Interactable
    {
        private ZNetView nview;
        private Character body;
        public int Index { get; private set; } = -1;
        public bool Summoned { get; private set; }
        public int Location { get; private set; }
        public bool IsValid => nview != null && nview.IsValid() && Index >= 0;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            body = GetComponent<Character>();
            ZDO z = nview?.GetZDO();
            if (z == null) return;
            // A ZDO without the key gives -1, which keeps IsValid false.
            Index = z.GetInt(Shadowlords.IndexKey, 0) - 1;
            Summoned = z.GetBool(Shadowlords.SummonedKey, false);
            Location = z.GetInt("u5_resident", 0);
            // The display name comes from the overlay's creature name for type 47.
            if (body != null) body.m_name = Plugin.U5.Ovl.CreatureName(Shadowlords.CreatureType);
            All.Add(this);
            InvokeRepeating(nameof(Check), 2f, 2f);
        }

        public static readonly List<Shadowlord> All = new List<Shadowlord>();

        private void OnDestroy() => All.Remove(this);

        private void Check()
        {
            // Only the owner decides, so the removal is not run once per client.
            if (!IsValid || !nview.IsOwner() || Index < 0) return;
            bool stays = Summoned ? !Shadowlords.Doomed(Index) : Shadowlords.TownOf(Index) == Location;
            Shadowlord twin = Shadowlords.Loaded.FirstOrDefault(s => s != this && s.Index == Index && s.Summoned == Summoned && s.Location == Location);
            // A twin has the same index, the same summoned flag and the same town. Only the later
            // copy of the pair gives way, whether or not the world still wants him.
            if (twin != null && Later(twin)) stays = false;
            if (!stays) Vanish();   // the world moved on
        }

        /// <summary>
        /// Two copies of one Shadowlord can meet; exactly one stays. The rule must give the same
        /// answer on both sides.
        /// </summary>
        private bool Later(Shadowlord other)
        {
            ZDOID me = nview.GetZDO().m_uid, o = other.nview.GetZDO().m_uid;
            // Both copies compare the same pair of IDs, creator user first and then the per-user
            // counter. So exactly one of them sees itself as later and vanishes. If the comparison
            // were not symmetric, both copies could vanish or both could stay.
            return me.UserID != o.UserID ? me.UserID > o.UserID : me.ID > o.ID;
        }

        public void Vanish()
        {
            if (!IsValid) return;
            if (body != null) body.m_deathEffects.Create(transform.position, transform.rotation);
            Plugin.Log.LogInfo($"Shadowlord {Shadowlords.Name(Index)} leaves {Plugin.U5.Location(Location).Name}");
            // The object is claimed before it is destroyed, because only the owner's destroy takes
            // effect for everyone.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player me) || me != Player.m_localPlayer || !IsValid) return false;
            Shadowlords.Begone(gameObject, me.transform.position);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Watches the local player's town once a second: announces the Shadowlord present there and
    /// spawns him after the player has been in town for three seconds.
    /// </summary>
    public class ShadowlordWatch : MonoBehaviour
    {
        private int lastLoc;
        private float enteredAt;
        private float nextAt;

        private void Update()
        {
            if (Time.time < nextAt) return;
            nextAt = Time.time + 1f;
            Player me = Player.m_localPlayer;
            // Clearing lastLoc makes the next valid tick count as entering the town afresh.
            if (me == null || Britannia.Active == null || Plugin.U5 == null || ZNetScene.instance == null) { lastLoc = 0; return; }
            Settlements.Built town = Shadowlords.TownAt(me.transform.position);
            int location = town?.Location.Number ?? 0;
            int sl = Shadowlords.In(location);
            if (location != lastLoc)
            {
                lastLoc = location; enteredAt = Time.time;
                // Resetting lastPresent on each town change lets the Shadowlord be announced again
                // on re-entry.
                lastPresent = -1;
                if (location == Shadowlords.Stonegate)
                {
                    // On entering Stonegate, the airs of all Shadowlords not yet destroyed.
                    var early = Enumerable.Range(0, ShadowlordRoutes.Count).Where(i => !Shadowlords.Doomed(i)).Select(Shadowlords.Air).Reverse().ToList();
                    // The airs are listed in reverse index order, and only when at least one
                    // Shadowlord is not destroyed.
                    if (early.Count > 0) me.Message(MessageHud.MessageType.Center, string.Join("\n", early));
                }
            }
            // Announce a Shadowlord the first time he is seen present since entering.
            if (sl >= 0 && sl != lastPresent)
                me.Message(MessageHud.MessageType.Center, Shadowlords.Air(sl));
            lastPresent = sl;
            // The spawn waits until the player has been in town more than 3 s, then is retried
            // each second.
            if (town != null && sl >= 0 && Time.time - enteredAt > 3f) Shadowlords.EnsureIn(town);
        }

        private int lastPresent = -1;
    }
}
