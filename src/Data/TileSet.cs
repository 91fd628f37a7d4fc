/*
 * Decompresses the tile file and serves 512 tiles of 16 by 16 pixels, each pixel a 4-bit colour
 * index packed two to a byte. Pixel reads one index, Pixels unpacks a whole tile row by row, and
 * EgaPalette maps the indexes to RGB values.
 */
using System;

namespace Bretaheim.Data
{
    public class TileSet
    {
        public const int Count = 512, Size = 16, BytesPerTile = Size * Size / 2;
        private readonly byte[] data;

        public TileSet(byte[] raw)
        {
            data = Lzw.DecompressFile(raw);
            if (data.Length < Count * BytesPerTile)
                throw new U5FormatException($"TILES.16 is {data.Length} bytes, expected {Count * BytesPerTile}");
        }

        public int Pixel(int tile, int x, int y)
        {
            if (tile < 0 || tile >= Count || x < 0 || x >= Size || y < 0 || y >= Size) throw new ArgumentOutOfRangeException();
            var b = data[tile * BytesPerTile + y * (Size / 2) + x / 2];
            // An even x takes the high nibble. For example, tile 2 at x = 3, y = 1 reads byte 256
            // + 8 + 1 = 265 and returns its low nibble.
            return x % 2 == 0 ? b >> 4 : b & 0xf;
        }

        public byte[] Pixels(int tile)
        {
            var p = new byte[Size * Size];
            for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                p[y * Size + x] = (byte)Pixel(tile, x, y);
            return p;
        }

        /// <summary>The 16-colour EGA palette.</summary>
        public static readonly int[] EgaPalette =
        {
            0x000000, 0x0000AA, 0x00AA00, 0x00AAAA, 0xAA0000, 0xAA00AA, 0xAA5500, 0xAAAAAA,
            0x555555, 0x5555FF, 0x55FF55, 0x55FFFF, 0xFF5555, 0xFF55FF, 0xFFFF55, 0xFFFFFF,
        };
    }
}
