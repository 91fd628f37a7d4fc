using System;

namespace Bretaheim.Data
{
    /// <summary>A 320 by 200 picture of EGA colour indices, top row first.</summary>
    public class Screen
    {
        public const int Width = 320, Height = 200;
        /// <summary>Rows of proportional text are this many pixels apart.</summary>
        public const int LineHeight = 8;
        public readonly byte[] Pixels = new byte[Width * Height];

        /// <summary>A pixel off the screen is dropped.</summary>
        public void Put(int x, int y, int colour)
        {
            if (x >= 0 && x < Width && y >= 0 && y < Height) Pixels[y * Width + x] = (byte)colour;
        }

        /// <summary>A null image draws nothing; its clear pixels leave what is beneath.</summary>
        public void Draw(U5Image img, int x, int y)
        {
            if (img == null) return;
            for (int r = 0; r < img.Height; r++)
                for (int c = 0; c < img.Width; c++)
                {
                    int i = r * img.Width + c;
                    if (img.Clear == null || !img.Clear[i]) Put(x + c, y + r, img.Pixels[i]);
                }
        }

        /// <summary>
        /// Word-wrapped text from layout.X, layout.Y, between layout.Left(y) and layout.Right(y),
        /// leaving layout.X and layout.Y after the last word. A newline byte starts a new row; other
        /// control bytes are skipped. Glyph n is character n + 32.
        /// </summary>
        public void Text(byte[] text, ProportionalFont font, TextLayout layout)
        {
            int i = 0;
            while (i < text.Length)
            {
                int c = text[i] & 0x7f;
                if (c <= ' ')
                {
                    if (c == ' ') layout.X += layout.Space;
                    else if (c == '\n') NewLine(layout);
                    i++;
                    continue;
                }
                int end = i, width = 0;
                for (; end < text.Length && (text[end] & 0x7f) > ' '; end++) width += font.Width(Glyph(text[end]));
                // A word that does not fit goes to the next row, unless it already starts one.
                if (layout.X + width > layout.Right(layout.Y) && layout.X > layout.Left(layout.Y)) NewLine(layout);
                for (; i < end; i++)
                {
                    byte g = Glyph(text[i]);
                    font.Draw(this, g, layout.X, layout.Y);
                    layout.X += font.Width(g);
                }
            }
        }

        private static byte Glyph(byte c) => (byte)((c & 0x7f) - 32);

        private static void NewLine(TextLayout layout)
        {
            layout.Y += LineHeight;
            layout.X = layout.Left(layout.Y);
        }

        /// <summary>The bytes from offset up to a NUL or the end of the data.</summary>
        public static byte[] TextAt(byte[] data, int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            return data[offset..(end < 0 ? data.Length : end)];
        }

        public static string Plain(byte[] text) => TlkText.Plain(text);

        /// <summary>Four bytes a pixel, red, green, blue and 255, top row first.</summary>
        public byte[] Rgba()
        {
            var rgba = new byte[Pixels.Length * 4];
            for (int i = 0; i < Pixels.Length; i++)
            {
                int c = TileSet.EgaPalette[Pixels[i] & 15];
                rgba[4 * i] = (byte)(c >> 16);
                rgba[4 * i + 1] = (byte)(c >> 8);
                rgba[4 * i + 2] = (byte)c;
                rgba[4 * i + 3] = 255;
            }
            return rgba;
        }
    }
}
