/*
 * Checks how BritanniaShape turns the made-up Ultima V map into world heights, tile lookups,
 * biomes, flattened settlement sites and coast dressing. The GameDataFolder fixture supplies the
 * data folder, which is loaded once per test class. Each test builds its own shape from that map,
 * the terrain table in mappings/terrain.json and a seed. The Inside helper finds a sample point in
 * the middle of a given kind of tile, and the tests query heights, biomes and dressing picks
 * around it.
 */
using System;
using System.IO;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using Xunit;

public class BritanniaShapeTests : IClassFixture<GameDataFolder>
{
    // The made-up map's tiles: deep water, forest, mountains, a towne.
    private const byte Deep = 1, Forest = 10, Peaks = 13, Town = 20;
    /// <summary>
    /// Static, so the file is read once when the class is first used; TerrainTable.Parse then runs
    /// anew for every shape built.
    /// </summary>
    private static readonly string Json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mappings", "terrain.json"));
    private readonly U5Data data;
    public BritanniaShapeTests(GameDataFolder folder) => data = U5Data.Load(folder.Dir);

    /// <summary>
    /// Each call builds a fresh shape, so sites set in one test never reach another, and two calls
    /// with the same seed can be compared.
    /// </summary>
    private BritanniaShape Shape(int seed = 1) => new BritanniaShape(data.Britannia, TerrainTable.Parse(Json), seed, 32f);

