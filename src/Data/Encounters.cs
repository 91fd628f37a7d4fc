/*
 * Random encounters: Rate sets a per-step chance out of 30 from the tile, the hour and the world,
 * and Roll tests it. Choose then picks a monster tile from weighted byte tables in the overlay,
 * with land, sea and underworld sets.
 */
using System;

namespace Bretaheim.Data;

public static class Encounters
{
    const int LandTiles = 0x2bc0, LandWeights = 0x2bdc, LandCount = 12;
    const int SeaTiles = 0x2bd4, SeaWeights = 0x2bf0, SeaCount = 6;
    public const int Whirlpool = 236, PirateShip = 44, SandTrap = 224;
    const int UnderLandTiles = 0x2bcc, UnderLandWeights = 0x2be8, UnderLandCount = 7;
    const int UnderWaterTiles = 0x2bda, UnderWaterWeights = 0x2bf6, UnderWaterCount = 2;
    public const int UnderSwamp = 248;

    public static int Rate(byte tile, int hour, bool underworld = false)
    {
        if (underworld) return 3;
        // Tiles 32-38 rate 0, tile 4 and tiles 9-15 rate 2, and everything else rates 1. Hours
        // 20:00 to 04:59 add 3.
        int r = (tile >= 32 && tile <= 38) ? 0
              : tile == 4 || (tile > 8 && tile < 16) ? 2 : 1;
        if (hour >= 20 || hour < 5) r += 3;
        return r;
    }

    /// <summary>
    /// A roll of 1-30 must fall below the rate, so the chance is (rate-1)/30. Rates 0 and 1 never
    /// trigger, and rate 4 gives 3/30.
    /// </summary>
    public static bool Roll(byte tile, int hour, Random rnd, bool underworld = false) =>
        rnd.Next(1, 31) < Rate(tile, hour, underworld);

    public static int Choose(DataOvl ovl, byte tile, Random rnd, bool underworld = false)
    {
        if (tile < 4 || tile > 95 && tile < 112 || tile > 211 && tile < 216 || tile > 227 && tile < 232)
        {
            // Only rolls 0-15 out of 0-64 go on, a 16/65 chance.
            if (rnd.Next(0, 65) >= 0x10) return 0;
            if (underworld) return Weighted(ovl, UnderWaterTiles, UnderWaterWeights, UnderWaterCount, rnd);
            // Tile 1 gets a 1-in-8 whirlpool.
            if (tile == 1 && rnd.Next(0, 8) == 7) return Whirlpool;
            return Weighted(ovl, SeaTiles, SeaWeights, SeaCount, rnd);
        }
        if (tile == 7) return rnd.Next(0, 4) != 0 ? 0 : SandTrap;
        if (tile == 4 & underworld) return UnderSwamp;
        // This covers tiles below 16 except 12 and 13, plus tiles 48-51.
        if (tile != 12 && tile != 13 && (tile < 16 || (tile & 0xfc) == 0x30))
        {
            if (!underworld) return Weighted(ovl, LandTiles, LandWeights, LandCount, rnd);
            return Weighted(ovl, UnderLandTiles, UnderLandWeights, UnderLandCount, rnd);
        }
        return 0;
    }

    static int Weighted(DataOvl ovl, int tiles, int weights, int count, Random rnd)
    {
        // r (0-255) works down the weights, and the last entry takes whatever remains. With
        // weights 100, 100 and r=150, one subtraction leaves 50, which picks index 1.
        int r = rnd.Next(0, 256), i = 0;
        while (i < count - 1 && ovl.U8(weights + i) <= r) r -= ovl.U8(weights + i++);
        return ovl.U8(tiles + i);
    }

    // Kind = (monster_tile + 256 - 320) / 4.
    public static int TypeOf(int monsterTile) =>
        monsterTile == PirateShip || monsterTile == Whirlpool ? -1
      : monsterTile < 64 ? -1 : (monsterTile + 256 - CreatureColours.FirstTile) / CreatureColours.Frames;

    // Uniform on 1..group size.
    public static int Count(CreatureStats stats, Random rnd) => rnd.Next(1, Math.Max(1, stats.GroupSize) + 1);
}
