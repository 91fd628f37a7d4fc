using System;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core {

// Where the second land sits: the underworld's grid lies a fixed number of tiles east of
// Britannia's.
public static class Continents {
    public const int UnderworldOffsetTiles = 300;
    public const float ValheimEdge = 10500f;

    // The underworld grid's origin along X.
    public static float UnderworldOriginX(float tileMetres) { return UnderworldOffsetTiles * tileMetres; }
    // Whether a world position sits over the underworld's grid rather than Britannia's - the
    // midpoint between the two origins.
    public static bool InUnderworld(float wx, float tileMetres) {
        // Splits at half the underworld's origin: with 32-metre tiles the origin is 9600, so x
        // over 4800 counts as underworld.
        return wx > UnderworldOriginX(tileMetres) / 2;
    }

    // The farthest a world shape reaches from the world centre: the corner of its grid,
    // margin and fade.
    public static float Reach(BritanniaShape shape) {
        // 128 is half of the grid's tiles per side, so half the grid plus its margin and fade, in
        // metres.
        double half = (128 + shape.MarginTiles + shape.FadeTiles) * shape.TileMetres;
        double dx = Math.Abs(shape.OriginX) + half, dz = Math.Abs(shape.OriginZ) + half;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    // The underworld's shape, placed at its origin with its own seed.
    public static BritanniaShape UnderworldShape(WorldMap under, TerrainTable underTerrain, int seed, float tileMetres = 32f) {
        // The seed is changed so the underworld's noise differs from the main land's for the same
        // world seed.
        return new BritanniaShape(under, underTerrain, seed ^ 0x5EED, tileMetres, 16, 6, UnderworldOriginX(tileMetres), 0f) {
            MinWaterDepth = 3.5f,
        };
    }
}
}
