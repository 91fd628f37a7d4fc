namespace Bretaheim.Data;

using System;

/// <summary>
/// Rules for the furnishings: the well's wishes, the clocks, the visions and digging, with the
/// game's own DATA.OVL strings.
/// </summary>
public static class FurnishingRules
{
    public const int SWell = 0x720C;
    public const int SYes = 0x7226;
    public const int SThyWish = 0x722C;
    public const int SNothing = 0x7238;
    public const int SPoof = 0x7284;
    public const int SNoEffect = 0x728C;
    public const int SFountain = 0x729C;
    public const int SRefreshing = 0x72E0;
    public const int SSun = 0x72F0;
    public const int SNightSky = 0x72FA;
    public const int SPm = 0x730A;
    public const int SAm = 0x7310;
    public const int SDeathVision = 0x74FA;
    public const int SStrangeVision = 0x750A;
    public const int SThouDostSee = 0x751C;
    public const int SBroken = 0x26F2;
    public const int Sphere = 41;
    public const int Telescope = 89;
    public const int Mirror = 157;
    public const int MirrorReflecting = 158;
    public const int MirrorBroken = 159;
    public const int Well = 161;
    public const int ClockA = 250;

    public const int Paws = 22;
    public const int ClockB = 251;

    public const int EmpathAbbey = 31;

    public const int VisionRollMin = 1;
    public const int VisionRollMax = 30;

    public enum WishResult
    {
        Nothing,

        Horse,

        NoEffect
    }

    /// <summary>What a dig turns up.</summary>
    public enum Dig
    {
        Dirt,

        Body,

        Risen,

        Treasure
    }

    public static readonly int[] HorseWords = { 0x7242, 0x724C, 0x7254, 0x7260, 0x7266, 0x726E };

    /// <summary>A wish at the well: a horse word grants a horse at locations 22 and 31 and has no
    /// effect elsewhere.</summary>
    public static WishResult Wish(DataOvl ovl, string wish, int location)
    {
        // Only the first twelve letters count.
        wish = (wish ?? "").Trim();
        if (wish.Length > 12)
        {
            wish = wish.Substring(0, 12);
        }

        if (wish.Length == 0)
        {
            return WishResult.Nothing;
        }

        foreach (int dg in HorseWords)
        {
            // A horse word anywhere in the wish counts; "ahorsey" matches "horse".
            if (wish.IndexOf(ovl.CStr(dg).Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Locations 22 and 31 are the Paws and EmpathAbbey values.
                return location is Paws or EmpathAbbey ? WishResult.Horse : WishResult.NoEffect;
            }
        }

        return WishResult.NoEffect;
    }

    /// <summary>The words shown for a wish's result.</summary>
    public static string WishWords(DataOvl ovl, WishResult r) =>
        ovl.CStr(r == WishResult.Horse ? SPoof : r == WishResult.NoEffect ? SNoEffect : SNothing).Trim();

    public static string ClockText(DataOvl ovl, TileNames names, int tile, int hour, int minute)
    {
        // A 24-hour clock read as 12-hour: hour 0 shows 12 AM, hour 13 shows 1 PM.
        int shown = hour % 12;
        if (shown == 0)
        {
            shown = 12;
        }

        return (names[tile] + shown + ":" + minute.ToString("00") + ovl.CStr(hour < 12 ? SAm : SPm)).Trim();
    }

    /// <summary>A strange vision comes when the roll is below the intelligence.</summary>
    public static bool StrangeVision(int intelligence, int roll) => roll < intelligence;

    /// <summary>A dig: below 40 only dirt, 40 to 74 a body, 75 to 84 the risen, 85 and above treasure.</summary>
    public static Dig DigUp(int roll)
    {
        // The ranges are 0 to 39, 40 to 74, 75 to 84 and 85 up. A negative roll gives dirt.
        return roll >= 40 ? roll >= 75 ? roll >= 85 ? Dig.Treasure : Dig.Risen : Dig.Body : Dig.Dirt;
    }
}
