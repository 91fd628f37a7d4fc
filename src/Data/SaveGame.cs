using System;
using System.Text;

namespace Bretaheim.Data
{
    /// <summary>
    /// INIT.GAM, the save image the game starts from. A field's file offset is its Dg value minus
    /// <see cref="Dg.SaveGame"/>; the image ends where RamUnk1060 begins, 4192 bytes in.
    /// </summary>
    public class SaveGame
    {
        public const int Length = Dg.RamUnk1060 - Dg.SaveGame;
        private readonly byte[] data;

        public SaveGame(byte[] data)
        {
            if (data.Length != Length) throw new U5FormatException($"INIT.GAM has {data.Length} bytes, expected {Length}");
            this.data = data;
        }

        private byte U8(int dg) => data[dg - Dg.SaveGame];
        /// <summary>Little-endian, as in DataOvl.</summary>
        private ushort U16(int dg) => (ushort)(U8(dg) | U8(dg + 1) << 8);

        /// <summary>Roster slot 0..15, 32 bytes each from <see cref="Dg.Party"/>; slot 0 is the Avatar.</summary>
        public CharacterRecord Character(int i) => new CharacterRecord(data, Dg.Party - Dg.SaveGame + CharacterRecord.Size * i);

        public int Food => U16(Dg.Food);
        public int Gold => U16(Dg.Gold);
        public int Keys => U8(Dg.Keys);
        public int Gems => U8(Dg.Gems);
        public int Torches => U8(Dg.Torches);
        public bool AmuletOfLordBritish => U8(Dg.AmuletLb) != 0;

        /// <summary>
        /// Slots 0..111 in the ItemMap bands: equipment, mixed spells from 48, scrolls from 96 and
        /// potions from 104, stored one after another from <see cref="Dg.Inventory"/>.
        /// </summary>
        public int ItemQuantity(int item) => U8(Dg.Inventory + item);
        public int Reagent(int i) => U8(Dg.Reagents + i);

        /// <summary>Stone 0..7: buried while its location byte is 0; z is 0 in Britannia, -1 (0xFF) in the Underworld.</summary>
        public (int x, int y, bool buried, int z) Moonstone(int i) =>
            (U8(Dg.MoonstoneX + i), U8(Dg.MoonstoneY + i), U8(Dg.MoonstoneLoc + i) == 0, (sbyte)U8(Dg.MoonstoneZ + i));

        public int PartySize => U8(Dg.PartyCount);
        public int Karma => U8(Dg.Karma);
        public int Year => U16(Dg.Year);
        public int Month => U8(Dg.Month);
        public int Day => U8(Dg.Day);
        public int Hour => U8(Dg.Hour);
        public int Minute => U8(Dg.Minute);

        /// <summary>0 is the open land; 1..40 the locations.</summary>
        public int Location => U8(Dg.Location);
        public int PartyX => U8(Dg.PartyX);
        public int PartyY => U8(Dg.PartyY);
        public int PartyZ => (sbyte)U8(Dg.PartyZ);

        /// <summary>Shadowlord 0..2: a town 1..8, or 128 and up while held back.</summary>
        public int ShadowlordLocation(int i) => U8(Dg.ShadowlordLoc + i);
        public bool DungeonOpen(int i) => U8(Dg.DungeonOpen + i) != 0;
    }

    /// <summary>One 32-byte roster record; offsets follow the Party* constants in Dg.</summary>
    public class CharacterRecord
    {
        public const int Size = 32;

        /// <summary>Empty for an unused slot.</summary>
        public string Name;
        public char Class, Status;
        public int Str, Dex, Int, Mp, Hp, MaxHp, Exp, Level;
        /// <summary>Helmet, armour, two hands, ring and amulet.</summary>
        public byte[] Equipment;
        public int PartyStatus;

        public CharacterRecord(byte[] d, int o)
        {
            // The name takes nine bytes and ends at the first NUL.
            int end = Array.IndexOf(d, (byte)0, o, 9);
            Name = Encoding.ASCII.GetString(d, o, (end < 0 ? o + 9 : end) - o);
            Class = (char)d[o + Dg.PartyClass - Dg.Party];
            Status = (char)d[o + Dg.PartyStatus - Dg.Party];
            Str = d[o + 0x0C];
            Dex = d[o + Dg.PartyDex - Dg.Party];
            Int = d[o + 0x0E];
            Mp = d[o + 0x0F];
            Hp = Word(d, o + Dg.PartyHp - Dg.Party);
            MaxHp = Word(d, o + Dg.PartyMaxHp - Dg.Party);
            Exp = Word(d, o + 0x14);
            Level = d[o + 0x16];
            Equipment = new byte[6];
            Array.Copy(d, o + Dg.PartyHelmet - Dg.Party, Equipment, 0, Equipment.Length);
            PartyStatus = d[o + 0x1F];
        }

        private static int Word(byte[] d, int o) => d[o] | d[o + 1] << 8;
    }
}
