/*
 * Builds the closing sequence. Load turns six overlay-described screens into pictures: each gets
 * an END picture file and a passage from END.DAT laid out in the proportional font. It then adds a
 * seventh, textless ENDSC.16 screen. Finale yields the six screens as beats, then renders the
 * certificate rows centred over that seventh picture as a final beat that stays up. Certificate
 * assembles every row from overlay C strings: the finishing date in words, the avatar and saved
 * things, a runic passage, and the time elapsed since the start date.
 */
namespace Bretaheim.Data;

using System;
using System.Collections.Generic;

/// <summary>
/// The closing story: six picture screens with their text from END.DAT, then the ENDSC.16
/// picture the certificate is drawn on.
/// </summary>
public static class EndStory
{
    /// <summary>
    /// Load returns Screens + 1 entries; index 6 is the closing picture that Finale uses as the
    /// certificate background.
    /// </summary>
    public const int Screens = 6;

    /// <summary>Whether all files the story needs are there.</summary>
    public static bool Available(string dir)
    {
        // Every name must resolve through U5Data.FindFile; the first miss makes the whole check
        // fail.
        string[] named =
        {
            "PROPORT.PCS", "TEXT.16", "END.DAT", "END1.16", "END2.16",
            "ENDSC.16", "ENDMSG.DAT", "MISCMAPS.DAT", "MISCMSG.DAT", "IBM.CH", "RUNES.CH"
        };
        foreach (string name in named)
        {
            if (U5Data.FindFile(dir, name) is null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The six story screens, then the ENDSC.16 picture with no text.</summary>
    public static List<StoryScreen> Load(string dir, DataOvl ovl)
    {
        // Resolves the name inside dir and reads the whole file into memory.
        byte[] Read(string name) => System.IO.File.ReadAllBytes(U5Data.FindFile(dir, name));

        ProportionalFont font = new ProportionalFont(Read("PROPORT.PCS"), ovl);
        PictureFile text = new PictureFile(Read("TEXT.16"));
        byte[] ends = Read("END.DAT");
        // Caches decoded picture files by number, so screens that share a file decode it only
        // once.
        Dictionary<int, PictureFile> pictures = new Dictionary<int, PictureFile>();
        List<StoryScreen> all = new List<StoryScreen>();

        for (int i = 0; i < Screens; i++)
        {
            // An overlay byte per screen picks the file, and file n is named END{n+1}.16, so 0
            // gives END1.16 and 1 gives END2.16.
            int file = ovl.U8(Dg.EndStoryNumber + i);
            if (!pictures.TryGetValue(file, out PictureFile picture))
            {
                string name = $"END{file + 1}.16";
                pictures[file] = picture = new PictureFile(Read(name));
            }

            Screen screen = new Screen();
            // A per-screen byte at 0x3E06 + i; when it is 1, screens 0 and 3 first get two TEXT.16
            // pieces, and any other screen with the flag gets nothing extra.
            if (ovl.U8(0x3E06 + i) == 1)
            {
                if (i == 0)
                {
                    screen.Draw(text[0], 216, 0);
                    screen.Draw(text[4], 152, 28);
                }
                else if (i == 3)
                {
                    screen.Draw(text[5], 224, 0);
                    screen.Draw(text[0], 176, 0);
                }
            }

            // Drawn after the TEXT.16 pieces, so the main picture lies over them where they
            // overlap; image index, x and y are per-screen overlay bytes.
            screen.Draw(picture[ovl.U8(Dg.EndImageIndex + i)], ovl.U8(Dg.EndPicX + i), ovl.U8(Dg.EndPicY + i));
            // Left margins take two bytes per screen and right margins two 16-bit words per
            // screen, so screen 2 reads EndLeftX + 4 and + 5 and EndRightX + 8 and + 10.
            TextLayout layout = new TextLayout
            {
                Left0 = ovl.U8(Dg.EndLeftX + i * 2),
                Left1 = ovl.U8(Dg.EndLeftX + i * 2 + 1),
                Right0 = ovl.U16(Dg.EndRightX + i * 4),
                Right1 = ovl.U16(Dg.EndRightX + i * 4 + 2),
                Band1From = ovl.U8(Dg.EndPara1Y + i),
                Band1To = ovl.U8(Dg.EndPara2Y + i),
                X = ovl.U8(Dg.EndFirstLineX + i),
                Y = ovl.U8(Dg.EndTextY + i),
                Space = font.DefaultSpace
            };
            // A 16-bit offset per screen locates its passage inside END.DAT.
            byte[] passage = Screen.TextAt(ends, ovl.U16(Dg.EndTextOffsets + i * 2));
            screen.Text(passage, font, layout);
            // Words keeps the passage as plain trimmed text alongside the drawn picture.
            all.Add(new StoryScreen { Picture = screen, Text = Screen.Plain(passage).Trim() });
        }

        Screen finis = new Screen();
        // The closing picture is drawn at x 40, y 0 and carries no text.
        finis.Draw(new PictureFile(Read("ENDSC.16"))[0], 40, 0);
        all.Add(new StoryScreen { Picture = finis, Text = "" });
        return all;
    }

    /// <summary>
    /// The six story screens, then the certificate drawn over the closing picture, which stays up.
    /// </summary>
    public static IEnumerable<Beat> Finale(string dir, DataOvl ovl, string avatar, int year, int month, int day)
    {
        // As an iterator, Finale does this loading only when the first beat is requested.
        List<StoryScreen> screens = Load(dir, ovl);
        for (int i = 0; i < Screens; i++)
        {
            // Only the six story screens are yielded here; the seventh appears only behind the
            // certificate.
            yield return new Beat { Kind = BeatKind.Picture, Picture = screens[i].Picture, Words = screens[i].Text };
        }

        List<(string Line, bool Runic)> rows = Certificate.Lines(ovl, avatar, year, month, day);
        Screen screen = Certificate.Render(rows,
            new FixedFont(System.IO.File.ReadAllBytes(U5Data.FindFile(dir, "IBM.CH"))),
            new FixedFont(System.IO.File.ReadAllBytes(U5Data.FindFile(dir, "RUNES.CH"))),
            screens[6].Picture);
        // Endless keeps the certificate on screen rather than moving on.
        yield return new Beat { Kind = BeatKind.Picture, Picture = screen, Words = Certificate.Plain(rows), Endless = true };
    }
}

/// <summary>
/// The certificate: the date you finished written out in words, a runic passage, and how long
/// you were at it. All text comes out of the overlay's strings; runic lines are drawn with
/// RUNES.CH, the rest with IBM.CH.
/// </summary>
public static class Certificate
{
    /// <summary>
    /// Each table holds 16-bit string offsets indexed by number, read through P.
    /// </summary>
    private const int Numbers = 0x3E0A;
    private const int Tens = 0x3E2E;
    private const int Ordinals = 0x3E40;
    private const int Ordinals20 = 0x3E18;

    private const int SBeIt = 0x8332;
    private const int SThe = 0x8348;
    private const int SDayOf = 0x834E;
    private const int SThe2 = 0x8358;
    private const int SMonth = 0x835E;
    private const int SOfTheYear = 0x8366;
    private const int SHundred = 0x8374;
    private const int SBlank = 0x837E;
    private const int STheAvatar = 0x8382;
    private const int SReport = 0x8414;
    private const int SYear = 0x8438;
    private const int SS = 0x843E;
    private const int SComma = 0x8440;
    private const int SMonthW = 0x8444;
    private const int SS2 = 0x844C, SComma2 = 0x844E, SDay = 0x8452, SS3 = 0x8458, SNl = 0x845A;
    private const int SOrigin = 0x845C, SHyphen = 0x82C6, STh = 0x831E, STwent = 0x8322, SIeth = 0x8328, SYHyphen = 0x832E;

    /// <summary>The date the time at it is counted from.</summary>
    public const int StartYear = 139;
    public const int StartMonth = 4;
    public const int StartDay = 5;

    /// <summary>
    /// Entry i sits at table + 2i, and an offset of zero yields an empty string instead of a read.
    /// </summary>
    private static string P(DataOvl ovl, int table, int i)
    {
        int offset = ovl.U16(table + 2 * i);
        return offset == 0 ? "" : ovl.CStr(offset);
    }

    /// <summary>A number in words.</summary>
    public static string Number(DataOvl ovl, int n) =>
        n > 20
            ? P(ovl, Tens, n / 10) + (n % 10 == 0 ? "" : ovl.CStr(SHyphen) + P(ovl, Numbers, n % 10))
            : P(ovl, Numbers, n);

    /// <summary>An ordinal number in words.</summary>
    public static string Ordinal(DataOvl ovl, int n) =>
        n < 13
            ? P(ovl, Ordinals, n)
            : n < 20
                ? Number(ovl, n) + ovl.CStr(STh)
                : n == 20
                    ? ovl.CStr(STwent) + ovl.CStr(SIeth)
                    : ovl.CStr(STwent) + ovl.CStr(SYHyphen) + P(ovl, Ordinals20, n);

    /// <summary>How long you were at it, counted from the start date in months of 28 days
    /// and years of 13 months.</summary>
    public static (int Years, int Months, int Days) Elapsed(int year, int month, int day)
    {
        // Days borrow a 28-day month and months borrow a 13-month year. For example, year 140,
        // month 2, day 3 gives days 3 + 23 = 26 and months 2 - 5 = -3, which becomes 10, with
        // years 140 - 139 - 1 = 0.
        int years = year - StartYear;
        int months = month - StartMonth;
        int days = day - StartDay;
        if (days < 0)
        {
            days = day + 23;
            months = month - 5;
        }

        // Reached either directly or after the day borrow has already taken one month.
        if (months < 0)
        {
            months += 13;
            years = year - StartYear - 1;
        }

        return (years, months, days);
    }

    /// <summary>The saved things, each its own string.</summary>
    private static readonly int[] Saved =
    {
        0x8390,
        0x83A0,
        0x83B2,
        0x83CA,
        0x83DE
    };

    /// <summary>The runic passage, in two strings.</summary>
    public static readonly int[] Runic = { 0x83EE, 0x8404 };

    /// <summary>
    /// Runic rows are converted through ShrineData.Runes, and every row ends with a newline, the
    /// last one included.
    /// </summary>
    public static string Plain(List<(string Line, bool Runic)> lines)
    {
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        foreach ((string Line, bool Runic) row in lines)
        {
            text.Append(row.Runic ? ShrineData.Runes(row.Line) : row.Line).Append('\n');
        }

        return text.ToString();
    }

    /// <summary>
    /// Returns a fresh screen, optionally starting from a copy of scroll's pixels.
    /// </summary>
    public static Screen Render(List<(string Line, bool Runic)> lines, FixedFont ibm, FixedFont runes, Screen scroll = null)
    {
        Screen screen = new Screen();
        // The closing picture is drawn behind the lines.
        if (scroll is not null)
        {
            // Copies screen.Pixels.Length pixels, so scroll must hold at least that many.
            System.Array.Copy(scroll.Pixels, screen.Pixels, screen.Pixels.Length);
        }

        // Rows start at y 8 and step 8 pixels, one per list entry, in order.
        int row = 8;
        foreach ((string Line, bool Runic) item in lines)
        {
            // Centres the row by its character count times the fixed glyph size; runic rows use
            // the runes font and the rest the IBM font.
            int x = (Screen.Width - item.Line.Length * FixedFont.Size) / 2;
            (item.Runic ? runes : ibm).Draw(screen, item.Line, x, row, item.Runic ? 4 : 6);
            row += 8;
        }

        return screen;
    }

    /// <summary>What sits on the certificate, line by line: the date and the saved things, the
    /// runic passage (each non-empty line runic), then how long you were at it.</summary>
    public static List<(string Line, bool Runic)> Lines(DataOvl ovl, string avatar, int year, int month, int day)
    {
        // Filled both directly and through the local Rows helper, which captures this list.
        var lines = new List<(string, bool)>();

        System.Text.StringBuilder date = new System.Text.StringBuilder();
        date.Append(S(SBeIt));
        date.Append(S(SThe)).Append(Ordinal(ovl, day)).Append(S(SDayOf));
        date.Append(S(SThe2)).Append(Ordinal(ovl, month)).Append(S(SMonth));
        date.Append(S(SOfTheYear));
        // The year is written in two parts: 141 becomes Number(1), the hundred string, then
        // Number(41), which is Tens entry 4, the hyphen string and Numbers entry 1.
        date.Append(Number(ovl, year / 100)).Append(S(SHundred));
        date.Append(Number(ovl, year % 100)).Append(S(SBlank));
        date.Append(avatar).Append(S(STheAvatar));
        foreach (int saved in Saved)
        {
            date.Append(S(saved));
        }

        string signature = date.ToString();
        // Dropping a trailing newline keeps Rows from adding an empty final row.
        if (signature.EndsWith("\n"))
        {
            signature = signature.Substring(0, signature.Length - 1);
        }

        Rows(signature);

        // The two strings are joined before splitting, so a line may span them; whatever follows
        // the last newline is skipped, and empty lines become plain rows.
        string[] runic = (S(Runic[0]) + S(Runic[1])).Split('\n');
        for (int i = 0; i < runic.Length - 1; i++)
        {
            lines.Add((runic[i], runic[i].Length > 0));
        }

        // Each part appears only when nonzero, gets its plural string above 1, and is followed by
        // a comma string only if a later part follows. Elapsed (0, 10, 26) gives the report text,
        // 10, month word, plural, comma, then 26, day word, plural.
        var (years, months, days) = Elapsed(year, month, day);
        System.Text.StringBuilder report = new System.Text.StringBuilder(S(SReport));
        if (years != 0)
        {
            report.Append(years).Append(S(SYear));
            if (years > 1)
            {
                report.Append(S(SS));
            }

            if (months != 0 || days != 0)
            {
                report.Append(S(SComma));
            }
        }

        if (months != 0)
        {
            report.Append(months).Append(S(SMonthW));
            if (months > 1)
            {
                report.Append(S(SS2));
            }

            if (days != 0)
            {
                report.Append(S(SComma2));
            }
        }

        if (days != 0)
        {
            report.Append(days).Append(S(SDay));
            if (days > 1)
            {
                report.Append(S(SS3));
            }
        }

        // The newline and origin strings end the report, which Rows then splits into separate
        // rows.
        report.Append(S(SNl)).Append(S(SOrigin));
        Rows(report.ToString());
        return lines;

        // Each line of the text as a plain row.
        void Rows(string s)
        {
            foreach (string line in s.Split('\n'))
            {
                lines.Add((line, false));
            }
        }

        // Reads the zero-terminated overlay string at the given offset.
        string S(int dg) => ovl.CStr(dg);
    }
}
