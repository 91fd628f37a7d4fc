/*
 * Builds the terrain lookup from a JSON document: each entry under "classes" becomes a named
 * TerrainClass, and every tile number it lists under "tiles" points at it in a 256-slot table.
 * When `underworld` is set and the document has an "underworld" section naming a class, those keys
 * replace the class's own keys before any field is read. Tiles that no class lists fall back to
 * the class named by "unclassified", or "grass" when that key is absent. That class must be among
 * the parsed classes, or the dictionary lookup throws.
 */
using System;
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    // Data/terrain.json: what each U5 tile looks like on the mid layer, what it does to points that land on
    // it, and what to plant when nothing else is said.
    public class TerrainClass
    {
        public string Name;
        public VBiome Biome;
        public WaterKind Water;
        public float Forest = 1f;
        public string SeaHalf;
        /// <summary>
        /// Base and Noise default to 0, but SeaBase defaults to -4, and Parse applies the same
        /// defaults when a key is missing.
        /// </summary>
        public float Base, Noise, SeaBase = -4f;
        /// <summary>
        /// Each entry is read as (x, y, r, biome) from a "biome_near" object, with missing numbers
        /// read as 0.
        /// </summary>
        public readonly List<(int, int, int, VBiome)> BiomeNear = new List<(int, int, int, VBiome)>();
        public string Poi;
        public bool Impassable;
    }

    public class TerrainTable
    {
        public readonly Dictionary<string, TerrainClass> Classes = new Dictionary<string, TerrainClass>();
        readonly TerrainClass[] byTile = new TerrainClass[256];

        /// <summary>
        /// Only the low byte picks the slot, so 257 reads slot 1 and -1 reads slot 255.
        /// </summary>
        public TerrainClass this[int tile] => byTile[tile & 0xFF];

        public static TerrainTable Parse(string json, bool underworld = false)
        {
            var doc = Json.Obj(Json.Parse(json));
            var t = new TerrainTable();
            var overrides = underworld && Json.Get(doc, "underworld") is Dictionary<string, object> u ? u : null;
            foreach (var kv in Json.Obj(doc["classes"]))
            {
                var o = Json.Obj(kv.Value);
                // The class's keys are copied before merging, so the parsed document itself is
                // left unchanged.
                if (overrides != null && Json.Get(overrides, kv.Key) is Dictionary<string, object> classOverrides) { o = new Dictionary<string, object>(o); foreach (var h in classOverrides) o[h.Key] = h.Value; }
                var b = Json.Str(o, "biome");
                var w = Json.Str(o, "water");
                // A missing or "inherit" biome becomes None. A missing water is None, "river" and
                // "lava" map to their kinds, and any other text means Sea. Enum.Parse throws on a
                // biome name the enum lacks.
                var c = new TerrainClass
                {
                    Name = kv.Key,
                    Biome = b == null || b == "inherit" ? VBiome.None : (VBiome)Enum.Parse(typeof(VBiome), b),
                    Water = w == null ? WaterKind.None : w == "river" ? WaterKind.River : w == "lava" ? WaterKind.Lava : WaterKind.Sea,
                    Forest = (float)Json.Num(o, "forest", 1),
                    SeaHalf = Json.Str(o, "sea_half"),
                    Base = (float)Json.Num(o, "base", 0),
                    Noise = (float)Json.Num(o, "noise", 0),
                    SeaBase = (float)Json.Num(o, "sea_base", -4),
                    Poi = Json.Str(o, "poi"),
                    Impassable = Json.Bool(o, "impassable"),
                };
                if (Json.Get(o, "biome_near") is List<object> near)
                    foreach (var region in near)
                    {
                        var r = Json.Obj(region);
                        c.BiomeNear.Add(((int)Json.Num(r, "x", 0), (int)Json.Num(r, "y", 0), (int)Json.Num(r, "r", 0),
                                          (VBiome)Enum.Parse(typeof(VBiome), Json.Str(r, "biome"))));
                    }
                // Sea classes always lose their biome, whatever the data or overrides say;
                // BiomeNear is kept.
                if (c.Water == WaterKind.Sea) c.Biome = VBiome.None;
                t.Classes[c.Name] = c;
                // A tile listed by two classes ends up with whichever class is read later, and
                // "tiles" is required on every class.
                foreach (double tile in Json.Arr(o["tiles"]))
                    t.byTile[(int)tile] = c;
            }
            var unclassified = Json.Str(doc, "unclassified") ?? "grass";
            for (int i = 0; i < 256; i++)
                if (t.byTile[i] == null) t.byTile[i] = t.Classes[unclassified];
            return t;
        }
    }
}