    /// <summary>The middle of a tile with the same tile all round it.</summary>
    private static (float X, float Z) Inside(BritanniaShape s, byte tile)
    {
        // Scans row by row and returns the first tile whose 3x3 block is all the wanted tile. d
        // runs 0 to 8 with offsets d%3-1 and d/3-1, so d=0 is (-1,-1), d=4 is the tile itself and
        // d=8 is (+1,+1). If no such block exists, it throws.
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                bool all = true;
                for (int d = 0; d < 9; d++) all &= s.Map[x + d % 3 - 1, y + d / 3 - 1] == tile;
                if (!all) continue;
                s.TileCentre(x, y, out float wx, out float wz);
                return (wx, wz);
            }
        throw new InvalidOperationException("no tile " + tile);
    }

    [Fact]
    public void SeaLiesBelowSeaLevelAndMountainsWellAbove()
    {
        var s = Shape();
        var (sx, sz) = Inside(s, Deep);
        var (mx, mz) = Inside(s, Peaks);
        // Deep water must lie lower than minus MinWaterDepth, and the peaks must stand above 20.
        Assert.True(s.Height(sx, sz) < -s.MinWaterDepth);
        Assert.True(s.Height(mx, mz) > 20f);
    }

    [Fact]
    public void TileCentreAndToTileAreInverseAndTileYRunsAgainstWorldZ()
    {
        var s = Shape();
        s.TileCentre(37, 200, out float x, out float z);
        s.TileCentre(37, 201, out _, out float south);
        // Converting a tile centre back gives the tile's middle, 37.5 and 200.5. Tile row 201 has
        // a smaller z than row 200, so tile y grows as world z falls.
        s.ToTile(x, z, out double tx, out double ty);
        Assert.Equal(37.5, tx, 4);
        Assert.Equal(200.5, ty, 4);
        Assert.True(south < z);
        Assert.Equal(s.Map[37, 200], s.TileAt(x, z));
    }

    [Fact]
    public void ASiteFlattensItsSquareToItsBaseLowersItsBasementAndBlendsBack()
    {
        var s = Shape();
        var (x, z) = Inside(s, Peaks);
        // A site of Half 32 and Base 5 sits on the peaks, with one basement cell marked at an
        // offset of (11, 9) from the centre.
        var site = new SettlementSite { CentreX = x, CentreZ = z, Half = 32, Tile = 2, Base = 5, Basement = new bool[1024] };
        site.Basement[site.Cell(x + 11, z + 9)] = true;
        s.SetSites(new[] { site });
        // (-20, +31) lies within Half of the centre, so the ground there is flat at the base. The
        // basement cell lies Depth lower.
        Assert.Equal(5f, s.Height(x - 20, z + 31));
        Assert.Equal(5f - site.Depth, s.Height(x + 11, z + 9));
        float blend = s.Height(x + 39, z), natural = s.NaturalHeight(x + 39, z);
        // 39 out from the centre, the height lies strictly between the base and the natural
        // ground. At 47 out it equals the natural height again, so the blend ends somewhere
        // between those two distances.
        Assert.InRange(blend, 5.01f, natural - 0.01f);
        Assert.Equal(s.NaturalHeight(x + 47, z), s.Height(x + 47, z));
    }

    [Fact]
    public void TheUnderworldShapeSitsAtItsOrigin()
    {
        // The underworld is built through Continents with the underworld terrain table. Its tile
        // (128,128) centres at (9616, -16), a point InUnderworld accepts.
        var u = Continents.UnderworldShape(data.Underworld, TerrainTable.Parse(Json, underworld: true), 1);
        u.TileCentre(128, 128, out float x, out float z);
        Assert.Equal(9616f, x);
        Assert.Equal(-16f, z);
        Assert.True(Continents.InUnderworld(x, u.TileMetres));
        Assert.Equal(data.Underworld[128, 128], u.TileAt(x, z));
    }

    [Fact]
    public void TheSameSeedGivesTheSameHeightAndAnotherSeedAnother()
    {
        var (x, z) = Inside(Shape(), Peaks);
        // Two shapes with seed 7 agree at a point off the tile centre, while seed 8 gives a
        // different height there.
        Assert.Equal(Shape(7).Height(x + 5, z), Shape(7).Height(x + 5, z));
        Assert.NotEqual(Shape(7).Height(x + 5, z), Shape(8).Height(x + 5, z));
    }

    [Fact]
    public void AForestTileIsBlackForestTheSeaOceanAndATownTakesItsNeighboursBiome()
    {
        var s = Shape();
        var (fx, fz) = Inside(s, Forest);
        var (sx, sz) = Inside(s, Deep);
        Assert.Equal(VBiome.BlackForest, s.Biome(fx, fz));
        Assert.Equal(VBiome.Ocean, s.Biome(sx, sz));
        // Tile (128,120) of the made-up map is a towne, and its land biome comes out as Meadows
        // from the tiles around it.
        Assert.Equal(Town, s.Map[128, 120]);
        Assert.Equal(VBiome.Meadows, s.LandBiomeOfTile(128, 120));
    }

    [Fact]
    public void DressingTakesTheFirstCoastRuleWhoseBandHoldsTheCellOnDryLand()
    {
        var s = Shape();
        // Both rules measure from the coast: the first covers 0 to 4 and the second 0 to 20, so
        // the first wins near the shore. The second rule's Ocean entry must never show, since
        // every pick checked is either near or far.
        var dressing = Dressing.Parse("{\"rules\": [" +
            "{\"name\": \"near\", \"edge\": \"coast\", \"from\": 0, \"to\": 4, \"chance\": 1, \"prefabs\": {\"*\": [\"near\"]}}," +
            "{\"name\": \"far\", \"edge\": \"coast\", \"from\": 0, \"to\": 20, \"chance\": 1, \"prefabs\": {\"Ocean\": [\"sea\"], \"*\": [\"far\"]}}]}");
        int near = 0, far = 0;
        // A strip across the island's eastern shore, from the deep sea inland.
        for (int cx = 3800 / 3; cx > 2000 / 3; cx--)
            for (int cz = -3; cz <= 3; cz++)
            {
                string prefab = dressing.Pick(s, cx, cz, out float x, out float z, out float height, out _);
                if (prefab == null) continue;
                float d = s.CoastDistance(x, z, out float fromCoast) - fromCoast;
                // A picked spot stands on dry land, between 0.3 and 60 high, and its distance d
                // from the coast chooses the rule: below 4 gives near, otherwise far, up to 20.
                Assert.InRange(height, 0.3f, 60f);
                Assert.Equal(d < 4 ? "near" : "far", prefab);
                Assert.InRange(d, 0f, 20f);
                if (prefab == "near") near++; else far++;
            }
        Assert.True(near > 0 && far > 0);
    }
}
