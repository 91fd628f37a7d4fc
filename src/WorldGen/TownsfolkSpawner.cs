using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

using Bretaheim.Data;
using Bretaheim.WorldGen.Core;

/// <summary>
/// The residents of a Bretaheim settlement, taken from their Ultima V records: each person
/// stands where his schedule puts him at the current hour.
/// Dressing is deterministic from (location, slot), so the same person always looks the same.
/// </summary>
public static class TownsfolkSpawner
{
    public const string PrefabName = "u5_townsperson";
    public const string LocKey = "u5_npc_loc";
    public const string SlotKey = "u5_npc_slot";
    public const string FloorKey = "u5_npc_z";
    public const string PoseKey = "u5_npc_pose";
    public const string SwingKey = "u5_npc_swing";
    public const string DeadKey = "u5_npc_dead";
    /// <summary>Marks a person spawned for the moment (reinforcement or crew) rather than from the schedule.</summary>
    public const string TempKey = "u5_npc_temp";
    public const string FromKey = "u5_npc_from";
    /// <summary>The slot in <see cref="FromKey"/>'s town whose record the person takes.</summary>
    public const string FromSlotKey = "u5_npc_from_slot";

    private static Dictionary<int, Core.PersonLook> looks;
    public static Core.PersonLook LookOf(int creatureType)
    {
        if (looks == null)
        {
            // The parsed table is cached. If reading or parsing fails, the error is logged once
            // and an empty table is kept, so every type falls back to a default look.
            try { looks = Townsfolk.ParseLooks(File.ReadAllText(Path.Combine(Plugin.PluginDirectory, "mappings", "npcs.json"))); }
            catch (Exception e) { Plugin.Log.LogError("npcs.json: " + e.Message); looks = new(); }
        }
        // An unknown creature type gets a look that carries only its type; nothing else is set on
        // it.
        return looks.TryGetValue(creatureType, out var p) ? p : new() { Type = creatureType };
    }

    public static void Register() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Create;

