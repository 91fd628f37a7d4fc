/*
 * Reads the moon phases for each of 28 days from a 56-byte table, two bytes per day, and from them
 * and the hour derives where the moongates lead. Describe combines the phase names, GatesUp and
 * Destination into one line of text.
 */
using System;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// The moons' twenty-eight days of phase, and where the moongates lead.
/// </summary>
public sealed class Moons
{
    public const int Phases = 8;

    /// <summary>The moongates' destination when they lead to the Shrine of Spirituality.</summary>
    public const int Spirituality = -1;

    private readonly byte[] table;

    public Moons(byte[] glyphs)
    {
        if (glyphs.Length < 56) throw new ArgumentException("the moon table has 28 days of two glyphs");
        table = glyphs;
    }

    public static Moons Of(DataOvl ovl) => new Moons(ovl.Bytes(7898, 56));

    /// <summary>
    /// Subtracts 0x30 and keeps the low three bits, so 0x34 gives phase 4.
    /// </summary>
    private static int Glyph(byte b) => (b - 0x30) & 7;

    /// <param name="day">1..28, the day of the Ultima month.</param>
    public int Trammel(int day) => Glyph(table[(Math.Max(1, Math.Min(UltimaDate.DaysPerMonth, day)) - 1) * 2]);
    /// <summary>
    /// Days outside 1..28 are clamped. Day d reads byte 2(d-1)+1, the odd byte, while Trammel reads
    /// the even byte before it.
    /// </summary>
    public int Felucca(int day) => Glyph(table[(Math.Max(1, Math.Min(UltimaDate.DaysPerMonth, day)) - 1) * 2 + 1]);

    public static bool GatesUp(int hour) => hour < 5 || hour >= 20;

    public int Destination(UltimaDate now)
    {
        // Checked before the hour, so 0:00 to 0:09 go to Spirituality; Destination does not
        // consult GatesUp.
        if (now.Hour == 0 && now.Minute < 10) return Spirituality;
        if (now.Hour >= 12) return Felucca(now.Day);
        return Trammel(now.Day);
    }

    public static string PhaseName(int phase) => names[phase & 7];

    public string Describe(UltimaDate now)
    {
        string text = $"Trammel {PhaseName(Trammel(now.Day))} ({Trammel(now.Day)}), " +
                      $"Felucca {PhaseName(Felucca(now.Day))} ({Felucca(now.Day)})";
        if (!GatesUp(now.Hour)) return text + "; the moongates are down";
        int to = Destination(now);
        return text + (to == Spirituality
            ? "; the moongates lead to the Shrine of Spirituality"
            : $"; the moongates lead to moonstone {to}");
    }

    private static readonly string[] names =
        { "new", "waxing crescent", "first quarter", "waxing gibbous", "full", "waning gibbous", "last quarter", "waning crescent" };
}
