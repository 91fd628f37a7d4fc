/*
 * Reads a list of shore dressing rules from JSON and, for each 3-unit cell of ground, picks at
 * most one prefab with a spot, height and yaw. Parse builds Rules in file order. Pick hashes the
 * cell to a fixed spot, measures its distance to path, coast or river, and tries each rule in
 * turn, returning the first prefab that passes. Height, biome and river distance are measured only
 * when a rule needs them.
 */
using System;
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// The shore's own dressing.
///
/// A cell's own middle is hashed, and that is one spot and one yaw every test
/// and the draw share; the rules are tried in order and the first one that
/// passes picks the prefab for the cell's biome.
/// </summary>
public class Dressing
{
    public const float Cell = 3f;

    public readonly List<Rule> Rules = new List<Rule>();

    public static Dressing Parse(string json)
    {
        Dressing dressing = new Dressing();
        foreach (object o in Json.Arr(Json.Obj(Json.Parse(json))["rules"]))
        {
            Dictionary<string, object> r = Json.Obj(o);
            Rule rule = new Rule
            {
                Name = Json.Str(r, "name"),
                Edge = (DressingEdge)Enum.Parse(typeof(DressingEdge), Json.Str(r, "edge"), ignoreCase: true),
                From = (float)Json.Num(r, "from"),
                To = (float)Json.Num(r, "to"),
                Chance = (float)Json.Num(r, "chance"),
                MinHeight = (float)Json.Num(r, "min_height", 0.3),
                MaxHeight = (float)Json.Num(r, "max_height", 60),
            };
            foreach (KeyValuePair<string, object> kv in Json.Obj(r["prefabs"]))
            {
                string[] prefabs = Json.Arr(kv.Value).ConvertAll(x => (string)x).ToArray();
                // A "*" key gives the fallback list, used when the cell's biome has no list of its
                // own.
                if (kv.Key == "*") rule.AnyBiome = prefabs;
                else rule.Prefabs[(VBiome)Enum.Parse(typeof(VBiome), kv.Key, ignoreCase: true)] = prefabs;
            }
            dressing.Rules.Add(rule);
        }
        return dressing;
    }

    /// <summary>Choose and place one cell's dressing; null for the cells bare ground belongs to.</summary>
    public string? Pick(BritanniaShape shape, int cx, int cz, out float x, out float z, out float height, out float yaw)
    {
        uint h = Hash(cx, cz, 0);
        // The low two bytes of the hash place the spot inside the cell: with cx = 10 and a low
        // byte of 128, x = (10 + 0.5) * 3 = 31.5. The third byte mod 360 is the yaw.
        x = (cx + (h & 0xFF) / 256f) * Cell;
        z = (cz + ((h >> 8) & 0xFF) / 256f) * Cell;
        yaw = (h >> 16) % 360;
        height = 0;
        float path = shape.PathEdgeDistance(x, z);
        // Spots within half a unit of a path edge stay bare before any rule is tried.
        if (path < 0.5f) return null;
        float coast = shape.CoastDistance(x, z, out float fromCoast);
        float river = float.NaN;
        VBiome b = VBiome.None;
        bool measured = false;
        for (int r = 0; r < Rules.Count; r++)
        {
            Rule rule = Rules[r];
            float d;
            switch (rule.Edge)
            {
                case DressingEdge.Coast:
                    if (coast <= 0) continue;
                    d = coast - fromCoast;
                    break;
                case DressingEdge.River:
                    if (float.IsNaN(river)) river = shape.RiverDistance(x, z);
                    d = river;
                    break;
                default:
                    d = path;
                    break;
            }
            // Written negated so that a NaN distance also fails the range.
            if (!(d >= rule.From && d < rule.To)) continue;
            // Each rule rolls its own hash, salted by its index. The low 16 bits test Chance and
            // the high 16 bits choose among the prefabs.
            uint dice = Hash(cx, cz, 1 + r);
            if ((dice & 0xFFFF) / 65536f >= rule.Chance) continue;
            if (!measured) { height = shape.Height(x, z); measured = true; }
            if (height < rule.MinHeight || height > rule.MaxHeight) continue;
            if (b == VBiome.None) b = shape.Biome(x, z);
            if (!rule.Prefabs.TryGetValue(b, out string[] names)) names = rule.AnyBiome;
            if (names == null || names.Length == 0) continue;
            return names[(dice >> 16) % names.Length];
        }
        return null;
    }

    public class Rule
    {
        public string Name;
        public DressingEdge Edge;
        public float From, To, Chance;
        public float MinHeight = 0.3f, MaxHeight = 60;
        public string[] AnyBiome;
        public readonly Dictionary<VBiome, string[]> Prefabs = new Dictionary<VBiome, string[]>();
    }

    private static uint Hash(int x, int z, int salt)
    {
        // Mixes the cell and salt into one value, so the same cell and salt always give the same
        // result.
        uint h = (uint)(x * 73856093 ^ z * 19349663 ^ salt * 83492791 ^ 0x5BD1E995);
        h = (h ^ (h >> 13)) * 1274126177u;
        h = (h ^ (h >> 15)) * 2246822519u;
        return h ^ (h >> 16);
    }
}
