/*
 * Draws text from an 8x8 bitmap font held as 8 row bytes per glyph.
 */
namespace Bretaheim.Data;

// An 8x8 bitmap font of 128 glyphs.
public class FixedFont
{
    public const int Size = 8;
    readonly byte[] d;

    public FixedFont(byte[] raw)
    {
        // At least 1024 bytes are needed, 8 per glyph.
        if (raw.Length < 128 * Size) throw new U5FormatException($"font is {raw.Length} bytes, expected {128 * Size}");
        d = raw;
    }

    // Bit 7 is the left pixel.
    public void Draw(Screen s, byte c, int x, int y, int colour)
    {
        // The high bit is masked, so codes 128 and up draw the glyph of their low 7 bits. Only set
        // bits are drawn, and the background is left as it was.
        int at = (c & 0x7f) * Size;
        for (int row = 0; row < Size; row++)
            for (int pixel = 0; pixel < Size; pixel++)
                if ((d[at + row] & (0x80 >> pixel)) != 0) s.Put(x + pixel, y + row, colour);
    }

    public void Draw(Screen s, string text, int x, int y, int colour)
    {
        foreach (char c in text) { Draw(s, (byte)c, x, y, colour); x += Size; }
    }
}
