/*
 * Builds the twenty-one introduction screens from the game's picture, font and text files, and
 * splits story text into pages. Available checks that five named files can be found. Load reads
 * the font, the sprite file and STORY.DAT once. For each screen it then reads a picture file
 * number and a layout mode from overlay byte tables, keeping each STORY{n}.16 in a dictionary so
 * it is read only once. The mode adds sprites, a second picture lower down, overlay text in place
 * of STORY.DAT text, or an After copy. Pages works on any plain text and does not depend on
 * loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Bretaheim.Data
{
    /// <summary>One of STORY.DAT's twenty-one screens.</summary>
    public class StoryScreen
    {
        public Screen Picture;
        public string Text;

        /// <summary>A second version of the picture, drawn over the first.</summary>
        public Screen After;
    }

    /// <summary>
    /// The introduction story: its screens built from the game's picture,
    /// font and text files, and their text split into pages.
    /// </summary>
    public static class Story
    {
        public const int Screens = 21;

        /// <summary>
        /// The vertical offset in pixels of the second picture drawn in modes above 3. It sits
        /// below the main picture at the same x.
        /// </summary>
        const int LowerPictureDrop = 55;

        /// <summary>
        /// Overlay offsets of two byte tables with one entry per screen: the zero-based picture
        /// file number and the layout mode.
        /// </summary>
        const int PictureOff = 0x30AE;
        const int LayoutOff = 0x30F0;

        /// <summary>
        /// Returns false as soon as any one of the five files is not found by U5Data.FindFile.
        /// </summary>
        public static bool Available(string dir)
        {
            foreach (string name in new[] { "PROPORT.PCS", "TEXT.16", "STORY.DAT", "STORY1.16", "STORY6.16" })
            {
                if (U5Data.FindFile(dir, name) == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Splits each paragraph into pages of whole sentences, at most `most` words each.</summary>
        public static List<string> Pages(string text, int most = 45)
        {
            var pages = new List<string>();
            foreach (string paragraph in text.Split('\n'))
            {
                var sentences = new List<string>();
                var sentence = new StringBuilder();
                for (int i = 0; i < paragraph.Length; i++)
                {
                    sentence.Append(paragraph[i]);
                    if (paragraph[i] != '.' && paragraph[i] != '!' && paragraph[i] != '?')
                    {
                        continue;
                    }
                    // Closing quotes stay with their sentence, so `"Go!" he said` ends right after
                    // the closing quote.
                    while (i + 1 < paragraph.Length && (paragraph[i + 1] == '"' || paragraph[i + 1] == '\''))
                    {
                        sentence.Append(paragraph[++i]);
                    }
                    // When no space follows, the mark is inside a word or number, so the sentence
                    // goes on.
                    if (i + 1 < paragraph.Length && paragraph[i + 1] != ' ')
                    {
                        continue;
                    }
                    sentences.Add(sentence.ToString().Trim());
                    sentence.Clear();
                }
                // Trailing text with no end mark still becomes a last sentence, while a
                // whitespace-only remainder is dropped.
                if (sentence.ToString().Trim().Length > 0)
                {
                    sentences.Add(sentence.ToString().Trim());
                }
                var page = new StringBuilder();
                int used = 0;
                foreach (string s in sentences)
                {
                    int w = Words(s);
                    // The used > 0 test keeps an overlong first sentence from emitting an empty
                    // page before it.
                    if (used > 0 && used + w > most)
                    {
                        pages.Add(page.ToString());
                        page.Clear();
                        used = 0;
                    }
                    if (page.Length > 0)
                    {
                        page.Append(' ');
                    }
                    page.Append(s);
                    used += w;
                }
                if (page.Length > 0)
                {
                    pages.Add(page.ToString());
                }
            }
            return pages;
        }

        /// <summary>
        /// Counts runs of characters that are neither spaces nor newlines, so an empty string gives
        /// 0.
        /// </summary>
        public static int Words(string text)
        {
            return text.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        public static List<StoryScreen> Load(string dir, DataOvl ovl)
        {
            // Resolves each name through U5Data.FindFile in dir before reading it.
            byte[] Read(string name)
            {
                return File.ReadAllBytes(U5Data.FindFile(dir, name));
            }

            var font = new ProportionalFont(Read("PROPORT.PCS"), ovl);
            var sprites = new PictureFile(Read("TEXT.16"));
            byte[] dat = Read("STORY.DAT");
            var files = new Dictionary<int, PictureFile>();
            var screens = new List<StoryScreen>();

            for (int n = 0; n < Screens; n++)
            {
                // The file number is zero-based: 0 reads STORY1.16, as the name built below adds
                // 1.
                int file = ovl.U8(PictureOff + n);
                int mode = ovl.U8(LayoutOff + n);
                if (!files.TryGetValue(file, out PictureFile picture))
                {
                    files[file] = picture = new PictureFile(
                        Read($"STORY{file + 1}.16"));
                }
                var panel = new Screen();
                // In mode 1, screens 0, 7 and 14 get TEXT.16 sprites drawn before the main
                // picture, so the picture covers them where the two overlap.
                if (mode == 1)
                {
                    if (n == 0)
                    {
                        panel.Draw(sprites[0], 224, 30);
                        panel.Draw(sprites[1], 168, 58);
                    }
                    else if (n == 7)
                    {
                        panel.Draw(sprites[0], 232, 26);
                        panel.Draw(sprites[2], 200, 54);
                    }
                    else if (n == 14)
                    {
                        panel.Draw(sprites[0], 184, 0);
                        panel.Draw(sprites[3], 248, 0);
                    }
                }
                // The main picture's image index, x and y all come from per-screen overlay byte
                // tables.
                int dx = ovl.U8(Dg.StoryPicX + n);
                int dy = ovl.U8(Dg.StoryPicY + n);
                panel.Draw(picture[ovl.U8(Dg.StoryImageIndex + n)], dx, dy);
                if (mode > 3)
                {
                    // Modes above 3 draw image mode*2-5 below the first picture: mode 4 draws
                    // image 3 and mode 5 draws image 5.
                    panel.Draw(picture[mode * 2 - 5], dx, dy + LowerPictureDrop);
                }
                // Each screen has two left values (bytes) and two right values (16-bit words),
                // which is why the strides are n*2 and n*4.
                var layout = new TextLayout
                {
                    Left0 = ovl.U8(Dg.StoryLeftX + n * 2),
                    Left1 = ovl.U8(Dg.StoryLeftX + n * 2 + 1),
                    Right0 = ovl.U16(Dg.StoryRightX + n * 4),
                    Right1 = ovl.U16(Dg.StoryRightX + n * 4 + 2),
                    Band1From = ovl.U8(Dg.StoryPara1Y + n),
                    Band1To = ovl.U8(Dg.StoryPara2Y + n),
                    X = ovl.U8(Dg.StoryFirstLineX + n),
                    Y = ovl.U8(Dg.StoryTextY + n),
                    Space = font.DefaultSpace
                };
                var text = new StringBuilder();
                // Mode 3 draws image 3 and prints two consecutive null-terminated overlay strings
                // in place of STORY.DAT text. The second string starts just past the first one's
                // terminator and is set at y 180, with x reset to the screen's first-line x.
                if (mode == 3)
                {
                    panel.Draw(picture[3], 96, 39);
                    byte[] first = Encoding.ASCII.GetBytes(ovl.CStr(0x2F31));
                    panel.Text(first, font, layout);
                    layout.Y = 180;
                    layout.X = ovl.U8(Dg.StoryFirstLineX + n);
                    byte[] second = Encoding.ASCII.GetBytes(ovl.CStr(0x2F31 + first.Length + 1));
                    panel.Text(second, font, layout);
                    text.Append(Screen.Plain(first)).Append(' ').Append(Screen.Plain(second));
                }
                else
                {
                    // Other modes read the text from STORY.DAT at a 16-bit offset stored per
                    // screen.
                    byte[] line = Screen.TextAt(dat, ovl.U16(Dg.StoryTextOffsets + n * 2));
                    panel.Text(line, font, layout);
                    text.Append(Screen.Plain(line));
                }
                var story = new StoryScreen { Picture = panel, Text = text.ToString().Trim() };
                // Mode 2 copies the finished panel's pixels into After and draws image 2 over the
                // copy, so Picture itself stays unchanged.
                if (mode == 2)
                {
                    story.After = new Screen();
                    Array.Copy(panel.Pixels, story.After.Pixels, panel.Pixels.Length);
                    story.After.Draw(picture[2], 40, 86);
                }
                screens.Add(story);
            }
            return screens;
        }
    }
}
