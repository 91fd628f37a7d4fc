using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;
using static Bretaheim.WorldGen.Core.DungeonLevelPlan;

namespace Bretaheim.WorldGen;

/// <summary>
/// The playable half of the dungeons. Each entrance's packed level bytes are live world state. Handled here: room
/// fill on entry, room clear when the monsters are gone, refilling cleared rooms once nobody is in them, fire,
/// fields, wind walls and fall pits, level arrival with its wandering monster, the Underworld exit teleport,
/// edge wrapping and darkness. Levels near a player are built and kept until nobody has wanted them for a while.
/// </summary>
public class DungeonRunner : MonoBehaviour
{
    private const byte RoomUnfilled = 0, RoomFilled = 1, RoomPassable = 2, RoomCleared = 3;

    private static DungeonRunner instance;
    private static readonly System.Random random = new();
    private static DataOvl Ovl => Plugin.U5!.Ovl;

    private readonly Dictionary<(int d, int level), DungeonLevelBuild> built = new();
    private readonly Dictionary<(int, int), float> lastWanted = new();
    private readonly Dictionary<int, float> roomSpawned = new();
    private float nextScan;
    private float nextRooms;
    private float nextHazard;
    private int lastD = -1, lastLevel = -1, lastCell = -1;
    private Vector3 lastSafe;
    private bool forcedEnv;

    private void Awake() => instance = this;

    /// <summary>Marks the level wanted and builds its plan now if it isn't built yet or its entrance changed.</summary>
    public static DungeonLevelPlan? EnsureBuilt(int d, int level)
    {
        if (instance == null) return null;
        var entrance = DungeonEntrance.Get(d);
        if (entrance == null) { Plugin.Log.LogWarning($"Dungeon {d}: entrance not loaded"); return null; }
        instance.lastWanted[(d, level)] = Time.time;
        // A changed entrance Revision means the packed level bytes were rewritten, so the old
        // build is destroyed and replaced, not reused.
        if (!instance.built.TryGetValue((d, level), out var build) || build.Revision != entrance.Revision)
        {
            build?.Destroy();
            instance.built[(d, level)] = build = new DungeonLevelBuild(d, level, entrance);
        }
        return build.Plan;
    }

    /// <summary>Fills a room on this client right away.</summary>
    public static void FillRoomNow(int d, int level, int cell)
    {
        var entrance = DungeonEntrance.Get(d);
        // Cells are packed 64 per level (8 by 8), so level 2 cell 10 is byte 138. The low nibble
        // of a room cell is its room number.
        var b = entrance.Cells[level * 64 + cell];
        instance.FillRoom(entrance, d, level, cell, b & 15);
    }

    /// <summary>Re-checks the rooms of a dungeon on this client.</summary>
    public static void CheckRooms(int d)
    {
        var entrance = DungeonEntrance.Get(d);
        if (entrance != null) instance.Rooms(entrance, d);
    }

    public static DungeonLevelBuild? Built(int d, int level) =>
        instance != null && instance.built.TryGetValue((d, level), out var b) ? b : null;

    /// <summary>On arriving at a level, its wandering monster appears a few cells away, unless one from that
    /// level is still alive.</summary>
    public static void Arrived(int d, int level, Player player)
    {
        if (instance == null) return;
        // The tag is unique per dungeon and level (d * 8 + level + 1), so any live character
        // carrying it means this level's wanderer is still around and no second one appears.
        int tag = d * 8 + level + 1; // +1 so 0 still means "not wandering"
        foreach (var c in Character.GetAllCharacters())
            if (!c.IsDead() && c.GetComponent<ZNetView>()?.GetZDO()?.GetInt(Dungeons.WanderTag, 0) == tag) return;
        if (!instance.built.TryGetValue((d, level), out var b)) return;
        byte[] wanderers = DungeonInfo.Wanderers(Ovl);
        int type = wanderers[random.Next(wanderers.Length)];
        Dungeons.Inside(player.transform.position, out _, out _, out double here_u, out double here_v);
        int here = CellOf((int)Math.Round(here_u), (int)Math.Round(here_v), out _, out _);
        // A cell is free when its high nibble is zero. Cells whose Manhattan distance from the
        // player's cell is below 2 are excluded, so the wanderer never spawns on or beside the
        // player.
        var free = Enumerable.Range(0, 64).Where(i => (b.Plan.CellByIndex(i) & 0xF0) == 0
                                                      && !(Math.Abs(i % DungeonLevelPlan.Cells - here % DungeonLevelPlan.Cells) + Math.Abs(i / DungeonLevelPlan.Cells - here / DungeonLevelPlan.Cells) < 2)).ToList();
        if (free.Count == 0) return; // nowhere free that isn't next to the player
        var (x, y) = CellCentre(free[random.Next(free.Count)]);
        var monster = UltimaCreatures.Spawn(type, Dungeons.World(d, level, x, y, 0.5f));
        monster?.GetComponent<ZNetView>()?.GetZDO()?.Set(Dungeons.WanderTag, tag);
    }

