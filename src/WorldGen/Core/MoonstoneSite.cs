/*
 * Records a moonstone as carried, or buried at map x, y, z with an optional world x and z, and
 * turns that into and out of a short text. Format and TryParse round-trip the "carried" word,
 * "x,y,z" or "x,y,z,wx,wz". Equality ignores every other field of a carried site.
 */
using System.Globalization;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// Where a moonstone sits in the world now — buried or carried. The optional
/// world x/z may be absent, which is why a reader must treat the coordinates
/// as optional.
/// </summary>
public struct MoonstoneSite : System.IEquatable<MoonstoneSite>
{
    public const string Carried = "carried";

    public bool Buried;
    public int X;
    public int Y;
    public int Z;
    public float? WorldX;
    public float? WorldZ;

    public static MoonstoneSite At(int x, int y, int z = 0, float? wx = null, float? wz = null) => new MoonstoneSite
    {
        Buried = true, X = x, Y = y, Z = z, WorldX = wx, WorldZ = wz
    };

    /// <summary>
    /// default leaves Buried false, which is what marks a site as carried.
    /// </summary>
    public static MoonstoneSite InPack => default;

    public string Format()
    {
        if (!Buried) return Carried;
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        string text = $"{X},{Y},{Z}";
        if (WorldX != null && WorldZ != null)
            text += $",{((float)WorldX).ToString("0.##", inv)},{((float)WorldZ).ToString("0.##", inv)}";
        return text;
    }

    public static bool TryParse(string? text, out MoonstoneSite site)
    {
        site = InPack;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text!.Trim();
        if (text == Carried) return true;
        string[] parts = text.Split(',');
        // Three parts give map coordinates only and five add world x and z; any other count fails.
        if (parts.Length != 3 && parts.Length != 5) return false;
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (!int.TryParse(parts[0], NumberStyles.Integer, inv, out int x) ||
            !int.TryParse(parts[1], NumberStyles.Integer, inv, out int y) ||
            !int.TryParse(parts[2], NumberStyles.Integer, inv, out int z)) return false;
        site = At(x, y, z);
        if (parts.Length == 5)
        {
            if (!float.TryParse(parts[3], NumberStyles.Float, inv, out float wx) ||
                !float.TryParse(parts[4], NumberStyles.Float, inv, out float wz)) return false;
            site.WorldX = wx;
            site.WorldZ = wz;
        }
        return true;
    }

    /// <summary>
    /// Only tiles 0x2C, 0x2D and 4 through 10 accept a buried stone.
    /// </summary>
    public static bool CanBuryOn(byte tile) => tile == 0x2C || tile == 0x2D || (tile > 3 && tile < 11);

    public bool Equals(MoonstoneSite o) => Buried == o.Buried &&
        (!Buried || (X == o.X && Y == o.Y && Z == o.Z && WorldX == o.WorldX && WorldZ == o.WorldZ));
    public override bool Equals(object? obj) => obj is MoonstoneSite s && Equals(s);
    /// <summary>
    /// Carried sites share -1, matching Equals treating them all as one.
    /// </summary>
    public override int GetHashCode() => Buried ? (X * 256 + Y) * 4 + Z : -1;
    public override string ToString() => !Buried ? Carried
        : $"buried at ({X},{Y}){(Z != 0 ? " below" : "")}";
}
