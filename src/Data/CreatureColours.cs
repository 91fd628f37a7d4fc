using System.Linq;

namespace Bretaheim.Data;

/// <summary>The world's own sprite for each kind of monster — read from the dungeon tileset.</summary>
///
/// Tile 320+4t+f is kind-t frame f.
public static class CreatureColours
{
    /// <summary>
    /// Shark's sprite shares its blues with the water, so hue 1 and 9 are ignored for it.
    /// </summary>
    public const int FirstTile = 320, Frames = 4, Shark = 19;
    /// <summary>
    /// Each group is a dark and bright EGA colour of one hue; the last also holds the greys.
    /// </summary>
    static readonly int[][] Hues = { new[]{1,9}, new[]{2,10}, new[]{3,11}, new[]{4,12}, new[]{5,13}, new[]{6,14}, new[]{7,8,15} };

    // Index 0 is the world's own black.

    public static int[] Histogram(TileSet tiles, int type) =>
        Enumerable.Range(0, Frames).SelectMany(f => tiles.Pixels(FirstTile + Frames * type + f))
                  .Aggregate(new int[16], (c, b) => { c[b]++; return c; });

    /// <summary>Average colour of the dominant hue;
    /// null if the sprite has no drawn pixel in any hue.</summary>
    public static int? Dominant(TileSet tiles, int type)
    {
        var count = Histogram(tiles, type);
        // Black is the background and is never counted.
        count[0] = 0;
        if (type == Shark) { count[1] = count[9] = 0; }
        // On a tie, the earlier hue group wins.
        var hue = Hues.OrderByDescending(h => h.Sum(c => count[c])).First();
        int n = hue.Sum(c => count[c]);
        if (n == 0) return null;
        double r = 0, g = 0, b = 0;
        foreach (int c in hue) { int rgb = TileSet.EgaPalette[c]; r += ((rgb >> 16) & 255) * count[c]; g += ((rgb >> 8) & 255) * count[c]; b += (rgb & 255) * count[c]; }
        // Weighted mean per channel: 3 pixels of 0x0000AA and 1 of 0x5555FF give blue 0xBB.
        return ((int)System.Math.Round(r / n) << 16) | ((int)System.Math.Round(g / n) << 8) | (int)System.Math.Round(b / n);
    }
}

public class CreatureStats
{
    public int Type, Dexterity, Skill, Armour, Damage, HitPoints, GroupSize, Treasure;
    public ushort Flags;
    public bool Thief => (Flags & 2) != 0;
    public bool Poisonous => (Flags & 4) != 0;
    public bool Undead => (Flags & 32) != 0;

    public static CreatureStats Of(DataOvl ovl, int type)
    {
        var s = ovl.MonsterStats(type);
        return new CreatureStats
        {
            Type = type, Dexterity = s[0], Skill = s[1], Armour = s[2],
            Damage = s[3], HitPoints = s[4], GroupSize = s[5], Treasure = s[6],
            Flags = ovl.MonsterFlags(type),
        };
    }
}
