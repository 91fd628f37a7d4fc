using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;

namespace Bretaheim.WorldGen;

/// <summary>
/// The Ultima V dungeons: their entrances, the words of power that open and seal them, and
/// moving about inside.
/// </summary>
public static class Dungeons
{
    /// <summary>The entrance prefab.</summary>
    public const string EntrancePrefab = "u5_dungeon_entrance";

    /// <summary>
    /// The entrance stores its dungeon as d + 1, so 0 can stand for no dungeon.
    /// </summary>
    public const string DungeonKey = "u5_dng";     // 1..8 on an entrance
    public const string OpenKey = "u5_dng_open";
    public const string CellsKey = "u5_dng_cells";
    public const string RoomsKey = "u5_dng_rooms";
    public const string TilesKey = "u5_dng_tiles";
    public const string UsedKey = "u5_dng_used";
    public const string DoorsKey = "u5_dng_doors";
    public const string RevKey = "u5_dng_rev";
    public const string InitKey = "u5_dng_init";

    /// <summary>Tags of a room's pieces and of what wanders in a dungeon.</summary>
    public const string RoomTag = "u5_dng_room";
    public const string WanderTag = "u5_dng_wander";

    /// <summary>How far from an entrance a word of power is heard.</summary>
    public const float YellRange = 32f;

    // strings of the game's data
    public const int SUttered = 17623;
    public const int SNoEffect = 17652;
    public const int SUp = 27764;
    public const int SDown = 27756;
    public const int SExitTo = 27780;
    public const int SBritannia = 27804;
    public const int SUnderworld = 27790;
    public const int SWithWhat = 27862;
    public const int SEnteringRoom = 11352;

    private static DataOvl Ovl => Plugin.U5.Ovl;

    public static DungeonPlanner Planner
    {
        get
        {
            if (planner != null)
            {
                return planner;
            }

            // Built on first use and kept; town tiles already read by Settlements are reused
            // instead of read again.
            var dir = Path.Combine(Plugin.PluginDirectory, "mappings");
            var tiles = Settlements.Tiles ?? TownTiles.Parse(File.ReadAllText(Path.Combine(dir, "town_tiles.json")));
            var geometry = PieceGeometry.Parse(File.ReadAllText(Path.Combine(dir, "piece_geometry.json")));
            return planner = new DungeonPlanner(Plugin.U5, tiles, geometry);
        }
    }

    private static DungeonPlanner planner;

    /// <summary>The centre of a dungeon on our map, INSIDE the shape it is believed to sit on
    /// (Britannia or the Underworld), or null.</summary>
    public static Vector2? Centre(int d)
    {
        // Only dungeons 0 to 7 exist.
        if (Britannia.Active == null || d < 0 || d >= DungeonInfo.Count)
        {
            return null;
        }

        var loc = Plugin.U5.Location(DungeonInfo.Location(d));
        // A dungeon in the Underworld is null until that shape is made.
        var land = loc.InUnderworld ? Britannia.Under : Britannia.Active;
        if (land == null)
        {
            return null;
        }

        land.TileCentre(loc.X, loc.Y, out var x, out var z);
        return new Vector2(x, z);
    }

    /// <summary>Where the way down off a dungeon's last level comes out; null until it is set.</summary>
    public static Func<int, Vector3?> UnderworldExit;

    private static bool doomMirrorFound;
    private static Vector3? doomMirror;

    /// <summary>Where Doom's mirror stands: the first room 15 found in Doom's map, searched once.</summary>
    private static Vector3? DoomMirror()
    {
        // Doom is dungeon 7; without its centre there is nothing to place the mirror by.
        if (Britannia.Active == null || Plugin.U5 == null || !Centre(7).HasValue)
        {
            return null;
        }
        if (doomMirrorFound)
        {
            return doomMirror;
        }

        // A failed search also counts, so a map without the room warns only once.
        doomMirrorFound = true; // once either way, never re-searched
        for (var level = 0; level < DungeonInfo.Levels; level++)
        {
            for (var i = 0; i < 64; i++)
            {
                // i runs over an 8 by 8 grid of cells: column i % 8, row i / 8.
                var c = Plugin.U5.Dungeons.Cell(7, level, i % DungeonLevelPlan.Cells, i / DungeonLevelPlan.Cells);
                // The high nibble holds the cell's kind; only kinds 0xF0 and 0xA0 count as rooms
                // here.
                int t = c.Raw & 0xF0;
                if ((t == 0xF0 || t == 0xA0) && c.Room == 15)
                {
                    // Cells are 11 apart; +5 and +1 put the point inside the cell, e.g. cell 9 is
                    // at (16, 12).
                    doomMirror = World(7, level,
                        (i % DungeonLevelPlan.Cells) * DungeonLevelPlan.CellTiles + 5, (i / DungeonLevelPlan.Cells) * DungeonLevelPlan.CellTiles + 1);
                    Plugin.Log.LogInfo($"Doom's mirror: level {level}, cell {i}, at {doomMirror}");
                    return doomMirror;
                }
            }
        }

        Plugin.Log.LogWarning("Doom's mirror: no room 15 in Doom's map");
        return null;
    }

