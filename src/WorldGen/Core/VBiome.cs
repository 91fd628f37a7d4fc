namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// A Valheim biome, as the terrain and dressing tables name it. The values are the game's own
    /// Heightmap.Biome flags, so the game-facing callers cast between the two.
    /// </summary>
    public enum VBiome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        Ocean = 256,
        Mistlands = 512,
    }
}
