/*
 * Turns tile and value codes into Loot and rolls container contents from overlay tables. Chest
 * masks the quality and passes it to Fill, which walks eight fixed entries, recursing when an
 * entry is itself a chest, then makes several draws from 48 random slots. DungeonChest rolls seven
 * entries against a chance that grows with level. Drop decides whether something drops and whether
 * it is trapped. Hidden lists 0x71 placed objects, and SettlementObject and Gift map further codes
 * onto loot.
 */
using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    public static class LootTables
    {
        private const int FixedKind = 0x4124, FixedMin = 0x412C, FixedMax = 0x4134;
        private const int RandomKind = 0x413C, RandomMin = 0x416C;
        private const int Arrows = 0x1B, Quarrels = 0x1D;
        private const int HiddenTile = 0x3E78, HiddenValue = 0x3EEA, HiddenLocation = 0x3F5C;
        private const int HiddenZ = 0x3FCE, HiddenX = 0x4040, HiddenY = 0x40B2;
        public const int HiddenCount = 0x71;
        private const int DungeonMin = 0x41BC, DungeonMax = 0x41C4, DungeonKind = 0x41CC;
        public const int BlackthornKeys = 0x0D, MinocSkullKeys = 0x0E, GlassSword = 0x0F;

        /// <summary>
        /// Both bounds are inclusive, and an empty range returns lo, so Rand(rnd, 1, 0) gives 1
        /// when the quality is 0.
        /// </summary>
        private static int Rand(Random rnd, int lo, int hi) => hi < lo ? lo : rnd.Next(lo, hi + 1);

        /// <summary>
        /// For counted kinds such as gold, keys and gems, the value goes in as the third argument,
        /// and arrows and quarrels get 5 instead of 1. Key values of 128 and above become skull
        /// keys with the top bit removed, so 0x83 gives 3.
        /// </summary>
        public static Loot Object(int tile, int value) => tile switch
        {
            1 => new Loot(LootKind.Chest, value),
            2 => new Loot(LootKind.Gold, 0, value),
            3 => new Loot(LootKind.Potion, value),
            4 => value == 0xFF ? new Loot(LootKind.HmsCapePlans, 0) : new Loot(LootKind.Scroll, value),
            5 or 6 or 9 or 10 or 11 or 12 =>
                new Loot(LootKind.Item, value, value is Arrows or Quarrels ? 5 : 1),
            7 => value < 128 ? new Loot(LootKind.Keys, 0, value) : new Loot(LootKind.SkullKeys, 0, value & 0x7F),
            8 => new Loot(LootKind.Gems, 0, value),
            13 => new Loot(LootKind.Torches, 0, value),
            14 => new Loot(LootKind.SandalwoodBox, 0),
            15 => new Loot(LootKind.Food, 0, value),
            25 => new Loot(LootKind.Moonstone, value),
            27 => new Loot(LootKind.Carpet, 0),
            0xB4 => new Loot(LootKind.Shard, value & 3),
            0xB5 => new Loot(LootKind.Crown, 0),
            0xB6 => new Loot(LootKind.Sceptre, 0),
            0xB7 => new Loot(LootKind.AmuletOfLordBritish, 0),
            _ => new Loot(LootKind.None),
        };

        public static List<Loot> Chest(DataOvl ovl, int quality, Random rnd)
        {
            var o = new List<Loot>();
            // The top bit of the quality byte is dropped before use, so 0x94 fills a chest of
            // quality 20.
            Fill(ovl, quality & 0x7F, rnd, o, 0);
            return o;
        }

        /// <summary>
        /// Two passes fill the shared list: first the eight fixed entries, then q / 2 + 1 draws
        /// from the random slots.
        /// </summary>
        private static void Fill(DataOvl ovl, int q, Random rnd, List<Loot> into, int depth)
        {
            for (int i = 7; i >= 0; i--)
            {
                int min = ovl.U8(FixedMin + i);
                // An entry is kept only if its minimum is no more than both the quality and a 1 to
                // 30 roll.
                if (min > q || min > Rand(rnd, 1, 30)) continue;
                int max = ovl.I8(FixedMax + i);
                // The maximum is read signed, and a maximum below 1 also gives 1 because Rand
                // returns its lower bound.
                int v = max == 1 ? 1 : Rand(rnd, 1, max);
                int t = ovl.U8(FixedKind + i);
                // A chest value becomes the nested chest's quality, from 1 to q. Gold is 1 to 3q
                // kept to one byte, so q 20 gives 1 to 60. Potion and scroll values are shifted to
                // zero-based indices.
                if (t == 1) v = Rand(rnd, 1, q);
                else if (t == 2) v = Rand(rnd, 1, 3 * q) & 0xFF;
                else if (t == 3 || t == 4) v -= 1;
                var loot = Object(t, v);
                // Nesting stops at depth 4, which allows at most five chest levels. Entries of
                // kind None or with a Count of zero are not added.
                if (loot.Kind == LootKind.Chest) { if (depth < 4) Fill(ovl, loot.Value, rnd, into, depth + 1); }
                else if (loot.Kind != LootKind.None && loot.Count > 0) into.Add(loot);
            }
            // For example, q 10 gives six draws. Each slot's own index is passed as the value, and
            // Count is not checked here.
            for (int pass = q / 2; pass >= 0; pass--)
            {
                int slot = Rand(rnd, 0, 47);
                int min = ovl.U8(RandomMin + slot);
                if (min > q || min > Rand(rnd, 1, 30)) continue;
                var loot = Object(ovl.U8(RandomKind + slot), slot);
                if (loot.Kind != LootKind.None) into.Add(loot);
            }
        }

        public static List<Loot> DungeonChest(DataOvl ovl, int level, Random rnd)
        {
            var o = new List<Loot>();
            for (int i = 0; i < 7; i++)
            {
                // The roll range grows with level, so level 2 rolls 1 to 12. An entry is skipped
                // if its minimum exceeds the roll.
                int chance = Rand(rnd, 1, level * 4 + 4);
                if (ovl.U8(DungeonMin + i) > chance) continue;
                Loot loot;
                // Entries 5 and 6 are a potion and a scroll with index 0 to 7. Entry 1's amount
                // ranges up to level * 8.
                if (i == 5) loot = Object(3, Rand(rnd, 0, 7));
                else if (i == 6) loot = Object(4, Rand(rnd, 0, 7));
                else loot = Object(ovl.U8(DungeonKind + i), Rand(rnd, 1, i == 1 ? level << 3 : ovl.U8(DungeonMax + i)));
                if (loot.Kind != LootKind.None && loot.Count > 0) o.Add(loot);
            }
            return o;
        }

        public static (bool drops, bool trap) Drop(int treasure, Random rnd)
        {
            // Nothing drops unless treasure is at least a 1 to 30 roll. A second roll below
            // treasure makes a trap, so treasure 30 always drops and is trapped unless that roll
            // is 30.
            if (treasure <= 0 || treasure < Rand(rnd, 1, 30)) return (false, false);
            return (true, treasure > Rand(rnd, 1, 30));
        }

        /// <summary>
        /// Each field is read from its own byte column in the overlay at the object's index, with Z
        /// read signed.
        /// </summary>
        public static List<HiddenObject> Hidden(DataOvl ovl)
        {
            var o = new List<HiddenObject>();
            for (int i = 0; i < HiddenCount; i++)
                o.Add(new HiddenObject { Index = i,
                    Tile = ovl.U8(HiddenTile + i), Value = ovl.U8(HiddenValue + i),
                    Location = ovl.U8(HiddenLocation + i), Z = ovl.I8(HiddenZ + i),
                    X = ovl.U8(HiddenX + i), Y = ovl.U8(HiddenY + i) });
            return o;
        }

        /// <summary>
        /// Type 1 is a chest of fixed quality 30. The other listed types go through Object with
        /// value 0, so 0x1B becomes a carpet.
        /// </summary>
        public static Loot SettlementObject(int type) => type switch
        {
            0x1 => new Loot(LootKind.Chest, 30),
            0xB4 or 0xB5 or 0xB6 or 0xB7 or 0x0E or 0x1B => Object(type, 0),
            _ => new Loot(LootKind.None),
        };

        public static Loot Gift(int code)
        {
            // Codes below 0x40 are item indices used as they are, and 0x40 or any unlisted code
            // gives None.
            if (code < 0x40) return new Loot(LootKind.Item, code);
            return code switch
            {
                0x41 => new Loot(LootKind.Food), 0x42 => new Loot(LootKind.Gold),
                0x43 => new Loot(LootKind.Keys), 0x44 => new Loot(LootKind.Gems),
                0x45 => new Loot(LootKind.Torches), 0x46 => new Loot(LootKind.Grapple),
                0x47 => new Loot(LootKind.Carpet), 0x48 => new Loot(LootKind.Sextant),
                0x49 => new Loot(LootKind.Spyglass), 0x4A => new Loot(LootKind.BlackBadge),
                0x4B => new Loot(LootKind.SkullKeys),
                _ => new Loot(LootKind.None),
            };
        }
    }
}
