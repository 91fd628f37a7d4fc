/*
 * Checks the 320 by 200 indexed screen. Put drops writes outside it, and Draw skips pixels flagged
 * Clear and ignores a null image. Rgba expands each index through the palette to four bytes with
 * alpha 255.
 */
using Bretaheim.Data;
using Xunit;

public class ScreenTests
{
    [Fact]
    public void DropsPixelsOffTheScreenKeepsWhatClearPixelsCoverAndColoursFromThePalette()
    {
        var screen = new Screen();
        screen.Put(-1, 0, 9);
        screen.Put(320, 199, 9);
        screen.Put(0, 200, 9);
        Assert.All(screen.Pixels, p => Assert.Equal(0, p));

        screen.Put(319, 199, 4);
        var img = new U5Image { Width = 2, Height = 1, Pixels = new byte[] { 14, 14 }, Clear = new[] { false, true } };
        // Pixel 318 is written with 14, while 319, clear in the image, keeps the 4 put before.
        screen.Draw(img, 318, 199);
        screen.Draw(null, 0, 0);
        Assert.Equal(14, screen.Pixels[199 * 320 + 318]);
        Assert.Equal(4, screen.Pixels[199 * 320 + 319]);

        byte[] rgba = screen.Rgba();
        Assert.Equal(320 * 200 * 4, rgba.Length);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0x55, 255 }, rgba[((199 * 320 + 318) * 4)..((199 * 320 + 319) * 4)]);
        Assert.Equal(new byte[] { 0xAA, 0x00, 0x00, 255 }, rgba[((199 * 320 + 319) * 4)..]);
    }
}
