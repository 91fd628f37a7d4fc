/*
 * Loads eight shrines' names, mantras, stems, words of power, map positions and three stat flags
 * from the overlay once, at construction. Quest and codex texts and other messages are read on
 * demand from the MISCMSG bytes, and shrine and codex map tiles are read from the MISCMAPS bytes.
 * `Available` checks that both files can be found before `Load` reads them.
 */
using System.Text;

namespace Bretaheim.Data;

/// <summary>
/// The shrines: virtues, mantras, words of power, their map positions,
/// the quest and codex texts from MISCMSG.DAT and the maps from MISCMAPS.DAT.
/// </summary>
public class ShrineData
{
    /// <summary>
    /// Every per-shrine array has this length, and shrine indexes run from 0 to 7.
    /// </summary>
    public const int Count = 8;
    public const int Spirituality = 6;
    public const int Humility = 7;

    /// <summary>
    /// Tables of eight 2-byte overlay pointers, read at base + 2 * shrine.
    /// </summary>
    private const int VirtueNames = 0x1f4e;
    private const int Mantras = 0x1f5e;
    private const int Stems = 0x4b3e;
    private const int QuestTexts = 0x4b5e;
    private const int CodexTexts = 0x4b6e;

    /// <summary>
    /// One byte per shrine; any nonzero byte sets the matching flag.
    /// </summary>
    private const int StrFlag = 0x4b7e;
    private const int DexFlag = 0x4b86;
    private const int IntFlag = 0x4b8e;

    private const int WordsOfPower = 0x4502;

    /// <summary>
    /// `Msg` maps an overlay-style offset to a file offset by subtracting MiscBase and adding
    /// MiscFile. For example, `SKneel` maps to 939 + 46475 - 45598 = 1816.
    /// </summary>
    private const int MiscBase = 45598;
    private const int MiscFile = 939;

    public const int SKneel = 46475;
    public const int SMeditate = 46518;
    public const int SUnfocused = 46558;
    public const int SOrdained = 46591;
    public const int SQuest = 46636;
    public const int SReturn = 46697;
    public const int SOffer = 46738;
    public const int SNoGold = 46777;
    public const int SWellDone = 46807;
    public const int SBookOpen = 46851;
    public const int SPage = 46899;
    public const int SHowDidYou = 46940;
    public const int SWind = 46963;
    public const int SApproach = 47308;
    public const int SCodexLies = 47353;
    public const int SMantra = 38286;
    public const int SAlakazam = 38314;
    public const int SStrength = 38328;
    public const int SDexterity = 38342;
    public const int SIntelligence = 38356;
    public const int SThouDostRead = 38378;
    public const int SRestored = 17538;
    public const int SWordUttered = 17623;
    public const int SPassSeeker = 11118;
    public const int SNotOnQuest = 11134;
    public const int SPassageDenied = 11169;
    public const int SRuins = 10959;

    /// <summary>
    /// Start offsets of the two maps inside the MISCMAPS bytes.
    /// </summary>
    public const int ShrineMap = 176;
    public const int CodexMap = 352;
    /// <summary>
    /// The maps are 11 tiles across, but `MapTile` steps 16 bytes per row.
    /// </summary>
    public const int MapSize = 11;

    /// <summary>The last page of each Codex volume.</summary>
    public static readonly int[] FinalPages = { 47005, 47087, 47146, 47262 };

    /// <summary>
    /// Each array is filled once in the constructor and indexed by shrine number.
    /// </summary>
    public readonly string[] Virtues = new string[Count];
    public readonly string[] MantraWords = new string[Count];
    public readonly string[] Stem = new string[Count];
    public readonly string[] Words = new string[Count];
    /// <summary>
    /// X and Y hold each shrine's world-map tile, which `At` searches.
    /// </summary>
    public readonly int[] X = new int[Count], Y = new int[Count];
    public readonly bool[] Str = new bool[Count], Dex = new bool[Count], Int = new bool[Count];

