/*
 * Gathers places of interest from the loaded game data into one list, in three passes: one entry
 * per location, classed by the world-map tile it stands on; then up to eight virtue shrines, whose
 * X and Y come from two byte tables; then the Codex and moongates, found by scanning the surface
 * map. Only location entries set Location and Underworld, so shrines, the Codex and moongates keep
 * Location 0 and count as surface places.
 */
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>A place where something happens on the world map: a town, a shrine of a virtue, and so on.</summary>
    public class Poi
    {
        public string Name;
        public string Kind;
        public int TileX;
        public int TileY;
        public bool Underworld;
        public int Location; // the location's number

        public override string ToString() { return $"{Name} ({Kind}) @({TileX},{TileY}){(Underworld ? " under" : "")}"; }
    }

    public static class Pois
    {
        /// <summary>Every location, every virtue's shrine, the Codex and the moongates.</summary>
        public static List<Poi> Build(U5Data d)
        {
            var list = new List<Poi>();
            foreach (var loc in d.Locations)
            {
                // The tile is read from the map the location is on, so an underworld location is
                // classed by its underworld tile.
                var map = loc.InUnderworld ? d.Underworld : d.Britannia;
                list.Add(new Poi { Name = loc.Name, Kind = KindOfTile(map[loc.X, loc.Y]), TileX = loc.X, TileY = loc.Y, Underworld = loc.InUnderworld, Location = loc.Number });
            }

            var virtues = d.Ovl.Virtues;
            for (int v = 0; v < 8; v++)
            {
                int x = d.Ovl.U8(8046 + v), y = d.Ovl.U8(8054 + v);
                // A shrine whose X and Y both read zero is taken as absent and skipped, so fewer
                // than eight shrines may appear.
                if (x != 0 || y != 0)
                    list.Add(new Poi { Name = "Shrine of " + virtues[v], Kind = "shrine", TileX = x, TileY = y });
            }

            // Only the surface map is scanned, so these two kinds are never listed from the
            // underworld.
            for (int y = 0; y < WorldMap.Size; y++)
                for (int x = 0; x < WorldMap.Size; x++)
                {
                    byte t = d.Britannia[x, y];
                    if (t == 17)
                        list.Add(new Poi { Name = "Shrine of the Codex", Kind = "codex", TileX = x, TileY = y });
                    else if (t == 164)
                        list.Add(new Poi { Name = "Moongate", Kind = "moongate", TileX = x, TileY = y });
                }
            return list;
        }

        private static string KindOfTile(byte t)
        {
            switch (t)
            {
                case 16: return "dwelling";
                case 18: return "keep";
                case 19: return "village";
                case 20: return "towne";
                case 21: return "castle";
                case 22: case 23: case 24: return "dungeon";
                case 27: return "lighthouse";
                default:
                    // For example, tile 60 falls in 57 to 63 and is called a castle; any other
                    // unmatched tile is a plain place.
                    if (t >= 57 && t <= 63) return "castle";
                    return "place";
            }
        }
    }
}
