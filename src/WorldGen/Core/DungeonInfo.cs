using System;
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// The eight dungeons and the contents the engine pours into each room when
/// someone walks in.
///
/// Dungeon n is world location 33+n, and rooms of dungeon n use that
/// dungeon's own set of sixteen: dungeon 0 set 0, dungeon k set k-1.
/// </summary>
public static class DungeonInfo
{
    public const int Count = 8;

    public const int Levels = 8;

    /// <summary>World location of dungeon 0.</summary>
    public const int FirstLocation = 33;

    public const int StartLevel = 0;
    public const int StartX = 1, StartY = 1;

    /// <summary>Rooms flagged persistent — caches whose contents don't respawn.</summary>
    private const int PersistentRooms = 14394;
    private const int PersistentCount = 14400;

    /// <summary>Quantity range and base per object type.</summary>
    private const int QtyRange = 14399;
    private const int QtyBase = 14413;

    /// <summary>What the room's random monster slots type as.</summary>
    private const int RandomRoomTypes = 14430;

    /// <summary>The wandering-monster types.</summary>
    private const int WanderingTypes = 5948;

    private const int GroupSize = 5058;

    public static int Location(int dungeon) => FirstLocation + dungeon;

    /// <summary>Which room set a dungeon's rooms are drawn from.</summary>
    public static int RoomSet(int dungeon) => dungeon == 0 ? 0 : dungeon - 1;

    /// <summary>
    /// The index of a specific room: set times sixteen, plus the room's own
    /// number.
    /// </summary>
    public static int RoomIndex(int dungeon, int room) => RoomSet(dungeon) * 16 + (room & 15);

    /// <summary>The three building styles.</summary>
    public static DungeonStyle Style(int dungeon) => dungeon switch
    {
        0 or 3 or 4 => DungeonStyle.Crypt,
        5 or 6 => DungeonStyle.Mine,
        _ => DungeonStyle.Cave,
    };

    /// <summary>The wall and floor tiles of each style.</summary>
    public static byte WallTile(DungeonStyle s) => s == DungeonStyle.Crypt ? (byte)0x4F : (byte)0x4D;
    public static byte FloorTile(DungeonStyle s) => s == DungeonStyle.Crypt ? (byte)0x45 : (byte)0x05;

    /// <summary>Whether a given room is flagged persistent. The key is (location mod 16)*16 plus the room, so any two dungeons whose locations agree mod 16 read as one.</summary>
    public static bool Persistent(DataOvl ovl, int dungeon, int room)
    {
        // Only the location's low four bits enter the key, so dungeons 16 apart in location share
        // flags.
        int key = ((Location(dungeon) & 15) << 4) + room;
        int count = ovl.U8(PersistentCount);
        // The table's length is its own byte; keys are compared one byte each.
        for (int i = 0; i < count; i++) if (ovl.U8(PersistentRooms + i) == key) return true;
        return false;
    }

    /// <summary>Which dungeon's word of power a text holds, -1 if none.</summary>
    public static int WordIn(DataOvl ovl, string text)
    {
        if (string.IsNullOrEmpty(text)) return -1;
        string[] words = ovl.WordsOfPower;
        // Dungeons are checked in order and the first word of power found in the text, by any
        // case, wins.
        for (int i = 0; i < Count; i++) if (text.IndexOf(words[i], StringComparison.OrdinalIgnoreCase) >= 0) return i;
        return -1;
    }

    public static byte OpenTile(DataOvl ovl, int dungeon) => ovl.U8(17682 + dungeon);

    public static byte[] Wanderers(DataOvl ovl) => ovl.Bytes(WanderingTypes, 8);
    public static int GroupOf(DataOvl ovl, int type) => ovl.I8(GroupSize + type * 8);

    /// <summary>
    /// The room's contents: below 64 a byte is a game object; from 64 it is a
    /// monster, type (byte-64)/4; 180-183 and 232-235 are objects too, and
    /// 236-239 are the random slots, four types drawn per room.
    /// </summary>
    public static void RoomContents(DataOvl ovl, CombatMap map, int level, Random rnd,
        List<RoomMonster> monsters, List<RoomObject> objects)
    {
        int[] randomTypes = new int[4];
        // Four random types for the room, each drawn from eight entries, one per low two bits of
        // slot bytes 236..239.
        for (int i = 0; i < 4; i++) randomTypes[i] = ovl.U8(RandomRoomTypes + rnd.Next(0, 8));
        byte[] tiles = map.MonsterTiles;
        byte[] x = map.MonsterX, y = map.MonsterY;
        for (int i = 0; i < 16; i++)
        {
            int b = tiles[i];
            if (b == 0) continue;
            // (b & ~3) clears the low two bits so a whole group of four matches, 180..183 or
            // 232..235.
            if (b < 64 || (b & ~3) == 180 || (b & ~3) == 232)
            {
                int count;
                // Type 1 grows with level: level 2 gives 13.
                if (b == 1) count = level * 3 + 7;
                else if (b == 2) count = rnd.Next(1, level * 10 + 11);
                else if (b <= 15) count = (sbyte)ovl.U8(QtyBase + b) + rnd.Next(0, Math.Max(1, (int)ovl.U8(QtyRange + b)));
                else count = 0;
                objects.Add(new RoomObject { Tile = b, X = x[i], Y = y[i], Loot = LootTables.Object(b, count) });
            }
            else
            {
                // Other bytes from 64 on are monsters of type (b-64)/4: 100 gives type 9.
                int type = (b & ~3) == 236 ? randomTypes[b & 3] : (b - 64) / 4;
                monsters.Add(new RoomMonster { Type = type, X = x[i], Y = y[i] });
            }
        }
    }

    /// <summary>A field byte's kind.</summary>
    public static FieldKind Field(byte value) => value switch
    {
        0x80 or 0x88 or 0xE9 => FieldKind.Sleep,
        0x81 or 0x89 or 0xE8 => FieldKind.Poison,
        0x82 or 0x8A or 0xEA => FieldKind.Fire,
        0x83 or 0xEB => FieldKind.Electric,
        _ => FieldKind.Energy,
    };

    /// <summary>The room's triggers: eight tiles, each to become another tile.</summary>
    public static List<RoomTrigger> Triggers(CombatMap map)
    {
        List<RoomTrigger> list = new List<RoomTrigger>();
        byte[] xs = map.TriggerX, ys = map.TriggerY, tile = map.NewTileIds;
        byte[] x1 = map.NewTile1X, y1 = map.NewTile1Y, x2 = map.NewTile2X, y2 = map.NewTile2Y;
        for (int i = 0; i < 8; i++)
        {
            // A trigger at 0,0 means an empty slot and is skipped.
            if (xs[i] == 0 && ys[i] == 0) continue;
            list.Add(new RoomTrigger { Index = i, X = xs[i], Y = ys[i], Tile = tile[i], X1 = x1[i], Y1 = y1[i], X2 = x2[i], Y2 = y2[i] });
        }
        return list;
    }
}

/// <summary>
/// One dungeon feature: its kind, the cell it stands in, its byte, and the
/// piece placed for it.
/// </summary>
public struct DFeature
{
    public DFeatureKind Kind;

    public int U, V;

    public int Cell;

    public byte Value;

    public float Yaw;

    public string Lock;

    public Placement Piece;

    public override string ToString() => $"{Kind} {Value:x2} at ({U},{V}) cell {Cell}";
}