    /// <summary>The height of the first level's floor; each level lies 8 below the one above.</summary>
    public const float BaseY = 5000f; // far above Valheim's terrain

    /// <summary>
    /// Level 0 is at 5000 and level 7 at 4944.
    /// </summary>
    public static float LevelY(int level) => BaseY - level * 8f;

    /// <summary>A point of a level in world coordinates, plus height above that level's floor.</summary>
    public static Vector3 World(int d, int level, double u, double v, float up = 0f)
    {
        // A dungeon with no centre falls back to the world origin.
        var c = Centre(d) ?? Vector2.zero;
        var (x, z) = DungeonLevelPlan.Local(u, v);
        return new Vector3(c.x + x, LevelY(level) + up, c.y + z);
    }

    /// <summary>Which cave, level and point a world position is in.</summary>
    public static bool Inside(Vector3 p, out int d, out int level, out double u, out double v)
    {
        d = level = -1;
        u = v = 0;
        // Accepts heights from 4940 (4 below the last floor) up to 5008 (8 above the first).
        if (p.y < LevelY(7) - 4f || p.y > BaseY + 8f)
        {
            return false; // above or below the cave's levels
        }

        // nothing else in the game comes near the cave's height, so the offset alone decides
        const float reach = 114f;
        // The first dungeon whose square of 114 around its centre holds the point wins.
        for (var i = 0; i < DungeonInfo.Count; i++)
        {
            var c = Centre(i);
            if (c == null || Mathf.Abs(p.x - c.Value.x) > reach || Mathf.Abs(p.z - c.Value.y) > reach)
            {
                continue;
            }

            d = i;
            // The 0.01 keeps a player standing on a floor in that floor's level: y 4992 gives
            // level 1, not 2.
            level = Mathf.Clamp(Mathf.CeilToInt(((BaseY - p.y) - 0.01f) / 8f), 0, 7);
            (u, v) = DungeonLevelPlan.TileAtLocal(p.x - c.Value.x, p.z - c.Value.y);
            return true;
        }

        return false;
    }