    private void Update()
    {
        // Without an active world or loaded data, every build is torn down, so nothing outlives
        // the world it was made for.
        if (Britannia.Active == null || Plugin.U5 == null)
        {
            if (built.Count > 0)
            {
                foreach (var b in built.Values) b.Destroy();
                built.Clear();
            }
            return;
        }
        if (Time.time >= nextScan) { nextScan = Time.time + 0.5f; Scan(); }

        var player = Player.m_localPlayer;
        // Dead or teleporting players are skipped, so hazards and wrapping never act on a position
        // that is about to change.
        if (player == null || player.IsDead() || player.IsTeleporting()) return;

        bool inside = Dungeons.Inside(player.transform.position, out int d, out int level, out double u, out double v);
        Darkness(inside);
        if (!inside)
        {
            lastD = -1;
            return;
        }
        var entrance = DungeonEntrance.Get(d);
        // Hazards index built[(d, level)] directly, so they must not run until Scan or EnsureBuilt
        // has made this level.
        if (entrance == null || !built.ContainsKey((d, level))) return;

        // After a wrap the player's u and v are stale, so the rest of the frame is skipped and the
        // next frame works from the new position.
        if (Wrap(player, d, u, v)) return;

        int iu = (int)Math.Round(u), iv = (int)Math.Round(v);
        int cell = CellOf(iu, iv, out int lx, out int ly);
        // Changing dungeon or level resets lastCell, so the first cell on the new level always
        // counts as entered.
        if (d != lastD || level != lastLevel)
        {
            // Arrival only fires between levels of the same dungeon, since lastD is -1 after
            // coming in from outside.
            if (lastD == d && lastLevel >= 0) Arrived(d, level, player); // moved to another level of the same dungeon
            lastCell = -1;
        }
        // Entered is true on the first frame in any new cell. Fall pits, wind walls and room fill
        // rely on it to act once per entry, not every frame.
        bool entered = d != lastD || level != lastLevel || cell != lastCell;
        lastD = d;
        lastLevel = level;
        lastCell = cell;
        Hazards(player, entrance, d, level, cell, lx, ly, iu, iv, entered);

        if (Time.time >= nextRooms) { nextRooms = Time.time + 2f; Rooms(entrance, d); }
    }

    /// <summary>Build the plan wherever a player is near a level (themselves and every peer the server knows), and
    /// drop levels nobody has asked for in twenty seconds, building at most one level per scan.</summary>
    private void Scan()
    {
        var points = new List<Vector3>();
        if (Player.m_localPlayer != null) points.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance != null && ZNet.instance.IsServer())
            foreach (var peer in ZNet.instance.GetPeers()) points.Add(peer.m_refPos);

