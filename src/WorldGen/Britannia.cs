/*
 * Holds the shape of the current Britannia world and its underworld, and decides from the seed
 * name whether a loaded world is Britannia at all. Activate first clears the state. On a matching
 * seed it builds both shapes from the loaded Ultima V data and terrain.json, reusing them while
 * the seed and tile size stay the same, then rebuilds the places and settlements, and only after
 * that publishes Active and Under. A failure leaves both null and stores a reason in Failure. The
 * lookups below map world points to a level and to map tiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // Knows, at World.Generate time and afterwards, which worlds are Britannia and what the current
    // one looks like; everything in WorldGen asks here rather than keeping its own copy.
    public static class Britannia
    {
        public const string SeedPrefix = "Britannia";
        public const float SeaLevel = 30f;

        public static BritanniaShape Active { get; private set; }
        // When activation failed, the reason why.
        public static string Failure { get; private set; }
        public static int Seed { get; private set; }
        public static BritanniaShape Under { get; private set; }
        public static List<Poi> Pois { get; private set; } = new List<Poi>();

        /// <summary>
        /// The last built shapes and the seed and tile size they were built for; a world with the
        /// same pair reuses them without reading the terrain file.
        /// </summary>
        private static BritanniaShape cached;
        private static BritanniaShape cachedUnder;
        private static int cachedSeed;
        private static float cachedTile;
        /// <summary>
        /// Parsed from the first terrain.json read and kept for the rest of the session, whatever
        /// seed comes next.
        /// </summary>
        private static TerrainTable terrain;
        private static TerrainTable underTerrain;

        // The level a point is on: the underworld where its area holds the point, else Britannia.
        public static BritanniaShape ShapeAt(float wx, float wz) =>
            Under != null && Continents.InUnderworld(wx, Under.TileMetres) ? Under : Active;
        public static BritanniaShape ShapeAt(Vector3 p) => ShapeAt(p.x, p.z);
        /// <summary>
        /// True only on a Britannia world whose point falls in the underworld area.
        /// </summary>
        public static bool InUnderworld(Vector3 p) => Active != null && ShapeAt(p.x, p.z) == Under && Under != null;
        // 0 is Britannia, any other level the underworld.
        public static BritanniaShape Level(int z) => z == 0 ? Active : Under;

        public static Vector3 TileCentre(int tx, int ty, bool underworld)
        {
            var s = underworld ? Under : Active;
            s.TileCentre(tx, ty, out var x, out var z);
            return new Vector3(x, SeaLevel + s.Height(x, z), z);
        }

        // A point in map tiles, wrapped to the 256-tile map, and the level it's on: 0 above, -1 below.
        public static (int tx, int ty, int z) Tile(Vector3 p)
        {
            var s = ShapeAt(p);
            s.ToTile(p.x, p.z, out var tx, out var ty);
            // The value is floored before masking so that negative coordinates wrap too: a tile x
            // of -1.2 floors to -2 and masks to 254.
            return ((int)Math.Floor(tx) & 255, (int)Math.Floor(ty) & 255, ReferenceEquals(s, Under) ? -1 : 0);
        }

        public static bool IsBritanniaSeed(string seedName) =>
            seedName != null && seedName.StartsWith(SeedPrefix, StringComparison.OrdinalIgnoreCase);

        public static void Activate(World world)
        {
            ActivateWorld(world);
            // This runs after activation whether activation succeeded or not.
            RiverBanks.WorldChanged();
        }

        private static void ActivateWorld(World world)
        {
            // Cleared first, so a non-Britannia world, missing data or a thrown error leaves no
            // shape from an earlier world behind.
            Active = null;
            Under = null;
            Failure = null;
            if (world == null || world.m_menu || !IsBritanniaSeed(world.m_seedName)) return;
            if (Plugin.U5 == null)
            {
                Fail($"World '{world.m_name}' is a Britannia world but the Ultima V data is not loaded (set UltimaVDirectory and restart).");
                return;
            }
            try
            {
                var tile = Plugin.TileMetres.Value;
                // The shapes are rebuilt when nothing is cached yet, or when the seed or the
                // configured tile size differs from the cached pair.
                if (cached == null || cachedSeed != world.m_seed || cachedTile != tile)
                {
                    var sw = Stopwatch.StartNew();
                    var json = File.ReadAllText(Path.Combine(Plugin.PluginDirectory, "mappings", "terrain.json"));
                    terrain = terrain ?? TerrainTable.Parse(json);
                    underTerrain = underTerrain ?? TerrainTable.Parse(json, underworld: true);
                    cached = new BritanniaShape(Plugin.U5.Britannia, terrain, world.m_seed, tile);
                    cachedUnder = Continents.UnderworldShape(Plugin.U5.Underworld, underTerrain, world.m_seed, tile);
                    cachedSeed = world.m_seed;
                    cachedTile = tile;
                    Plugin.Log.LogInfo($"Britannia and Underworld terrain for seed '{world.m_seedName}' built in {sw.ElapsedMilliseconds} ms");
                }
                // Places, settlements, markers and shrines are redone on every activation, even
                // when the shapes come from the cache.
                Pois = Bretaheim.WorldGen.Core.Pois.Build(Plugin.U5);
                Settlements.Prepare(cached, cachedUnder, Pois);
                PlaceMarkers.Reset();
                Shrines.Reset();
                Seed = world.m_seed;
                Under = cachedUnder;
                // Active is assigned last, so it only becomes non-null once every step above has
                // run.
                Active = cached;
                Plugin.Log.LogInfo($"World '{world.m_name}' is Britannia ({Pois.Count} places).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e.ToString());
                Fail($"Could not build Britannia for '{world.m_name}': {e.Message}");
            }
        }

        private static void Fail(string why)
        {
            Active = null;
            Under = null;
            Failure = why + " World generation is stopped so nothing vanilla is saved into it: quit Valheim completely and restart.";
            Plugin.Log.LogError(Failure);
        }

        // Centre of a tile with its land height above the world's sea level.
        public static Vector3 TileCentre(int tx, int ty)
        {
            Active.TileCentre(tx, ty, out var x, out var z);
            return new Vector3(x, SeaLevel + Active.Height(x, z), z);
        }

        // Where a player appears when they have no bed of their own.
        public static Vector3 SpawnPoint()
        {
            // Settlements get the first say; the game's starting location is the fallback.
            if (Settlements.TrySpawnPoint(out var p)) return p;
            var game = Plugin.U5.InitialGame;
            // A starting location outside 1 to 40 falls back to location 13.
            var loc = Plugin.U5.Location(game.Location >= 1 && game.Location <= 40 ? game.Location : 13);
            return TileCentre(loc.X, loc.Y);
        }
    }
}
