using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    /// One cell of a dungeon map: its kind in the high nibble, its variant in the low.
    public struct DungeonCell
    {
        public byte Raw;
        public DungeonCellKind Kind => (DungeonCellKind)(Raw >> 4);
        /// The low nibble.
        public int Variant => Raw & 0xf;
        /// Of a block, the room filling it.
        public int Room => Raw & 0xf;
        /// An open cell with bit 3 of its low nibble set.
        public bool CeilingHole => Kind == DungeonCellKind.Hallway && (Raw & 0x8) != 0;
        public override string ToString() => string.Format("{0}:{1}", Kind, Variant);
    }

    /// The eight dungeons' maps (DUNGEON.DAT): 8 dungeons x 8 levels x 8x8 cells.
    public class DungeonMaps
    {
        public const int Dungeons = 8, Levels = 8, Size = 8;
        private readonly byte[] data;
        public DungeonMaps(byte[] data)
        {
            // 8 dungeons x 8 levels x 8x8 cells at one byte each is exactly 4096.
            if (data.Length != 4096) throw new U5FormatException(string.Format("DUNGEON.DAT has {0} bytes, expected 4096", data.Length));
            this.data = data;
        }

        /// x and y are 0..7, y = 0 is the top row as drawn.
        public DungeonCell Cell(int dungeon, int level, int x, int y) =>
            new DungeonCell { Raw = data[((dungeon * Levels + level) * Size + (y & 7)) * Size + (x & 7)] };
    }

    /// A DUNGEON.CBT entry: an 11x11 room map in rows of 32 bytes, with metadata
    /// after the tiles of each row.
    public class CombatMap
    {
        /// <summary>
        /// 11 rows of 32 bytes is 352: each row holds 11 tiles, then 21 bytes of metadata.
        /// </summary>
        public const int Size = 11, RowBytes = 32, Bytes = 352;
        private readonly byte[] raw;
        public readonly byte[,] Tiles = new byte[Size, Size];

        public CombatMap(byte[] file, int index)
        {
            raw = new byte[Bytes];
            // Throws if the index runs past the end of the file.
            Buffer.BlockCopy(file, index * Bytes, raw, 0, Bytes);
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++) Tiles[y, x] = raw[y * RowBytes + x];
        }

        /// Metadata byte i of a row, counted from the end of its tiles.
        private byte Meta(int row, int i) => raw[row * RowBytes + Size + i];
        private byte[] MetaRange(int row, int start, int count)
        {
            var r = new byte[count];
            for (int i = 0; i < count; i++) r[i] = Meta(row, start + i);
            return r;
        }

        public byte[] NewTileIds => MetaRange(0, 0, 16);
        /// Start coords per facing.
        public byte[] PartyX(int dir) => MetaRange(1 + dir, 0, 6);
        public byte[] PartyY(int dir) => MetaRange(1 + dir, 6, 6);
        /// Monsters: their tiles and positions.
        public byte[] MonsterTiles => MetaRange(5, 0, 16);
        public byte[] MonsterX => MetaRange(6, 0, 16);
        public byte[] MonsterY => MetaRange(7, 0, 16);
        /// Triggers: up to 8 positions.
        public byte[] TriggerX => MetaRange(8, 0, 8);
        public byte[] TriggerY => MetaRange(8, 8, 8);
        /// New-tile spawn: up to 8 points, same shape as triggers.
        public byte[] NewTile1X => MetaRange(9, 0, 8);
        public byte[] NewTile1Y => MetaRange(9, 8, 8);
        public byte[] NewTile2X => MetaRange(10, 0, 8);
        public byte[] NewTile2Y => MetaRange(10, 8, 8);

        public static List<CombatMap> ReadAll(byte[] file)
        {
            // A size that is not a whole number of rooms is rejected, so every room read stays
            // inside the file.
            if (file.Length % Bytes != 0) throw new U5FormatException(string.Format(".CBT size {0} is not a multiple of {1}", file.Length, Bytes));
            var r = new List<CombatMap>();
            for (int i = 0; i < file.Length / Bytes; i++) r.Add(new CombatMap(file, i));
            return r;
        }
    }

    /// One sign (SIGNS.DAT).
    public class Sign
    {
        public int Location;
        public int Z;
        public int X, Y;
        public string Text;
    }
}