        foreach (var p in points)
        {
            // The level above and below are kept wanted too, so a fall or stair move lands on a
            // level that is usually built already.
            if (Dungeons.Inside(p, out int d, out int level, out _, out _))
                // the level a player is on plus the one above and below it
                for (int l = Math.Max(0, level - 1); l <= Math.Min(7, level + 1); l++)
                    lastWanted[(d, l)] = Time.time;
        }
        bool freed = false;
        // Keys are copied with ToList because entries are removed while iterating.
        foreach (var key in lastWanted.Keys.ToList())
        {
            var entrance = DungeonEntrance.Get(key.Item1);
            if (Time.time - lastWanted[key] > 20f || entrance == null)
            {
                if (built.TryGetValue(key, out var b)) { b.Destroy(); built.Remove(key); }
                lastWanted.Remove(key);
            }
            else if (built.TryGetValue(key, out var existing) && existing.Revision == entrance.Revision)
                existing.Refresh(entrance);
            else if (!freed) // at most one construction per scan
            {
                freed = true;
                existing?.Destroy();
                built[key] = new DungeonLevelBuild(key.Item1, key.Item2, entrance);
            }
        }
    }

    /// <summary>Inside a dungeon a dark environment is forced; leaving clears it.</summary>
    private void Darkness(bool inside)
    {
        if (EnvMan.instance == null) return;
        if (inside && !forcedEnv)
        {
            EnvMan.instance.SetForceEnvironment(DarkEnv());
            forcedEnv = true;
        }
        else if (!inside && forcedEnv)
        {
            // An empty name clears the forced environment.
            EnvMan.instance.SetForceEnvironment("");
            forcedEnv = false;
        }
    }

    private static string? darkEnv;

    /// <summary>The dark environment: "Crypt" itself, else anything crypt- or cave-named, else none.</summary>
    private static string DarkEnv()
    {
        // The lookup result is cached. An empty result is cached too, so the environment list is
        // searched only once.
        if (darkEnv != null) return darkEnv;
        var names = EnvMan.instance.m_environments.Select(s => s.m_name).ToList();
        darkEnv = names.FirstOrDefault(n => n == "Crypt")
                  ?? names.FirstOrDefault(n => n.Contains("Crypt"))
                  ?? names.FirstOrDefault(n => n.Contains("Cave"))
                  ?? "";
        Plugin.Log.LogInfo($"Dungeons: dark environment '{darkEnv}'");
        return darkEnv;
    }

    /// <summary>Past each edge of the level, the player is moved across to the opposite side.</summary>
    private static bool Wrap(Player player, int d, double u, double v)
    {
        // The shift is twice 88 units, one level width, so past one edge the player comes out just
        // inside the opposite edge. The v axis runs opposite to world z, so its signs are flipped.
        const float shift = 176f;
        var delta = Vector3.zero;
        if (u < -5.5) delta.x = shift;
        else if (u > 92.5) delta.x = -shift;
        if (v < -5.5) delta.z = -shift;
        else if (v > 92.5) delta.z = shift;
        if (delta == Vector3.zero) return false;
        Dungeons.Move(player, player.transform.position + delta);
        return true;
    }

    /// <summary>
    /// The hazards of the cell the player stands on: room cells fill their room, fire their triggers and apply
    /// lava and fields; hallway field cells apply their field; fall pits and wind walls act on entry.
    /// </summary>
    private void Hazards(Player player, DungeonEntrance e, int d, int level, int cell, int lx, int ly,
                         int tu, int tv, bool entered)
    {
        var state = e.Cells[level * 64 + cell];
        // The high nibble is the cell kind. 0xF0 is a room whose doors are closed and 0xA0 a room
        // that has been opened. The low nibble holds the room number.
        int t = state & 0xF0;
        var build = built[(d, level)];
        // damage that repeats while standing in it ticks every two seconds
        bool tick = Time.time >= nextHazard;
        if (tick) nextHazard = Time.time + 2f;

        if (t == 0xF0 || t == 0xA0)
        {
            if (entered)
            {
                player.Message(MessageHud.MessageType.TopLeft, Ovl.CStr(Dungeons.SEnteringRoom).Trim());
                // Only closed rooms fill, and only when the room is unfilled, so re-entering a
                // filled or cleared room spawns nothing.
                if (t == 0xF0 && e.RoomState(state & 15) == RoomUnfilled) FillRoom(e, d, level, cell, state & 15);
            }
            foreach (var trigger in DungeonInfo.Triggers(Dungeons.Planner.Room(d, state & 15)))
                if (trigger.X == lx && trigger.Y == ly && !e.UsedTriggers().Contains((level, cell, trigger.Index)))
                {
                    e.FireTrigger(level, cell, trigger);
                    Plugin.Log.LogInfo($"{Dungeons.Name(d)} level {level} room {state & 15}: trigger {trigger.Index} at ({trigger.X},{trigger.Y}) → {trigger.Tile:x2}");
                }
            if (build.Plan.ClassAt(tu, tv) == DTile.Lava && tick) Fire(player);
            bool onField = false;
            foreach (var f in build.Plan.Features)
                if (f.Kind == DFeatureKind.Field && f.U == Mod(tu, 88) && f.V == Mod(tv, 88))
                {
                    onField = true;
                    if (entered || tick) Field(player, e, level, cell, f.Value, hallway: false);
                }
            // A room cell off any field counts as safe ground, so the electric field pushback returns here.
            if (!onField) lastSafe = player.transform.position;
            return;
        }
        if (t == 0x80)
        {
            // Hallway fields act on entry and then on every tick while the player stands in them.
            if (entered || tick) Field(player, e, level, cell, state, hallway: true);
            return;
        }

        lastSafe = player.transform.position; // any other cell is safe ground to be put back onto
        if (!entered) return; // the rest only acts on entry

        if (state == 0x61 || state == 0x69) Fall(player, e, d, level, cell, state);
        else if (state == 0x62 || state == 0x6A)
        {
            player.Message(MessageHud.MessageType.Center,
                           Ovl.CStr(11719).Trim() + "\n" + Ovl.CStr(11731).Trim());
            Dungeons.Hurt(player, Dungeons.Roll8(), false, false);
            // The wind wall is cleared, keeping only bit 8, so it acts once.
            e.SetCell(level, cell, (byte)(state & 8));
        }
    }

    /// <summary>Fire hurts whether the player moves or stands still.</summary>
    private static void Fire(Player player)
    {
        player.Message(MessageHud.MessageType.TopLeft, Ovl.CStr(11711).Trim());
        Dungeons.Hurt(player, Dungeons.Roll8(), false, true);
    }

    /// <summary>The field's effect message, with a saving throw against dexterity for sleep and poison.</summary>
    private void Field(Player player, DungeonEntrance e, int level, int cell, byte value, bool hallway)
    {
        switch (DungeonInfo.Field(value))
        {
            case FieldKind.None: break;
            case FieldKind.Sleep:
                player.Message(MessageHud.MessageType.Center, Ovl.CStr(11603).Trim());
                // This is a saving throw. Roll 1 to 30, and the effect lands when dexterity is at
                // or below the roll, so dexterity 30 always resists.
                if (AvatarStats.Mine.Dexterity <= random.Next(1, 31)) player.Stagger(-player.transform.forward);
                // Only a hallway sleep field is used up on triggering. A room feature is not
                // changed.
                if (hallway) e.SetCell(level, cell, (byte)(value & 8));
                break;
            case FieldKind.Poison:
                player.Message(MessageHud.MessageType.Center, Ovl.CStr(11617).Trim());
                if (AvatarStats.Mine.Dexterity <= random.Next(1, 31)) Dungeons.Hurt(player, 0, true, false);
                break;
            case FieldKind.Fire: Fire(player); break;
            case FieldKind.Electric: // back onto safe ground, then hurt
                player.Message(MessageHud.MessageType.Center,
                               Ovl.CStr(11432).Trim() + " " + Ovl.CStr(11439).Trim());
                // The move back happens before the damage, so the player is outside the field when
                // hurt.
                Dungeons.Move(player, lastSafe);
                Dungeons.Hurt(player, Dungeons.Roll8(), false, false);
                break;
        }
    }

    /// <summary>
    /// A fall pit: the pit cell is cleared and the cell below marked, then the player drops to the same spot on the
    /// level below and is hurt. From the last level the fall leads to the Underworld exit.
    /// </summary>
    private void Fall(Player player, DungeonEntrance e, int d, int level, int cell, byte state)
    {
        player.Message(MessageHud.MessageType.Center, Ovl.CStr(11626).Trim() + "\n" + Ovl.CStr(11637).Trim());
        // The pit cell keeps its high bits and clears its low three, so this pit does not fire
        // again.
        var falling = new List<(int, byte)> { (level * 64 + cell, (byte)(state & 0xF8)) };
        // From level 7 there is no level below, so the fall leaves the dungeon instead.
        if (level == 7)
        {
            e.SetCells(falling);
            var exit = Dungeons.UnderworldExit?.Invoke(d);
            if (exit != null) player.TeleportTo(exit.Value, player.transform.rotation, distantTeleport: true);
            return;
        }
        var below = e.Cells[(level + 1) * 64 + cell];
        // The cell below is marked with bit 8 only when its value is under 0x90. Room and field
        // cells keep their state.
        if (below < 0x90) falling.Add(((level + 1) * 64 + cell, (byte)(below | 0x08)));
        e.SetCells(falling);
        var plan = EnsureBuilt(d, level + 1);
        if (plan == null) return;
        Dungeons.Inside(player.transform.position, out _, out _, out double here_u, out double here_v);
        // The player lands on the nearest standable spot at the same position on the new level,
        // raised by 1.5 so they drop onto the floor.
        var (x, y) = Dungeons.Stand(plan, (int)Math.Round(here_u), (int)Math.Round(here_v), false);
        var shaft = Dungeons.World(d, level + 1, x, y, 1.5f);
        Dungeons.Move(player, shaft);
        player.Message(MessageHud.MessageType.Center, Ovl.CStr(11649).Trim());
        Dungeons.Hurt(player, Dungeons.Roll8(), false, false);
    }

    /// <summary>
    /// Fills a room: marks it filled, spawns its monsters (tagged with the room) and its objects, chests as
    /// chests and other loot loose.
    /// </summary>
    private void FillRoom(DungeonEntrance e, int d, int level, int cell, int room)
    {
        e.SetRoomState(room, RoomFilled);
        // The fill time keeps Rooms from counting the room as cleared before its spawned monsters
        // show up.
        roomSpawned[d * 16 + room] = Time.time;
        var monsters = new List<RoomMonster>();
        var objects = new List<RoomObject>();
        DungeonInfo.RoomContents(Ovl, Dungeons.Planner.Room(d, room), level, random, monsters, objects);
        // Each cell spans 11 units, so cell 10 has its origin at (22, 11).
        int ox = cell % DungeonLevelPlan.Cells * DungeonLevelPlan.CellTiles, oy = cell / DungeonLevelPlan.Cells * DungeonLevelPlan.CellTiles;
        int spawned = 0;
        foreach (var m in monsters)
        {
            var monster = UltimaCreatures.Spawn(m.Type, Dungeons.World(d, level, ox + m.X, oy + m.Y, 0.3f));
            if (monster == null) continue;
            // The tag is offset by 1 so that the default 0 still means "no room".
            monster.GetComponent<ZNetView>()?.GetZDO()?.Set(Dungeons.RoomTag, d * 16 + room + 1);
            spawned++;
        }
        foreach (var o in objects)
        {
            var where = Dungeons.World(d, level, ox + o.X, oy + o.Y, 0.05f);
            if (o.Loot.Kind == LootKind.Chest)
                Treasure.SpawnChest(where, Quaternion.Euler(0f, random.Next(4) * 90f, 0f), o.Loot.Value);
            else if (o.Loot.Kind != LootKind.None)
                Treasure.SpawnLoot(where, o.Loot);
        }
        Plugin.Log.LogInfo($"{Dungeons.Name(d)} level {level} room {room}: {spawned}/{monsters.Count} monsters, " +
                           $"{objects.Count(o => o.Loot.Kind != LootKind.None)} objects");
    }

    /// <summary>
    /// Marks a filled room cleared once its monsters are dead (non-persistent rooms open their doors), lets
    /// persistent cleared rooms fill again once no player is in them, and resets changed rooms nobody stands in.
    /// Runs every two seconds, for the owner only.
    /// </summary>
    private void Rooms(DungeonEntrance e, int d)
    {
        // Only the owner of the entrance changes room state, so clients never race each other on
        // the same bytes.
        if (!e.IsOwner) return;
        var players = Player.GetAllPlayers().Where(p => !p.IsDead())
            .Select(p =>
            {
                bool inside = Dungeons.Inside(p.transform.position, out int pd, out int pl, out double pu, out double pv);
                int cell = inside
                    ? CellOf((int)Math.Round(pu), (int)Math.Round(pv), out _, out _)
                    : -1;
                return (here: inside && pd == d, level: pl, cell);
            })
            .Where(x => x.here).ToList();
        var cells = e.Cells;
        for (int room = 0; room < 16; room++)
        {
            var state = e.RoomState(room);
            int tag = d * 16 + room + 1;
            if (state == RoomFilled)
            {
                // For five seconds after filling, the room is not checked, because the new
                // monsters may not be listed yet.
                if (roomSpawned.TryGetValue(tag - 1, out var t) && Time.time - t < 5f) continue; // just filled
                if (!Character.GetAllCharacters().Any(c => !c.IsDead()
                        && c.GetComponent<ZNetView>()?.GetZDO()?.GetInt(Dungeons.RoomTag, 0) == tag))
                {
                    if (DungeonInfo.Persistent(Ovl, d, room)) e.SetRoomState(room, RoomCleared);
                    else
                    {
                        e.SetRoomState(room, RoomPassable);
                        // There are 512 cells, 8 levels by 64. Every closed cell of this room on
                        // any level becomes its opened form (0xF0+room to 0xA0+room).
                        var opened = Enumerable.Range(0, 512)
                                          .Where(i => cells[i] == 0xF0 + room)
                                          .Select(i => (i, state: (byte)(0xA0 + room))).ToList();
                        if (opened.Count > 0) e.SetCells(opened);
                    }
                    Plugin.Log.LogInfo($"{Dungeons.Name(d)} room {room} cleared");
                }
            }
            else if (state == RoomCleared && !players.Any(p => (cells[p.level * 64 + p.cell] & 0x0F) == room
                                                               && (cells[p.level * 64 + p.cell] & 0xF0) == 0xF0))
                e.SetRoomState(room, RoomUnfilled);
        }
        // Changed rooms are copied first because ResetRoom can change the set being enumerated.
        foreach (var (level, cell) in e.ChangedRooms().ToList())
            if (!players.Any(p => p.level == level && p.cell == cell))
                e.ResetRoom(level, cell);
    }
}