    /// <summary>Where someone stands near a spot: the nearest free floor within ten tiles in
    /// that spot's cell, or the spot itself if there is none.</summary>
    public static (int u, int v) Stand(DungeonLevelPlan plan, int u, int v, bool besides = false)
    {
        // Only tiles in the spot's own cell count, so nobody is moved through a wall into the next
        // cell.
        var cell = DungeonLevelPlan.CellOf(u, v, out int cu, out int cv);
        var best = (u, v);
        var bestDist = int.MaxValue;
        for (var dv = -10; dv <= 10; dv++)
        {
            for (var d = -10; d <= 10; d++)
            {
                var x = u + d;
                var y = v + dv;
                if (DungeonLevelPlan.CellOf(x, y, out var _, out var __) != cell)
                {
                    continue;
                }
                // someone wanting to be beside the spot is never put on it
                if (besides && d == 0 && dv == 0)
                {
                    continue;
                }
                // Walls, doors, ladders and lava are never stood on.
                switch (plan.ClassAt(x, y))
                {
                    case DTile.Solid:
                    case DTile.Door:
                    case DTile.Ladder:
                    case DTile.Lava:
                        continue;
                }
                if (plan.FloorHole(x, y))
                {
                    continue;
                }
                // Squared distance is enough to compare; on a tie the first found, top row first,
                // stays.
                var dist = d * d + dv * dv;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = (x, y);
                }
            }
        }
        return best;
    }

    public static string Name(int d) => Plugin.U5.Location(DungeonInfo.Location(d)).Name;

    // ---------------------------------------------------------------------
    // Registration: the entrance's prefab, waiting until the prefabs are ours to edit.
    // ---------------------------------------------------------------------

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    private static void Create()
    {
        // Unhooks itself so the prefab is made only once.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;

        var parent = new GameObject("Bretaheim_Dungeons");
        // The inactive parent keeps the template from appearing in the scene.
        parent.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(parent);

        var go = new GameObject(EntrancePrefab);
        go.transform.SetParent(parent.transform, false);
        go.layer = LayerMask.NameToLayer("piece");
        // Persistent so that the entrance's stored data is saved with the world.
        go.AddComponent<ZNetView>().m_persistent = true;
        var col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(5f, 4f, 1f);
        col.center = new Vector3(0f, 2f, 0.4f);
        go.AddComponent<DungeonEntrance>();

        PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
    }

    public static void Install(Harmony harmony)
    {
        // The spell code is handed these callbacks here, so it does not reach into this class.
        SpellEffects.InDungeon = p => Inside(p, out _, out _, out _, out _);
        Endgame.DoomMirror = DoomMirror;
        SpellEffects.DungeonLadder = (player, dir) =>
        {
            if (!Inside(player.transform.position, out var d, out var level, out var u, out var v))
            {
                return false;
            }
            Climb(player, d, level, (int)u, (int)v, dir, grapple: false);
            return true;
        };

        // entrances are placed after the game places a zone's locations
        clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
        var place = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations));
        if (place != null && clearAreaType != null)
        {
            harmony.Patch(place, postfix: new HarmonyMethod(typeof(Dungeons), nameof(PlaceLocations_Postfix)));
        }
        else
        {
            Plugin.Log.LogError("Dungeons: ZoneSystem.PlaceLocations/ClearArea not found; no entrances");
        }

        // a word of power is heard in what the local player says in chat
        var send = AccessTools.Method(typeof(Chat), nameof(Chat.SendText));
        if (send != null)
        {
            harmony.Patch(send, prefix: new HarmonyMethod(typeof(Dungeons), nameof(SendText_Prefix)));
        }
        else
        {
            Plugin.Log.LogWarning("Dungeons: Chat.SendText not found; words of power are not heard");
        }
    }

    private static Type clearAreaType;

    private static void PlaceLocations_Postfix(Vector2s zoneID, IList clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
    {
        // Only these two modes place objects in a zone.
        if (Britannia.Active == null || mode is not (ZoneSystem.SpawnMode.Full or ZoneSystem.SpawnMode.Ghost))
        {
            return;
        }

        for (var d = 0; d < DungeonInfo.Count; d++)
        {
            var centre = Centre(d);
            if (centre == null)
            {
                continue;
            }
            var deep = Plugin.U5.Location(DungeonInfo.Location(d)).InUnderworld;
            PlaceEntrance(zoneID, clearAreas, mode, spawnedObjects, d,
                deep ? Britannia.Under : Britannia.Active, centre.Value, false);
        }
    }

    /// <summary>Places a dungeon's entrance on the ground of <paramref name="shape"/> at
    /// <paramref name="c"/> if that lies in this zone, facing where the land is lowest;
    /// <paramref name="below"/> marks an entrance coming up from below.</summary>
    public static void PlaceEntrance(Vector2s zoneID, IList clearAreas, ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects,
        int d, BritanniaShape shape, Vector2 c, bool below)
    {

        // The entrance sits 30 above the shape's height, matching the ground raised by the same 30
        // in Exit.
        var at = new Vector3(c.x, Britannia.SeaLevel + shape.Height(c.x, c.y), c.y);
        // Every zone calls this for every dungeon; only the zone that holds the site places the
        // entrance.
        if (ZoneSystem.GetZone(at) != zoneID)
        {
            return;
        }
        // Keeps other locations at least 14 away from the entrance.
        clearAreas.Add(Activator.CreateInstance(clearAreaType, at, 14f));

        // the front faces the side where the land is lowest twelve away from the site
        var heading = 0f;
        var lowest = float.MaxValue;
        // Tests the eight compass points, 45 degrees apart, twelve away; on a tie the first,
        // north, is kept.
        for (var k = 0; k < 8; k++)
        {
            var a = k * 45f * Mathf.Deg2Rad;
            var h = shape.Height(at.x + Mathf.Sin(a) * 12f, at.z + Mathf.Cos(a) * 12f);
            if (h < lowest)
            {
                lowest = h;
                heading = k * 45f;
            }
        }

        var prefab = ZNetScene.instance?.GetPrefab(EntrancePrefab);
        if (prefab == null)
        {
            Plugin.Log.LogError("Dungeons: no entrance prefab");
            return;
        }

        // In ghost mode the object is made without a network view of its own and handed back
        // through spawnedObjects.
        if (mode == ZoneSystem.SpawnMode.Ghost)
        {
            ZNetView.StartGhostInit();
        }

        var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0, heading, 0));
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
        {
            // Stored as d + 1, the rule DungeonKey keeps.
            zdo.Set(DungeonKey, d + 1);
            if (below)
            {
                zdo.Set(Underworld.BelowKey, true);
            }
            else
            {
                // Entrances from below carry no open state; the rest start as the game's opening
                // state says.
                zdo.Set(OpenKey, Plugin.U5.InitialGame.DungeonOpen(d));
            }
        }

        if (mode == ZoneSystem.SpawnMode.Ghost)
        {
            spawnedObjects.Add(go);
            ZNetView.FinishGhostInit();
        }

        Plugin.Log.LogInfo($"Dungeon entrance of {Name(d)}{(below ? " (from the Underworld)" : "")} placed at {at} facing {heading}°");
    }

    /// <summary>Hears a word of power in what the local player says.</summary>
    private static void SendText_Prefix(Talker.Type type, string text)
    {
        try
        {
            // A failed yell is logged rather than thrown, so chat sending goes on.
            Yell(Player.m_localPlayer, text);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Dungeons: yell: {e}");
        }
    }

    /// <summary>Opens or seals the nearest entrance in range when <paramref name="player"/>
    /// says its dungeon's word of power in <paramref name="text"/>.</summary>
    public static void Yell(Player player, string text)
    {
        if (player == null || Britannia.Active == null || Plugin.U5 == null)
        {
            return;
        }

        var d = DungeonInfo.WordIn(Ovl, text);
        if (d < 0)
        {
            return;
        }

        // The uttered line is shown whether or not the word opens anything.
        var signed = Ovl.CStr(SUttered).Trim();
        GameCamera.instance?.AddShake(player.transform.position, 30f, 2f, false);

        var at = player.transform.position;
        // Indoors no entrance hears the word; otherwise only the nearest one within range does.
        var here = player.InInterior() ? null
            : DungeonEntrance.All.Where(e => e != null && e.Valid && Horizontal(e.transform.position, at) <= YellRange)
                .OrderBy(e => Horizontal(e.transform.position, at)).FirstOrDefault();

        if (here == null)
        {
            player.Message(MessageHud.MessageType.Center, $"{signed}\n{Ovl.CStr(SNoEffect).Trim()}");
            return;
        }

        player.Message(MessageHud.MessageType.Center, signed);
        // The wrong word at an entrance shows the line but does nothing.
        if (here.D != d)
        {
            return;
        }

        // Each right word flips the state: open to sealed, sealed to open.
        here.SetOpen(!here.Open);
        Plugin.Log.LogInfo($"{player.GetPlayerName()} said {Ovl.WordsOfPower[d]}: {Name(d)} is {(here.Open ? "open" : "sealed")}");
    }

    private static float Horizontal(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // ---------------------------------------------------------------------
    // Walking about
    // ---------------------------------------------------------------------

    /// <summary>Takes a player in at an entrance, onto the first level.</summary>
    public static void Enter(Player player, DungeonEntrance e)
    {
        var d = e.D;
        var plan = DungeonRunner.EnsureBuilt(d, 0);
        if (plan == null)
        {
            return;
        }
        // Prepare is called only after the first level is built, and only if it was.
        e.Prepare();
        var (cu, cv) = DungeonLevelPlan.CellCentre(9);
        // Arrives beside the centre of cell 9, not on it.
        var (u, v) = Stand(plan, cu, cv, besides: true);
        var world = World(d, 0, u, v, up: 0.3f);
        // If the teleport is refused, no message is shown.
        if (!player.TeleportTo(world, Quaternion.Euler(0, 90f, 0), false))
        {
            return;
        }
        player.Message(MessageHud.MessageType.Center, Name(d));
        Plugin.Log.LogInfo($"{player.GetPlayerName()} enters {Name(d)} at {world}");
    }

    /// <summary>Comes back out where the entrance stands, facing the way it faces.</summary>
    public static void Exit(Player player, int d)
    {
        var entrance = DungeonEntrance.Get(d);
        Vector3 at;
        Quaternion to;
        if (entrance != null)
        {
            at = entrance.Front;
            to = entrance.transform.rotation;
        }
        else
        {
            // with no entrance at hand, the ground above the dungeon's centre
            var p = Centre(d) ?? Vector2.zero;
            at = new Vector3(p.x, Britannia.SeaLevel + Britannia.ShapeAt(p.x, p.y).Height(p.x, p.y) + 0.5f, p.y);
            to = player.transform.rotation;
        }
        player.TeleportTo(at, to, false);
        var deep = Plugin.U5.Location(DungeonInfo.Location(d)).InUnderworld;
        player.Message(MessageHud.MessageType.Center,
            $"{Ovl.CStr(SExitTo).Trim()} {Ovl.CStr(deep ? SUnderworld : SBritannia).Trim()}");
    }

    /// <summary>Up or down a ladder, or a climb with a grapple: up out of the first level is
    /// the way out; down off the last is to the Underworld, once that is set.</summary>
    public static void Climb(Player player, int d, int level, int u, int v, int dir, bool grapple)
    {
        if (grapple && !HasGrapple(player))
        {
            // The game's line is shown without its Klimb- prefix.
            player.Message(MessageHud.MessageType.Center, $"{Ovl.CStr(SWithWhat).Replace("Klimb-", "").Trim()}");
            return;
        }
        player.Message(MessageHud.MessageType.Center, $"{Ovl.CStr(dir < 0 ? SUp : SDown).Trim()}");
        // Up from the first level leads outside.
        if (dir < 0 && level == 0)
        {
            Exit(player, d);
            return;
        }

        if (dir > 0 && level == 7)
        {
            // below the last level lies the Underworld, once that is set
            var going = UnderworldExit?.Invoke(d);
            if (going == null)
            {
                player.Message(MessageHud.MessageType.Center, $"{Ovl.CStr(SExitTo).Trim()} {Ovl.CStr(SUnderworld).Trim()}\n(not yet)");
                return;
            }
            player.TeleportTo(going.Value, player.transform.rotation, true);
            return;
        }

        // dir is -1 for up and +1 for down.
        var to = level + dir;
        var plan = DungeonRunner.EnsureBuilt(d, to);
        if (plan == null)
        {
            return;
        }
        var (standU, standV) = Stand(plan, u, v, besides: true); // arrives beside the opening, not on it
        Move(player, World(d, to, standU, standV, up: 0.2f));
    }

    public static void Move(Player player, Vector3 to)
    {
        var body = player.GetComponent<Rigidbody>();
        player.transform.position = to;
        if (body != null)
        {
            body.position = to;
            // Clearing velocity stops a fall carried over into the new level.
            body.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>Whether a grapple is in the player's inventory.</summary>
    private static bool HasGrapple(Player player)
    {
        var inv = player.GetInventory();
        if (inv == null)
        {
            return false;
        }

        var prefabs = UltimaItems.Map.Prefabs(new Loot(LootKind.Grapple, 0, 1)).Select(x => x.Item1).ToHashSet();
        return inv.GetAllItems().Any(i => i.m_dropPrefab != null && prefabs.Contains(i.m_dropPrefab.name));
    }

    /// <summary>Hurts a player by ten per point of damage, as fire or as plain damage, with
    /// poison if asked.</summary>
    public static void Hurt(Player p, int damage, bool poison = false, bool fire = false)
    {
        var hit = new HitData
        {
            m_point = p.GetCenterPoint(),
            m_dir = Vector3.down,
        };
        if (fire)
        {
            hit.m_damage.m_fire = damage * 10f;
        }
        else
        {
            hit.m_damage.m_damage = damage * 10f;
        }

        if (poison)
        {
            // Poison is a fixed 10, whatever the damage.
            hit.m_damage.m_poison = 10f;
        }

        p.Damage(hit);
    }

    /// <summary>A number from 1 to 8, equally likely.</summary>
    public static int Roll8() => random.Next(1, 9);

    /// <summary>
    /// Shared by every roll; Next's upper bound is exclusive, hence 9 in Roll8.
    /// </summary>
    private static readonly System.Random random = new();
}
