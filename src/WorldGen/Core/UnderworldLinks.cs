using System;
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// The links between Britannia and the Underworld: the whirlpool, the falls, the amulet and the
    /// three shard spots.
    /// </summary>
    public static class UnderworldLinks
    {
        /// <summary>The whirlpool's tile.</summary>
        public const int WhirlpoolX = 34, WhirlpoolY = 18;
        /// <summary>The last step of the falls.</summary>
        public const int FallsX = 54, FallsY = 138;
        /// <summary>The amulet's tile.</summary>
        public const int AmuletX = 105, AmuletY = 225;

        /// <summary>The data offsets of the shard spots' x and y, one byte per shard.</summary>
        private const int ShardXs = 0x3A06, ShardYs = 0x3A0A;

        /// <summary>The strings shown at the falls.</summary>
        public const int SFalls = 0x39B5, SFallingInto = 0x39C3;
        /// <summary>The whirlpool's string.</summary>
        public const int SWhirlpool = 0x6B04;
        /// <summary>The Earthquake spell's string.</summary>
        public const int SEarthquake = 0x2B1D;

        /// <summary>The dungeon that is DOOM.</summary>
        public const int Doom = 7;

        /// <summary>Is the tile a waterfall (any of the four tiles from 0xD4)?</summary>
        public static bool IsWaterfall(byte tile) => (tile & 0xFC) == 0xD4;

        /// <summary>
        /// The step over the falls: y moves on by two, both wrap at 256, and landing on the falls'
        /// last step takes you under.
        /// </summary>
        public static (int X, int Y, bool Under) OverFalls(int x, int y, bool under)
        {
            // Only y moves; 0xFF wraps it at 256, so a step from y 255 lands on 1 and from 254 on
            // 0.
            int newY = (y + 2) & 0xFF;
            // Once under, the flag stays set; it turns on only when the wrapped x is 54 and the
            // new y is 138, so a step from (54,136) goes under.
            return ((byte)(x & 0xFF), newY, under || ((byte)(x & 0xFF) == FallsX && newY == FallsY));
        }

        /// <summary>
        /// Does an Earthquake open the way? One chance in 256.
        /// </summary>
        public static bool Earthquake(Random rnd) => rnd.Next(0, 256) == AmuletX;

        /// <summary>
        /// Where a way into dungeon <paramref name="dungeon"/> lands: from the Underworld, into any
        /// dungeon but Doom, at (7,7) on level 7 facing 3; otherwise at the entrance.
        /// </summary>
        public static (int X, int Y, int Level, int Direction) DungeonArrival(int dungeon, bool fromUnderworld) =>
            fromUnderworld && dungeon != Doom ? (Doom, Doom, Doom, 0x03) : (0, 0x01, 0x01, 0x01);

        /// <summary>
        /// Does a step leaving dungeon <paramref name="dungeon"/> at <paramref name="level"/> lead to
        /// the Underworld? Climbing, only from Doom's first level; descending, from any level seven.
        /// </summary>
        public static bool ExitsToUnderworld(int dungeon, int level, int dir)
            => dir <= 0 ? level == 0 && dungeon == Doom : level == 7;

        /// <summary>
        /// The Underworld's own objects: the amulet, until it has been found, and each shard that is
        /// still wanted, at its spot from the data.
        /// </summary>
        public static List<(int X, int Y, Loot Loot)> Objects(DataOvl ovl, bool amuletFound,
            Func<int, bool> shardWanted)
        {
            // The amulet comes first when it is not yet found, followed by the wanted shards in
            // index order 0 to 2.
            var list = new List<(int, int, Loot)>();
            if (!amuletFound) list.Add((AmuletX, AmuletY, new Loot(LootKind.AmuletOfLordBritish)));
            for (int i = 0; i < 3; i++)
                if (shardWanted(i)) list.Add((ovl.U8(ShardXs + i), ovl.U8(ShardYs + i), new Loot(LootKind.Shard, i)));
            return list;
        }
    }
}
