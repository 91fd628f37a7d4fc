using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // The spoils. Creatures leave chests when they die, settlements and the land
    // hold loot of their own, and a few spots in the world restock over time.
    // A chest is the game's own Container with contents drawn from the loot
    // tables; opening one may spring a trap. A piece of loot on the ground is a
    // LootSpot.
    public static class Treasure
    {
        public const string ChestPrefab = "u5_chest";
        public const string SpotPrefab = "u5_loot";

        public const string QualityKey = "u5_chest_quality";
        public const string TrapKey = "u5_trap";
        public const string OpenedKey = "u5_opened";
        public const string KindKey = "u5_loot_kind";
        public const string ValueKey = "u5_loot_value";
        public const string CountKey = "u5_loot_count";
        public const string HiddenKey = "u5_loot_hidden";
        public const string IndexKey = "u5_loot_index";
        public const string DayKey = "u5_loot_day";
        public const string MoundKey = "u5_loot_mound";
        public const string CoverKey = "u5_loot_cover";
        // Set on a spot whose loot lies in a bed.
        public const string BedKey = "u5_loot_bed";

        public const float CoverHeight = 2.6f;

        public const float CoverWidth = 1.98f;

        private const int NotHidden = -1;

        // Index bases for the world's restocking spots.
        public const int ReagentPatchBase = 200;
        /// <summary>
        /// Moonstone spots use 300 plus the stone number, 300–307. Reagent patches use 200 plus the
        /// patch number, 200–203.
        /// </summary>
        public const int MoonstoneBase = 300;

        // The messages, read from the game data.
        public const int SNothingOfNote = 34_508;
        private const int SFound = 35_676;
        private const int STrapped = 35_710;
        private const int SChestEmpty = 35_720;
        // The reagent patches: their coordinates and reagents in the game data.
        private const int PatchX = 15_974, PatchY = 15_978, PatchReagent = 15_982;

        private static readonly System.Random random = new();

        private static ItemMap Items => UltimaItems.Map;
        private static DataOvl Ovl => Plugin.U5.Ovl;

        // The hidden objects of the cities, dungeons and land, read once.
        private static List<HiddenObject> hidden;
        /// <summary>
        /// The hidden objects are read from the game data on first use and kept for every later
        /// call.
        /// </summary>
        private static List<HiddenObject> Hidden => hidden ??= LootTables.Hidden(Ovl);

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        public static void Install(Harmony harmony)
        {
            var onDeath = AccessTools.Method(typeof(Character), "OnDeath");
            if (onDeath != null)
                harmony.Patch(onDeath, prefix: new HarmonyMethod(typeof(Treasure), nameof(OnDeath_Prefix)));

            var interact = AccessTools.Method(typeof(Container), "Interact");
            if (interact != null)
                harmony.Patch(interact, prefix: new HarmonyMethod(typeof(Treasure), nameof(ContainerInteract_Prefix)));

            // Each patch is applied on its own, so one missing method still leaves the other patch
            // in place.
            if (onDeath == null || interact == null)
                Plugin.Log.LogWarning("Treasure: Character.OnDeath / Container.Interact not found");
        }

        // The chest: a meadow treasure chest cloned (it carries the container's
        // loot inventory and the opening animation), relabelled, and given U5 logic.
        private static void Create()
        {
            // Unsubscribes at once, so the prefabs are registered only once even if the event
            // fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            var chest = PrefabManager.Instance.CreateClonedPrefab(ChestPrefab, "TreasureChest_meadows");
            if (chest != null)
            {
                var container = chest.GetComponent<Container>();
                if (container != null)
                {
                    container.m_name = "Chest";
                    // The cloned chest's own default drops are cleared, so all contents come from
                    // the U5 loot tables.
                    container.m_defaultItems = new DropTable();     // its gold is ours now
                    container.m_privacy = Container.PrivacySetting.Public;
                    // Removal of an empty chest is left to U5Chest, which also waits until the
                    // chest has been marked opened and is no longer in use.
                    container.m_autoDestroyEmpty = false;
                    // The inventory is at least 6 by 4, to give a full loot table room. Whatever
                    // still doesn't fit falls to the ground in Give.
                    container.m_width = Mathf.Max(container.m_width, 6);
                    container.m_height = Mathf.Max(container.m_height, 4);
                }

                chest.AddComponent<U5Chest>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(chest, false));
            }
            else
            {
                Plugin.Log.LogError("Treasure: no TreasureChest_meadows to make a chest of");
            }

            // The template sits under an inactive holder kept across scene loads, so it never runs
            // as a live object in the world.
            var holder = new GameObject("Bretaheim_Loot");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            var spot = new GameObject(SpotPrefab);
            spot.transform.SetParent(holder.transform, false);
            spot.layer = LayerMask.NameToLayer("item");

            var nview = spot.AddComponent<ZNetView>();
            // The spot's ZDO persists, so loot and its flags survive saving and reloading.
            nview.m_persistent = true;

            var box = spot.AddComponent<BoxCollider>();
            box.size = new Vector3(1.4f, 0.6f, 1.4f);
            box.center = new Vector3(0f, 0.3f, 0f);
            spot.AddComponent<LootSpot>();

            PrefabManager.Instance.AddPrefab(new CustomPrefab(spot, false));
        }

        // Drops `count` of `prefab` on the ground at `at`.
        public static void DropOnGround(GameObject prefab, int count, Vector3 at)
        {
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || count <= 0) return;

            var data = item.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            ItemDrop.DropItem(data, count, at, Quaternion.identity);
        }

        // An item of loot into an inventory (the chest's, or the opener's) —
        // whatever won't fit falls to the ground. Names what it handed over.
        public static string Give(Inventory inv, Loot loot, Vector3 at)
        {
            var named = new List<string>();

            foreach (var (prefab, count) in Items.Prefabs(loot))
            {
                var go = ObjectDB.instance?.GetItemPrefab(prefab);
                var item = go?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Plugin.Log.LogWarning($"Treasure: no item {prefab}");
                    continue;
                }

                int stack = Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                string name;

                // Hands over at most one full stack per step. For example, 25 items with a stack
                // size of 10 go as 10, 10 and 5. Each stack that the inventory refuses, or every
                // stack when `inv` is null, is dropped with a small random scatter.
                for (int left = count; left > 0;)
                {
                    int add = Mathf.Min(stack, left);
                    if (inv == null || !inv.AddItem(go, add))
                        DropOnGround(item.gameObject, add, at + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f);
                    left -= stack;
                }

                name = Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : item.m_itemData.m_shared.m_name;
                // Prefabs ending in "_Legs" are still handed over but left out of the message.
                if (!prefab.EndsWith("_Legs"))
                    named.Add(count > 1 ? $"{count} {name}" : name);
            }

            // This is empty when nothing was named, for instance when no prefab was found.
            return string.Join(", ", named);
        }

        // A chest at `at` filled from the loot table of `quality`.
        public static GameObject SpawnChest(Vector3 at, Quaternion rot, int quality, bool trapped = false)
        {
            var prefab = ZNetScene.instance?.GetPrefab(ChestPrefab);
            if (prefab == null) return null;

            var go = UnityEngine.Object.Instantiate(prefab, at, rot);
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            var container = go.GetComponent<Container>();
            if (zdo == null || container == null) return go;

            zdo.Set(QualityKey, quality);
            zdo.Set(TrapKey, trapped);

            foreach (var item in LootTables.Chest(Ovl, quality, random))
                Give(container.GetInventory(), item, at);

            return go;
        }

        // A chest with set contents.
        public static GameObject SpawnChest(Vector3 at, Quaternion rot, List<Loot> contents, bool trapped)
        {
            var prefab = ZNetScene.instance?.GetPrefab(ChestPrefab);
            if (prefab == null) return null;

            var go = UnityEngine.Object.Instantiate(prefab, at, rot);
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            var container = go.GetComponent<Container>();
            if (zdo == null || container == null) return go;

            zdo.Set(TrapKey, trapped);

            foreach (var item in contents)
                Give(container.GetInventory(), item, at);

            return go;
        }

        // A piece of loot lying in the open.
        public static GameObject SpawnLoot(Vector3 at, Loot loot)
            => SpawnSpot(at, loot, false, -1, false, ZoneSystem.SpawnMode.Full, null);

        // The spoils of the dead: a creature with a U5 record loses its vanilla
        // drops and may leave a chest of its treasure quality, rolled once by
        // the owner of the creature.
        private static void OnDeath_Prefix(Character __instance)
        {
            // Players never leave chests, and nothing happens outside an active Britannia.
            if (Britannia.Active == null || __instance is Player) return;

            var stats = UltimaCreatures.Of(__instance);
            var nview = __instance.GetComponent<ZNetView>();
            // Only the owner goes on, so the vanilla drops are cleared and the chest is rolled
            // once, not once per client.
            if (stats == null || nview == null || !nview.IsOwner()) return;

            var drop = __instance.GetComponent<CharacterDrop>();
            // Vanilla drops are cleared before the checks below. A creature that then leaves no
            // chest drops nothing at all.
            if (drop != null)
                drop.m_drops = new List<CharacterDrop.Drop>();

            // These creatures, and any creature dying in water, leave no chest.
            if ((stats.Flags & 0x1001) != 0
                || stats.Type == 28 || stats.Type == 30
                || __instance.InWater())
                return;

            var (leaves, trapped) = LootTables.Drop(stats.Treasure, random);
            if (!leaves) return;

            var at = __instance.transform.position;
            SpawnChest(at, Quaternion.Euler(0f, random.Next(360), 0f), stats.Treasure, trapped);
            Plugin.Log.LogInfo($"{__instance.m_name} left a chest (quality {stats.Treasure}{(trapped ? ", trapped" : "")}) at {at}");
        }

        // Opening a U5 chest for the first time: marks it opened, springs its
        // trap once, and removes it if it holds nothing.
        private static bool ContainerInteract_Prefix(Container __instance, Humanoid character, bool hold)
        {
            // Holding the interact key, chests without U5Chest, and openers that aren't players
            // all fall through to the game's own handling.
            if (hold || __instance.GetComponent<U5Chest>() == null || character is not Player opener)
                return true;

            var nview = __instance.GetComponent<ZNetView>();
            var zdo = nview?.GetZDO();
            // Once the chest is marked opened, the karma deed and the trap are never repeated.
            if (zdo == null || zdo.GetBool(OpenedKey)) return true;

            // Ownership is claimed before the writes, so the opened and trap flags are set by this
            // client.
            nview.ClaimOwnership();
            zdo.Set(OpenedKey, true);
            KarmaDeeds.ChestOpened(opener, __instance.transform.position);

            if (zdo.GetBool(TrapKey))
            {
                zdo.Set(TrapKey, false);
                Spring(opener, __instance.transform.position);
            }

            if (__instance.GetInventory().NrOfItems() == 0)
            {
                opener.Message(MessageHud.MessageType.Center, Ovl.CStr(SChestEmpty).Trim());
                nview.Destroy();
                // Returning false stops the game from opening a chest that was just destroyed.
                return false;
            }

            return true;                                         // the game opens the chest's lid
        }

        // The trap: picked from the game data. Some hurt only the opener, others
        // everyone standing near.
        public static void Spring(Player opener, Vector3 at, bool chest = true)
        {
            // One of 8 trap bytes is picked at random. Its low two bits choose the warning, and
            // the switch below chooses the effect, with every value above 2 falling to the
            // default.
            int trap = Ovl.U8(0x559E + random.Next(8));
            int[] warns = { 0x5581, 0x5588, 0x5591, 0x5598 };
            opener.Message(MessageHud.MessageType.Center, (chest ? Ovl.CStr(STrapped).Trim() + " " : "") + Ovl.CStr(warns[trap & 3]).Trim());

            var caught = new List<Player>();
            Player.GetPlayersInRange(at, 8f, caught);
            // The opener is always included, even if the range check missed them.
            if (!caught.Contains(opener)) caught.Add(opener);

            switch (trap)
            {
                // Cases 0 and 1 hurt only the opener. Case 2 and the default hurt everyone within
                // 8 units.
                case 0: Hurt(opener, at, random.Next(1, 31), false); break;
                case 1: Hurt(opener, at, 0, true); break;
                case 2: foreach (var p in caught) Hurt(p, at, random.Next(1, 31), false); break;
                default: foreach (var p in caught) Hurt(p, at, 0, true); break;
            }
        }

        private static void Hurt(Player p, Vector3 at, int damage, bool poison)
        {
            var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = (p.transform.position - at).normalized };
            // The rolled damage is scaled by 10, so 1–30 becomes 10–300.
            hit.m_damage.m_damage = damage * 10f;
            if (poison) hit.m_damage.m_poison = 10f;
            p.Damage(hit);
        }

        // One piece of loot on the ground, with its contents and flags in the ZDO.
        private static GameObject SpawnSpot(Vector3 at, Loot loot, bool hidden, int index, bool mound, ZoneSystem.SpawnMode mode, List<GameObject> spawned, bool covered = false, bool inBed = false)
        {
            var prefab = ZNetScene.instance?.GetPrefab(SpotPrefab);
            if (prefab == null) return null;

            // In Ghost mode the instantiation is wrapped in ghost init, and `spawned` must then be
            // non-null because the object is added to it.
            if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();

            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, random.Next(360), 0f));
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                zdo.Set(KindKey, (int)loot.Kind);
                zdo.Set(ValueKey, loot.Value);
                zdo.Set(CountKey, loot.Count);
                zdo.Set(HiddenKey, hidden);
                zdo.Set(IndexKey, index);
                zdo.Set(MoundKey, mound);
                if (covered) zdo.Set(CoverKey, true);
                if (inBed) zdo.Set(BedKey, true);
                // Show runs only after every flag is in the ZDO, so it sees the final state.
                go.GetComponent<LootSpot>()?.Show();
            }

            if (mode == ZoneSystem.SpawnMode.Ghost)
            {
                spawned.Add(go);
                ZNetView.FinishGhostInit();
            }

            return go;
        }

        // A moonstone buried at `at`, hidden until searched for.
        public static GameObject BuryMoonstone(Vector3 at, int stone)
            => SpawnSpot(at, new Loot(LootKind.Moonstone, stone, 1), true, MoonstoneBase + stone, true, ZoneSystem.SpawnMode.Full, null);

        // The loot of a settlement in `zone`: what its people carry, placed at
        // their first scheduled spot, and the things hidden on its tiles — noted
        // when they lie in a bed or under furniture.
        public static void SpawnSettlement(Settlements.Built b, Vector2s zone, ZoneSystem.SpawnMode mode, List<GameObject> spawned)
        {
            Vector3 World(int z, int x, int y)
            {
                // Tiles are numbered row by row, 32 to a row. For example, x 5 and y 3 give tile
                // 101.
                var (sx, sy, sz) = b.Plan.TilePos(z, y * SettlementPlan.Size + x);
                // Lifted 0.05 above the tile so the spot isn't sunk into the floor.
                return b.Origin + new Vector3(sx, sy + 0.05f, sz);
            }

            int location = b.Location.Number;
            int placed = 0, inShelves = 0, inBeds = 0;

            // What the people carry: a chest where one is due, the loot itself
            // otherwise.
            foreach (var npc in Plugin.U5.NpcsOf(b.Location))
            {
                if (!npc.Exists || npc.Slot == 0) continue;
                var loot = LootTables.SettlementObject(npc.Type);
                if (loot.Kind == LootKind.None) continue;

                var at = World(npc.Schedule.Z[0], npc.Schedule.X[0], npc.Schedule.Y[0]);
                // Only people whose first scheduled spot falls in this zone are placed, so each
                // one is spawned by exactly one zone.
                if (ZoneSystem.GetZone(at) != zone) continue;

                if (loot.Kind == LootKind.Chest)
                {
                    // The chest gets the same ghost wrapping as SpawnSpot, because SpawnChest has
                    // none of its own.
                    if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                    // Chests are turned in quarter turns, to line up with the tile grid.
                    var chest = SpawnChest(at, Quaternion.Euler(0f, 90 * random.Next(4), 0f), loot.Value, false);
                    if (mode == ZoneSystem.SpawnMode.Ghost)
                    {
                        if (chest != null) spawned.Add(chest);
                        ZNetView.FinishGhostInit();
                    }
                }
                else
                {
                    SpawnSpot(at, loot, false, -1, false, mode, spawned);
                }
                placed++;
            }

            foreach (var hobj in Hidden)
            {
                if (hobj.Location != location || hobj.Loot.Kind == LootKind.None) continue;
                var at = World(hobj.Z, hobj.X, hobj.Y);
                if (ZoneSystem.GetZone(at) != zone) continue;

                var (sx, sy, sz) = b.Plan.TilePos(hobj.Z, hobj.Y * SettlementPlan.Size + hobj.X);
                bool bed = InBed(b.Plan, sx, sy, sz);
                // A bed takes precedence, so a spot is counted as in a bed or under cover, never
                // both.
                bool cover = !bed && Covered(b.Plan, sx, sy, sz);
                SpawnSpot(at, hobj.Loot, true, hobj.Index, false, mode, spawned, cover, bed);
                placed++;
                if (cover) inShelves++;
                if (bed) inBeds++;
            }

            if (placed > 0)
                Plugin.Log.LogInfo($"{b.Location.Name}: {placed} pieces of loot in zone {zone} ({inShelves} hidden under furniture, {inBeds} in beds)");
        }

        // The loot of the open land in `zone`: its hidden objects, the moonstones
        // still at their gates, the Underworld's objects and the reagent patches.
        public static void SpawnLand(Vector2s zone, ZoneSystem.SpawnMode mode, List<GameObject> spawned)
        {
            if (Britannia.Active == null) return;

            // The centre of a tile on its level, above the terrain.
            Vector3 TileCentre(int x, int y, int z)
            {
                // A level without its own shape falls back to the surface.
                var shape = Britannia.Level(z) ?? Britannia.Active;
                shape.TileCentre(x, y, out float wx, out float wz);
                // The spot sits 30 units above the terrain, or above height 0 where the terrain
                // lies lower.
                return new Vector3(wx, Britannia.SeaLevel + Mathf.Max(shape.Height(wx, wz), 0f), wz);
            }

            void Place(int x, int y, int z, Loot loot, int index, bool hidden = true)
            {
                // Spots below the surface are skipped when there is no Underworld.
                if (z != 0 && Britannia.Under == null) return;

                var at = TileCentre(x, y, z);
                if (ZoneSystem.GetZone(at) != zone) return;

                // Hidden land loot is also placed as a mound.
                SpawnSpot(at, loot, hidden, index, hidden, mode, spawned);
                Plugin.Log.LogInfo($"{(hidden ? "Hidden in" : "Lying in")} the {(z == 0 ? "land" : "Underworld")} at tile ({x},{y}): {loot}");
            }

            // The land's own hidden things.
            foreach (var h in Hidden)
                if (h.Location == 0 && h.Loot.Kind != LootKind.None)
                    Place(h.X, h.Y, h.Z, h.Loot, h.Index);

            // Moonstones still lying where their gates stand.
            var save = Plugin.U5.InitialGame;
            // Without an initial save, no moonstones are placed.
            for (int stone = 0; stone < 8 && save != null; stone++)
            {
                var (x, y, placed, underworldZ) = save.Moonstone(stone);
                if (placed && Moongates.StillAt(stone, x, y, underworldZ))
                    Place(x, y, underworldZ, new Loot(LootKind.Moonstone, stone, 1), MoonstoneBase + stone);
            }

            // The Underworld's own objects, lying in the open.
            foreach (var (x, y, loot) in UnderworldLinks.Objects(Ovl, save != null && save.AmuletOfLordBritish, s => !Shadowlords.Doomed(s)))
                Place(x, y, -1, loot, -1, false);

            // The four reagent patches.
            for (int k = 0; k < 4; k++)
            {
                int x = Ovl.U8(PatchX + k), y = Ovl.U8(PatchY + k);
                // A patch with both coordinates 0 is treated as absent.
                if (x != 0 || y != 0)
                    Place(x, y, 0, new Loot(LootKind.Item, Ovl.U8(PatchReagent + k), 1), ReagentPatchBase + k);
            }
        }

        // Taking a loot spot: its contents go to the player, who is told what
        // was found. Some spots stay and restock once a day; a reagent patch
        // yields only at hour 0. When `prefix` is given it leads the message.
        public static void Take(LootSpot spot, Player player, string prefix = null)
        {
            var nview = spot.GetComponent<ZNetView>();
            var zdo = nview?.GetZDO();
            if (zdo == null) return;

            var loot = new Loot((LootKind)zdo.GetInt(KindKey, 0), zdo.GetInt(ValueKey, 0), zdo.GetInt(CountKey, 0));
            // The index picks the special rules below. -1 marks an ordinary spot.
            var hiddenIndex = zdo.GetInt(IndexKey, -1);
            bool persistent = false;
            int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

            var inv = player.GetInventory();

            void Found(Player p, string what)
                => p.Message(MessageHud.MessageType.Center, prefix != null ? prefix + what + "!" : Ovl.CStr(SFound).Trim() + " " + what);
            void Nothing(Player p)
                => p.Message(MessageHud.MessageType.Center, prefix != null ? prefix + Ovl.CStr(SNothingOfNote).Trim() : "Nothing!");

            // Whether the player already carries the named special item.
            bool Has(string special) => inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == Items.Special(special)?.Prefab);

            // Spots 13, 14 and 15 stay in place. 13 yields nothing while the player carries the
            // Key special, 14 gives nothing more on the day it was last taken, and 15 yields
            // nothing while the player carries equipment number 39.
            switch (hiddenIndex)
            {
                case 13: persistent = true; if (Has("Key")) { Nothing(player); return; } break;
                case 14: persistent = true; if (zdo.GetInt(DayKey, -1) == today) { Nothing(player); return; } break;
                case 15: persistent = true; if (inv.GetAllItems().Any(i => i.m_dropPrefab != null && Items.EquipmentOf(i.m_dropPrefab.name) == 39)) { Nothing(player); return; } break;
            }

            // Reagent patches use indices 200–203. This range check takes in every index from 200
            // up to but not including 300.
            if (hiddenIndex >= ReagentPatchBase && hiddenIndex < MoonstoneBase)
            {
                persistent = true;
                // A patch yields only at hour 0, and at most once per day.
                if (TownNpc.Hour() != 0 || zdo.GetInt(DayKey, -1) == today) { Nothing(player); return; }
                var reagent = Items.Reagent(loot.Value);
                if (reagent != null)
                {
                    // The upper bound is exclusive, so the amount is 2 to 15.
                    int amount = random.Next(2, 16);
                    var go = ObjectDB.instance.GetItemPrefab(reagent.Prefab);
                    if (go != null && !inv.AddItem(go, amount)) DropOnGround(go, amount, player.transform.position);
                    Found(player, $"{amount} {reagent.Name}");
                }
                nview.ClaimOwnership();
                zdo.Set(DayKey, today);
                return;
            }

            // The low three bits give the stone number 0–7. A stone whose gate is up can't be
            // taken.
            if (loot.Kind == LootKind.Moonstone && Moongates.GateUpAt(loot.Value & 7))
            {
                Nothing(player);
                return;
            }

            if (loot.Kind == LootKind.Moonstone) Moongates.DugUp(loot.Value & 7);
            Found(player, Give(inv, loot, player.transform.position));

            // Ownership is claimed so that this client's day write or destroy takes effect.
            nview.ClaimOwnership();
            // A persistent spot isn't removed. Instead the day it was taken is recorded.
            if (persistent)
            {
                zdo.Set(DayKey, today);
                return;
            }

            nview.Destroy();                    // the loot is gone
        }

        // Whether a bed stands on the tile at this height.
        private static bool InBed(SettlementPlan plan, float x, float y, float z)
        {
            foreach (var p in plan.Pieces)
                if (Searching.IsBed(p.Prefab) && Mathf.Abs(p.X - x) <= plan.Tile * 0.6f && Mathf.Abs(p.Z - z) <= plan.Tile * 0.6f && Mathf.Abs(p.Y - y) < 0.5f)
                    return true;
            return false;
        }

        // Whether a piece other than a floor stands over the tile, from just
        // below it up to 2 units above.
        private static bool Covered(SettlementPlan plan, float x, float y, float z)
        {
            // The band stays just inside half a tile. For a tile of 2 units it is 0.9, so pieces
            // on neighbouring tiles don't count.
            float band = plan.Tile / 2 - 0.1f;
            foreach (var p in plan.Pieces)
                if (Mathf.Abs(p.X - x) < band && Mathf.Abs(p.Z - z) < band
                    && p.Y > y - 0.1f && p.Y < y + 2f
                    && p.Prefab.IndexOf("floor", StringComparison.OrdinalIgnoreCase) < 0)
                    return true;
            return false;
        }
    }

    // A U5 chest removes itself once it has been opened, is no longer in use
    // and holds nothing.
    public class U5Chest : MonoBehaviour
    {
        private ZNetView nview;
        private Container container;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            container = GetComponent<Container>();
            // The first check comes after 2 seconds and then repeats every 2 seconds.
            InvokeRepeating(nameof(Check), 2f, 2f);
        }

        private void Check()
        {
            // Only the owner removes the chest, so the destroy is issued once.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || container == null) return;

            if (nview.GetZDO().GetBool(Treasure.OpenedKey) && !container.IsInUse()
                && container.GetInventory().NrOfItems() == 0)
                nview.Destroy();
        }
    }
}