    /// <summary>The rune substitutions.</summary>
    public static string Runes(string s)
        => s.Replace("@", " ").Replace("[", "TH").Replace("^", "EA")
            .Replace("_", "ST").Replace("]", "NG").Replace("o\n", ".\n").TrimEnd('o');

    /// <summary>
    /// The overlay is kept so that `Quest`, `CodexWords` and `Ovl` can read it later.
    /// </summary>
    private readonly DataOvl ovl;
    private readonly byte[] misc;
    private readonly byte[] maps;

    public ShrineData(DataOvl ovl, byte[] miscmsg, byte[] miscmaps)
    {
        this.ovl = ovl;
        misc = miscmsg;
        maps = miscmaps;
        // Reads all eight shrines' fields from the same index into each table.
        for (int i = 0; i < Count; i++)
        {
            Virtues[i] = ovl.CStr(ovl.U16(VirtueNames + 2 * i));
            MantraWords[i] = ovl.CStr(ovl.U16(Mantras + 2 * i));
            Stem[i] = ovl.CStr(ovl.U16(Stems + 2 * i));
            Words[i] = ovl.CStr(ovl.U16(WordsOfPower + 2 * i));
            X[i] = ovl.U8(Dg.ShrineX + i);
            Y[i] = ovl.U8(Dg.ShrineY + i);
            // The flags record only whether the byte is zero or nonzero.
            Str[i] = ovl.U8(StrFlag + i) != 0;
            Dex[i] = ovl.U8(DexFlag + i) != 0;
            Int[i] = ovl.U8(IntFlag + i) != 0;
        }
    }

    /// <summary>
    /// Reads both whole files from disk at load time.
    /// </summary>
    public static ShrineData Load(string dir, DataOvl ovl) => new(ovl,
        System.IO.File.ReadAllBytes(U5Data.FindFile(dir, "MISCMSG.DAT")),
        System.IO.File.ReadAllBytes(U5Data.FindFile(dir, "MISCMAPS.DAT")));

    /// <summary>True when both shrine data files are present.</summary>
    public static bool Available(string dir)
        => U5Data.FindFile(dir, "MISCMSG.DAT") != null
            && U5Data.FindFile(dir, "MISCMAPS.DAT") != null;

    /// <summary>The shrine standing on this world-map tile.</summary>
    public int At(int x, int y)
    {
        // A shrine at (0, 0) is never reported, so an empty table entry does not match the map
        // origin.
        for (int i = 0; i < Count; i++)
            if (X[i] == x && Y[i] == y && (x != 0 || y != 0)) return i;
        // No shrine stands on this tile.
        return -1;
    }

    /// <summary>A message from MISCMSG.DAT at its region offset.</summary>
    public string Msg(int dg) => CStrAt(misc, MiscFile + dg - MiscBase);

    /// <summary>A string from the main overlay.</summary>
    public string Ovl(int dg) => ovl.CStr(dg);

    /// <summary>The n-th quest text.</summary>
    public string Quest(int i) => CStrAt(misc, MiscFile + ovl.U16(QuestTexts + 2 * i));

    /// <summary>The n-th codex text.</summary>
    public string CodexWords(int i) => CStrAt(misc, MiscFile + ovl.U16(CodexTexts + 2 * i));

    /// <summary>A tile of the shrine or codex map in MISCMAPS.DAT.</summary>
    public byte MapTile(bool codex, int x, int y)
        => maps[(codex ? CodexMap : ShrineMap) + y * 16 + x];

    /// <summary>
    /// Reads bytes from offset o up to a zero byte or the end of the array, dropping the high bit
    /// of each byte. An out-of-range offset gives "".
    /// </summary>
    private static string CStrAt(byte[] d, int o)
    {
        var sb = new StringBuilder();
        for (; o >= 0 && o < d.Length && d[o] != 0; o++) sb.Append((char)(d[o] & 0x7f));
        return sb.ToString();
    }

    /// <summary>
    /// Fixed world tiles for the codex and the gate; the gate is two tiles below the codex.
    /// </summary>
    public const int CodexX = 233, CodexY = 233;
    public const int GateX = 233, GateY = 235;
}
