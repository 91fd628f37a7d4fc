/*
 * Decodes image data into one 4-bit colour index per pixel plus an optional 1-bit mask per pixel.
 * It also draws a proportional font whose glyph bitmaps come from an LZW-packed file, while glyph
 * widths are read from DataOvl. TextLayout holds a cursor and two pairs of margins, and picks one
 * pair by the y coordinate.
 */
namespace Bretaheim.Data
{
    public class U5Image
    {
        public int Width, Height;
        public byte[] Pixels;
        public bool[] Clear;
    }

    public class PictureFile
    {
        public readonly U5Image[] Images;

        public PictureFile(byte[] raw) : this(raw, true) { }

        /// <summary>
        /// The data begins with a 16-bit image count, then one 4-byte entry per image: a 16-bit
        /// pixel offset and a 16-bit mask offset. An entry whose offset is zero or whose data runs
        /// past the end leaves its slot null.
        /// </summary>
        public PictureFile(byte[] data, bool compressed)
        {
            var all = compressed ? Lzw.DecompressFile(data) : data;
            int count = U16(all, 0);
            Images = new U5Image[count];
            for (int i = 0; i < count; i++)
            {
                int offset = U16(all, 2 + 4 * i);
                int clearOffset = U16(all, 4 + 4 * i);
                if (offset == 0 || offset + 4 > all.Length) continue;
                int w = U16(all, offset), h = U16(all, offset + 2);
                // Rows are padded to whole groups of eight pixels at two pixels per byte, so a
                // width of 10 gives (17 / 8) * 4 = 8 bytes per row.
                int row = (w + 7) / 8 * 4;
                if (w == 0 || h == 0 || offset + 4 + row * h > all.Length) continue;
                var img = new U5Image { Width = w, Height = h, Pixels = new byte[w * h] };
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        byte b = all[offset + 4 + y * row + x / 2];
                        img.Pixels[y * w + x] = (byte)((x % 2 == 0) ? b >> 4 : b & 0xF);
                    }
                if (clearOffset != 0 && clearOffset + 4 <= all.Length)
                {
                    int bitRow = (w + 7) / 8;
                    img.Clear = new bool[w * h];
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            // The mask skips its own 4-byte header and stores one bit per pixel,
                            // most significant bit first, in rows of (w + 7) / 8 bytes. Bytes past
                            // the end read as not set.
                            int bo = clearOffset + 4 + y * bitRow + x / 8;
                            img.Clear[y * w + x] = bo < all.Length && (all[bo] & (0x80 >> (x & 7))) != 0;
                        }
                }
                Images[i] = img;
            }
        }

        public U5Image this[int i] => i >= 0 && i < Images.Length ? Images[i] : null;

        /// <summary>
        /// A read past the end gives 0, so a truncated header yields zero images instead of
        /// throwing.
        /// </summary>
        private static int U16(byte[] d, int o) => o + 1 < d.Length ? d[o] | (d[o + 1] << 8) : 0;
    }

    public class ProportionalFont
    {
        public const int WidthTable = 0x50CA, SpaceWidth = 0x5154, HyphenGlyph = 13;
        private readonly byte[] d;
        private readonly DataOvl ovl;

        public ProportionalFont(byte[] raw, DataOvl ovl)
        {
            d = Lzw.DecompressFile(raw);
            this.ovl = ovl;
        }

        public int Count => d[0] | (d[1] << 8);

        public int Width(byte c) => ovl.U8(WidthTable + c);

        public int DefaultSpace => ovl.U8(SpaceWidth);

        /// <summary>
        /// Glyphs are 1-bit bitmaps, most significant bit first, reached through a pointer table
        /// that follows the 16-bit count. Only set bits are drawn, in colour 15, and every bit of
        /// the padded row is tested.
        /// </summary>
        public void Draw(Screen s, int index, int x, int y)
        {
            if (index < 0 || index >= Count) return;
            int p = d[2 + 2 * index] | (d[3 + 2 * index] << 8);
            int width = d[p] | (d[p + 1] << 8);
            int height = d[p + 2] | (d[p + 3] << 8);
            int row = (width + 7) / 8;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < row * 8; c++)
                    if ((d[p + 4 + r * row + c / 8] & (0x80 >> (c & 7))) != 0)
                        s.Put(x + c, y + r, 15);
        }
    }

    public class TextLayout
    {
        public int X, Y, Left0, Right0 = 320, Left1, Right1 = 320,
                   Band1From = 200, Band1To = 200,
                   Space = 5;

        /// <summary>
        /// Both ends of the band are exclusive, so with the defaults of 200 and 200 no row selects
        /// band 1.
        /// </summary>
        private int Band(int y) => Band1From < y && y < Band1To ? 1 : 0;
        public int Left(int y) => Band(y) == 1 ? Left1 : Left0;
        public int Right(int y) => Band(y) == 1 ? Right1 : Right0;
    }
}
