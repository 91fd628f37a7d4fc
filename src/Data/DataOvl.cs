using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    /// The contents of the DATA.OVL dgroup: every fixed-offset string table and lookup
    /// table the game reads. Addresses are dgroup offsets; the file offset is the
    /// address plus FileToDgroup.
    public class DataOvl
    {
        /// <summary>
        /// The dgroup starts 16 bytes into the file, so dgroup address 0x17f6 is file offset
        /// 0x1806.
        /// </summary>
        public const int FileToDgroup = 16;
        private readonly byte[] file;

        public DataOvl(byte[] file)
        {
            // Every table below sits under 0x6000, so a shorter file is rejected before any lookup
            // can run past its end.
            if (file.Length < 0x6000) throw new U5FormatException(string.Format("DATA.OVL too short ({0} bytes)", file.Length));
            this.file = file;
        }
        /// <summary>
        /// Bytes addressable as dgroup, that is the file minus its 16-byte lead.
        /// </summary>
        public int Length => file.Length - FileToDgroup;
        public byte U8(int dg) => file[dg + FileToDgroup];
        public sbyte I8(int dg) => (sbyte)file[dg + FileToDgroup];
        /// <summary>
        /// Little-endian: bytes 0x34 then 0x12 read as 0x1234.
        /// </summary>
        public ushort U16(int dg) => (ushort)(file[dg + FileToDgroup] | file[dg + FileToDgroup + 1] << 8);
        public byte[] Bytes(int dg, int count)
        {
            var r = new byte[count];
            Buffer.BlockCopy(file, dg + FileToDgroup, r, 0, count);
            return r;
        }
        public ushort[] Words(int dg, int count)
        {
            var r = new ushort[count];
            for (int i = 0; i < count; i++) r[i] = U16(dg + 2 * i);
            return r;
        }

        /// A NUL-terminated ASCII string at a dgroup address; the top bit of every byte
        /// is dropped.
        public string CStr(int dg)
        {
            var s = new System.Text.StringBuilder();
            // Stops at a NUL or at the end of the file, so an unterminated string ends at the last
            // byte instead of throwing.
            for (int i = dg + FileToDgroup; i < file.Length && file[i] != 0; i++) s.Append((char)(file[i] & 0x7f));
            return s.ToString();
        }

        /// A table of 16-bit string pointers; null where the pointer is 0.
        public string PtrStr(int tableDg, int index)
        {
            // A pointer is itself a dgroup address, so it goes straight to CStr with no further
            // offset.
            int offset = U16(tableDg + 2 * index);
            return offset == 0 ? null : CStr(offset);
        }
        public string[] PtrStrs(int tableDg, int count)
        {
            var r = new string[count];
            for (int i = 0; i < count; i++) r[i] = PtrStr(tableDg, i);
            return r;
        }

        /// A run of NUL-terminated strings filling an exact byte size.
        public List<string> CStrTable(int dg, int size)
        {
            var r = new List<string>();
            var s = new System.Text.StringBuilder();
            for (int i = dg; i < dg + size; i++)
            {
                byte b = U8(i);
                // Runs of NULs are skipped, so empty strings never appear in the list and indices
                // can shift against the raw table.
                if (b == 0) { if (s.Length > 0) r.Add(s.ToString()); s.Clear(); }
                else s.Append((char)(b & 0x7f));
            }
            // A last string with no NUL before the size runs out is still kept.
            if (s.Length > 0) r.Add(s.ToString());
            return r;
        }

        // -------------------- the dgroup tables --------------------

        public string ItemName(int itemId) => PtrStr(Dg.NamePtrs, itemId);
        public string CreatureName(int type) => PtrStr(Dg.CreatureNamePtrs, type);
        public string CreatureNamePlural(int type) => PtrStr(0x18b6, type);
        public string SpellName(int spell) => PtrStr(Dg.SpellNamePtrs, spell);
        public string ReagentName(int reagent) => PtrStr(Dg.ReagentNamePtrs, reagent);
        public string PotionName(int potion) => PtrStr(Dg.PotionNamePtrs, potion);
        public string ClassName(int cls) => PtrStr(Dg.ClassNamePtrs, cls);
        public string ShortItemName(int itemId) => PtrStr(Dg.ShortNamePtrs, itemId);
        /// An inventory slot (item / spell / scroll / potion).
        public string InventoryName(int itemId)
        {
            // Slot ranges: 0..47 items, 48..95 spells, 96..103 scrolls, 104..111 potions; anything
            // from 112 up gives null.
            if (itemId < 48) return ItemName(itemId);
            if (itemId < 96) return SpellName(itemId - 48);
            // Scroll names come from their own pointer table, indexed from 0 for slot 96.
            if (itemId < 104) return "Scroll " + PtrStr(Dg.ScrollNamePtrs, itemId - 96);
            if (itemId < 112) return PotionName(itemId - 104) + " Potion";
            return null;
        }
        /// A spell as the caster sees it: each word of its name swapped for the
        /// syllable of its first letter.
        public string SpellWords(int spell)
        {
            // Throws if the spell has no name pointer, since SpellName then gives null.
            var words = SpellName(spell).Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].Length == 0) continue;
                // Only A..Z pick a syllable; any other first character leaves the word as it is.
                int letter = char.ToUpperInvariant(words[i][0]) - 'A';
                string syllable = letter >= 0 && letter < 26 ? PtrStr(Dg.RuneSyllablePtrs, letter) : null;
                // The syllable keeps its first letter and lowercases the rest, so a stored
                // upper-case syllable prints with a capital only.
                if (syllable != null) words[i] = syllable.Substring(0, 1) + syllable.Substring(1).ToLowerInvariant();
            }
            return string.Join(" ", words);
        }
        /// The eight virtues.
        public string[] Virtues => PtrStrs(Dg.VirtueMantraPtrs, 8);
        public string[] Mantras
        {
            // The mantras share the virtue table and follow its eight entries, at indices 8..15.
            get { var r = new string[8]; for (int i = 0; i < 8; i++) r[i] = PtrStr(Dg.VirtueMantraPtrs, 8 + i); return r; }
        }
        public string[] WordsOfPower => PtrStrs(Dg.WordOfPowerPtrs, 8);

        /// Per-item stats, indexed by item id.
        public byte ItemAttack(int itemId) => U8(Dg.ItemAttack + itemId);
        /// <summary>
        /// Ids from 47 up read as zero defence without touching the table.
        /// </summary>
        public byte ItemDefense(int itemId) => itemId >= 47 ? (byte)0 : U8(Dg.ItemDefense + itemId);
        public byte ItemRange(int itemId) => U8(Dg.ItemRange + itemId);
        /// <summary>
        /// Two bytes per item, so item 3's price is the word at 0x3a88.
        /// </summary>
        public ushort ItemPrice(int itemId) => U16(Dg.ItemPrices + 2 * itemId);

        /// The towns where each trade sells: up to 16 location numbers per trade,
        /// zero-terminated.
        public List<int> ShopTowns(ShopTrade trade)
        {
            var r = new List<int>();
            for (int i = 0; i < 16; i++)
            {
                // Each trade owns a 16-byte row: trade 2 starts at 0x23ca + 32.
                byte b = U8(Dg.ShopTowns + 16 * (int)trade + i);
                if (b == 0) break;
                r.Add(b);
            }
            return r;
        }

        /// What the armoury at a town sells: eight item bytes per armoury, in the order
        /// the armoury entries name their towns.
        public List<int> ArmouryStock(int location)
        {
            var towns = ShopTowns(ShopTrade.Armoury);
            // An armoury's stock row is found by where its town stands in the armoury town list,
            // not by the location number.
            int town = towns.IndexOf(location);
            var stock = new List<int>();
            if (town < 0) return stock;
            foreach (byte id in Bytes(Dg.ArmouryStock + 8 * town, 8))
                if (id > 0 && id < 48) stock.Add(id);
            return stock;
        }

        /// The eight monster stat bytes.
        public byte[] MonsterStats(int type) => Bytes(Dg.MonsterStats + 8 * type, 8);
        /// One word of flags per creature.
        public ushort MonsterFlags(int type) => U16(Dg.MonsterFlags + 2 * type);
        /// A TLK keyword as the code spells it.
        public string TlkWord(int code) => PtrStr(Dg.TlkWordPtrs, code);
        /// 256 bytes of the Britannia chunk map.
        public byte[] BritChunkMap => Bytes(Dg.BritChunkMap, 256);
        /// The two moon-phase digits for a day, counted from 1.
        public (int Trammel, int Felucca) MoonPhase(int day)
        {
            // Phases are stored as ASCII digits, two per day; day 1 reads 0x1eda and 0x1edb, and
            // subtracting '0' gives the number.
            return (U8(Dg.MoonPhases + 2 * (day - 1)) - '0', U8(Dg.MoonPhases + 2 * (day - 1) + 1) - '0');
        }
        /// NPC movement mask: one bit per tile, 32 bytes per map; bit set = walkable.
        public bool NpcCanWalk(int map, int tile) => (U8(Dg.NpcWalkBitmaps + 32 * map + (tile >> 3)) & (0x80 >> (tile & 7))) != 0;
    }
}