    private static void Create()
    {
        // Unsubscribing first makes the prefab get built only once, even if vanilla prefabs become
        // available again.
        Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Create;
        var go = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Player");
        var player = go != null ? go.GetComponent<Player>() : null;
        if (player == null) { Plugin.Log.LogError("Townsfolk: Player prefab not found"); return; }
        // The clone becomes a Humanoid: it takes every serialized Character and Humanoid field the Player had,
        // then the player-only components are removed.
        var person = go.AddComponent<Humanoid>();
        // The fields must be copied while the Player component still exists; it is destroyed just
        // below.
        foreach (var type in new[] { typeof(Character), typeof(Humanoid) })
            foreach (var f in AccessTools.GetDeclaredFields(type))
                if (!f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttributes(typeof(SerializeField), false).Length > 0))
                    f.SetValue(person, f.GetValue(player));
        foreach (var t in new[] { typeof(PlayerController), typeof(Talker), typeof(Player), typeof(Skills) })
            foreach (var c in go.GetComponentsInChildren(t, true))
                UnityEngine.Object.DestroyImmediate(c);
        // Serialized fields still at their Player values are set for a townsperson; the item sets are
        // emptied because dressing is given below per slot.
        person.m_name = "Townsperson";
        person.m_group = "u5_townsfolk";
        person.m_faction = Character.Faction.Players;
        person.m_health = 80f;
        person.m_walkSpeed = 2f;
        person.m_runSpeed = 4.5f;
        person.m_defaultItems = new GameObject[0]; // dressing is per-person, below
        person.m_randomWeapon = new GameObject[0]; person.m_randomArmor = new GameObject[0];
        person.m_randomShield = new GameObject[0]; person.m_randomSets = new Humanoid.ItemSet[0];
        go.GetComponent<ZNetView>().m_persistent = true;
        var vis = go.GetComponent<VisEquipment>();
        if (vis != null) { vis.m_playerComponent = null; }
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<TownNpc>();
        Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, fixReference: false));
        Plugin.Log.LogInfo("Townsfolk prefab u5_townsperson: " + string.Join(",", go.GetComponents<Component>().Select(c => c.GetType().Name)));
    }

    public static void Spawn(Settlements.Built b, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
    {
        var prefab = ZNetScene.instance.GetPrefab(PrefabName);
        if (prefab == null) return;
        int hour = TownNpc.Hour();
        int spawned = 0;
        foreach (var npc in Plugin.U5.NpcsOf(b.Location))
        {
            // Slot 0, people who do not exist, negative types and type 3 are never spawned.
            if (npc.Slot == 0 || !npc.Exists || npc.CreatureType < 0 || npc.CreatureType == 3) continue;
            var sched = npc.Schedule; int place = sched.PlaceAt(hour);
            // The cell index is row-major on a 32-wide grid. For example, X 5 and Y 3 give cell 3
            // * 32 + 5 = 101.
            int floor = sched.Z[place]; int cell = sched.Y[place] * SettlementPlan.Size + sched.X[place];
            var (px, py, pz) = b.Plan.TilePos(floor, cell);
            if (npc.CreatureType > 15)
            {
                // Creature residents; types 180 to 183 are not spawned.
                if (npc.Type is >= 180 and <= 183) continue;
                // One who carries a conversation stands at his first scheduled place; the others stand at
                // the current one with its AI state.
                if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
                GameObject res;
                if (npc.HasConversation)
                {
                    var (tx, ty, tz) = b.Plan.TilePos(sched.Z[0], sched.Y[0] * SettlementPlan.Size + sched.X[0]);
                    // The facing is fixed per slot. For example, slot 9 gives 9 * 47 % 360 = 63
                    // degrees.
                    res = CreatureTalker.Spawn(b, npc, b.Origin + new Vector3(tx, ty + 0.1f, tz), npc.Slot * 47 % 360);
                }
                else res = ResidentMonster.Spawn(b, npc, sched.Ai[place], b.Origin + new Vector3(px, py + 0.1f, pz));
                if (mode == ZoneSystem.SpawnMode.Ghost)
                {
                    if (res != null) spawnedObjects.Add(res);
                    ZNetView.FinishGhostInit();
                }
                // The creature spawners may return null; such residents are neither collected nor
                // logged.
                if (res != null)
                    Plugin.Log.LogInfo($"{b.Location.Name}: {(npc.HasConversation ? Townsfolk.Label(Plugin.U5, b.Location, npc) + " " : "")}({Plugin.U5.Ovl.CreatureName(npc.CreatureType)}, AI {sched.Ai[place]}) at its place");
                continue;
            }
            if (mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();
            var go = UnityEngine.Object.Instantiate(prefab, b.Origin + new Vector3(px, py + 0.05f, pz),
                Quaternion.Euler(0, npc.Slot * 47 % 360, 0));
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set(LocKey, b.Location.Number);
            zdo.Set(SlotKey, npc.Slot);
            zdo.Set(FloorKey, floor);
            var look = LookOf(npc.CreatureType);
            // The scale is also written to the ZDO, so it can be restored when the object loads
            // again.
            if (look.Scale != 1f) { var s = Vector3.one * look.Scale; go.transform.localScale = s; zdo.Set("u5_scale", s); }
            // Dressing must be written to the ZDO before Init, which runs after it.
            Dress(zdo, b.Location, npc);
            go.GetComponent<TownNpc>().Init();
            // spawned counts every townsperson instantiated, in any mode.
            if (mode == ZoneSystem.SpawnMode.Ghost) { spawnedObjects.Add(go); ZNetView.FinishGhostInit(); }
            spawned++;
        }
        Plugin.Log.LogInfo($"{b.Location.Name}: {spawned} townsfolk");
    }

    /// <summary>The town's first guard: the first existing person who is a guard or of creature type 12.</summary>
    public static SettlementNpc GuardOf(Location loc) => Plugin.U5.NpcsOf(loc).FirstOrDefault(n => n.Slot > 0 && n.Exists && (n.IsGuard || n.CreatureType == 12));

    /// <summary>Sends <paramref name="count"/> guards into the town over an edge cell, on fight duty.
    /// `from` is the town whose guard they are; it defaults to this town.</summary>
    public static void SpawnReinforcements(Settlements.Built b, int edgeCell, int count, Settlements.Built from = null)
    {
        var prefab = ZNetScene.instance.GetPrefab(PrefabName);
        from ??= b;
        var guard = GuardOf(from.Location);
        var related = Plugin.U5.NpcsOf(b.Location).FirstOrDefault(n => n.Slot > 0 && n.Exists);
        // Nothing is spawned unless both a guard record and a resident of this town exist.
        if (prefab == null || guard is null || related is null) return;
        var (ox, oy, oz) = b.Plan.TilePos(0, edgeCell);
        for (int i = 0; i < count; i++)
        {
            var go = UnityEngine.Object.Instantiate(prefab,
                b.Origin + new Vector3(ox + (i % 3 - 1) * 0.8f, oy + 0.05f, oz + i / 3 * 0.8f), Quaternion.identity);
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.Set(LocKey, b.Location.Number);
            // SlotKey must name a record in this town. A guard from another town takes the slot of
            // this town's first existing resident. FromKey and FromSlotKey keep the guard's real
            // origin.
            zdo.Set(SlotKey, from == b ? guard.Slot : related.Slot);
            zdo.Set(FloorKey, 0);
            zdo.Set(TempKey, true);
            zdo.Set(FromKey, from.Location.Number);
            zdo.Set(FromSlotKey, guard.Slot);
            Dress(zdo, from.Location, guard);
            var person = go.GetComponent<TownNpc>();
            person.Init();
            // Duty is set after Init, so it is not left at whatever Init assigns.
            person.Duty = Duty.Fight;
        }
    }

    /// <summary>One of the town's guards crewing a ballista, or on arrest duty when there is none.</summary>
    public static TownNpc SpawnCrew(Settlements.Built b, Vector3 at, float yaw, TownBallista ballista)
    {
        var prefab = ZNetScene.instance.GetPrefab(PrefabName);
        var guard = GuardOf(b.Location);
        if (prefab == null || guard is null) return null;
        var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0, yaw, 0));
        var zdo = go.GetComponent<ZNetView>().GetZDO();
        zdo.Set(LocKey, b.Location.Number);
        zdo.Set(SlotKey, guard.Slot);
        // The floor is the height above the town origin divided by the storey height, rounded and
        // clamped at 0. For example, 7.2 above with a storey of 3 gives floor 2.
        zdo.Set(FloorKey, Mathf.Max(0, Mathf.RoundToInt((at.y - b.Origin.y) / b.Plan.Storey)));
        zdo.Set(TempKey, true);
        zdo.Set(FromKey, b.Location.Number); zdo.Set(FromSlotKey, guard.Slot);
        Dress(zdo, b.Location, guard);
        var person = go.GetComponent<TownNpc>();
        person.Init();
        // A crew member without a ballista is put on arrest duty instead.
        if (ballista != null) person.Crew(ballista); else person.Duty = Duty.Arrest;
        var poof = ZNetScene.instance.GetPrefab("fx_summon_spirit_spawn");
        if (poof != null) UnityEngine.Object.Instantiate(poof, at, Quaternion.identity);
        return person;
    }

    /// <summary>Deterministic from (location, slot), so the same person looks the same whoever draws him.</summary>
    private static uint Seed(Location loc, SettlementNpc npc)
        => unchecked((uint)(loc.Number * 7919 + npc.Slot * 104729) * 2654435761u);
    /// <summary>
    /// The salt is multiplied by a constant and XORed into the seed, so each salt draws an
    /// independent value from the same seed. The low 8 bits are shifted out before the modulo. The
    /// count must be positive.
    /// </summary>
    private static int Pick(uint h, int count, int salt)
        => (int)(unchecked((h ^ (uint)salt * 0x9E3779B9u) >> 8) % (uint)count);

    /// <summary>The dice behind the build: two models, five skins, seven hair colors, a hairstyle always,
    /// and a beard on one male in two.</summary>
    private static void Dress(ZDO zdo, Location loc, SettlementNpc npc)
    {
        uint seed = Seed(loc, npc);
        // Outfit repeats this draw with the same salt 1. That keeps the clothes (dress or tunic)
        // matching the body model chosen here.
        int model = Pick(seed, 2, 1);
        zdo.Set(ZDOVars.s_modelIndex, model);
        zdo.Set(ZDOVars.s_skinColor, Skins[Pick(seed, Skins.Length, 2)]);
        zdo.Set(ZDOVars.s_hairColor, Hairs[Pick(seed, Hairs.Length, 3)]);
        zdo.Set(ZDOVars.s_hairItem, ("Hair" + (1 + Pick(seed, 20, 4))).GetStableHashCode());
        // A beard is drawn only for model 0, on half of those. Every other person gets the beard
        // cleared and marked absent, so no stale beard value is left behind.
        if (model == 0 && Pick(seed, 2, 5) == 0)
        {
            zdo.Set(ZDOVars.s_beardItem, ("Beard" + (1 + Pick(seed, 20, 6))).GetStableHashCode());
        }
        else { zdo.Set(ZDOVars.s_beardItem, 0); zdo.Set(ZDOVars.s_noBeard, true); }
    }

    /// <summary>A prisoner: each of the person's three scheduled places lies on a cell the town plan marks.</summary>
    public static bool Prisoner(Location loc, SettlementNpc npc)
    {
        // A missing location, settlement or plan counts as not a prisoner.
        var plan = loc is null ? null : Settlements.Get(loc.Number)?.Plan;
        if (plan is null || npc?.Schedule is null) return false;
        var sched = npc.Schedule;
        // All three scheduled places must lie on marked cells. One unmarked place, or a floor
        // without cells, is enough to rule it out.
        for (int i = 0; i < 3; i++)
            if (!(plan.Cells.TryGetValue(sched.Z[i], out var flags) && flags[sched.Y[i] * SettlementPlan.Size + sched.X[i]])) return false;
        return true;
    }

    /// <summary>A person's clothes: rags for a prisoner, otherwise the outfit of his look, with work clothes
    /// and the red beaded tunic drawn as a tunic, dress or hat by the person's seed.</summary>
    public static List<string> Outfit(Location loc, SettlementNpc npc)
    {
        // A prisoner wears rags whatever his look says.
        if (Prisoner(loc, npc)) return new() { "ArmorRagsChest", "ArmorRagsLegs" };
        var look = LookOf(npc.CreatureType);
        uint seed = Seed(loc, npc);
        int model = Pick(seed, 2, 1);
        var outfit = new List<string>();
        // A look whose base is not human always wears work clothes and ignores its listed outfit.
        foreach (var item in look.Base == "human" ? look.Outfit : new[] { "hildir:work-clothes" })
        {
            // Dress and tunic share salt 7, so the style number does not depend on the model. A
            // hat is added on one seed in three.
            if (item == "hildir:work-clothes") { outfit.Add(model == 1 ? "ArmorDress" + (1 + Pick(seed, 10, 7)) : "ArmorTunic" + (1 + Pick(seed, 10, 7))); if (Pick(seed, 3, 8) == 0) outfit.Add("HelmetHat" + (1 + Pick(seed, 10, 9))); }
            else if (item == "hildir:beaded-tunic-red") outfit.Add("ArmorTunic" + (1 + Pick(seed, 10, 10)));
            else outfit.Add(item);
        }
        return outfit;
    }

    private static readonly Vector3[] Skins =
    {
        new Vector3(1f, 1f, 1f), new Vector3(0.9f, 0.82f, 0.75f), new Vector3(0.75f, 0.62f, 0.5f),
        new Vector3(0.55f, 0.42f, 0.32f), new Vector3(0.38f, 0.28f, 0.20f),
    };
    private static readonly Vector3[] Hairs =
    {
        new Vector3(0.15f, 0.1f, 0.07f), new Vector3(0.35f, 0.22f, 0.12f), new Vector3(0.6f, 0.45f, 0.25f),
        new Vector3(0.85f, 0.7f, 0.45f), new Vector3(0.5f, 0.2f, 0.1f), new Vector3(0.6f, 0.6f, 0.6f),
        new Vector3(0.05f, 0.05f, 0.05f),
    };
}
