/*
 * Turns one JSON document of town tile rules into a TownTiles object: a 256-slot rule table
 * indexed by tile byte, named wall styles and roof sets, cobble fence pieces, settlement
 * assignments, and lookups keyed by grid number. Parse builds everything in one pass. It reads the
 * "tiles", "styles", "roofs", "cobble" and "settlements" sections by direct indexing; every other
 * section is read only when it is present. Most sections skip keys that start with an underscore.
 * Callers then read rules through the indexer and the public fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Bretaheim.Data;
using static Bretaheim.Data.Json;

namespace Bretaheim.WorldGen.Core {
// Parser for the town tile rules: what each tile byte of a town map stands for, plus the building
// styles, roofs, gardens, armoury and the per-grid extras (seats, chairs, tile overrides).
public class TownTiles {
    /// <summary>
    /// Holds one slot for every possible byte value. Parse puts a default TileRule in each slot
    /// before reading the file, so no slot is ever null.
    /// </summary>
    readonly TileRule[] rules = new TileRule[256];
    /// <summary>
    /// The mask keeps any int in range. For example, 0x1A3 reads rule 0xA3, and -1 reads rule 255.
    /// </summary>
    public TileRule this[int tile] { get { return rules[tile & 255]; } }

    // Where a player respawns: (location, z, x, y), when the file names one.
    public (int Settlement, int Z, int Cx, int Cy)? Respawn;

    // Wall sets by name: a prefab per building part.
    public readonly Dictionary<string, TownStyle> Styles = new Dictionary<string, TownStyle>();
    // Roof sets by name: slope, corners, top and rise.
    public readonly Dictionary<string, RoofSet> Roofs = new Dictionary<string, RoofSet>();
    // Cobblestone fence, posts and beams.
    public CobbleStyle Cobble = new CobbleStyle();

    // The cottage roof, unless the cobble section names another.
    public string CottageRoof = "thatch";
    // Settlement => (wall style, roof).
    public readonly Dictionary<string, (string walls, string roof)> Settlements = new Dictionary<string, (string, string)>();

    public ArmouryDisplay Armoury = new ArmouryDisplay();

    public Garden Garden = new Garden();

    // The water stone's height over the surface, by terrain.
    public readonly Dictionary<int, float> WaterGround = new Dictionary<int, float>();
    // Drawbridge hinge, by key.
    public readonly Dictionary<int, string> DrawbridgeHinge = new Dictionary<int, string>();
    // Help distance, by key.
    public readonly Dictionary<int, int> HelpFrom = new Dictionary<int, int>();
    // A chair by (grid, x, zy), where zy is z * 32 + y: its prefab and seat height.
    public readonly Dictionary<(int grid, int x, int zy), (string prefab, float seat)> ChairAt = new Dictionary<(int, int, int), (string, float)>();
    // Where townsfolk stand, by (grid, npc, tile).
    public readonly Dictionary<(int grid, int npc, int tile), (int side, int lord, int lady)> NpcPlaces = new Dictionary<(int, int, int), (int, int, int)>();
    // Per grid: which tile another tile reads as.
    public readonly Dictionary<int, Dictionary<byte, byte>> TileAs = new Dictionary<int, Dictionary<byte, byte>>();
    // [grid:x:y:z] => a cell's tile.
    public readonly Dictionary<(int grid, int x, int y, int z), byte> TileAt = new Dictionary<(int, int, int, int), byte>();

    public static TownTiles Parse(string json) {
        var doc = Obj(Json.Parse(json));
        var t = new TownTiles();
        // Tiles the JSON never mentions still return a rule, with TileRule's default values.
        for (int i = 0; i < 256; i++) t.rules[i] = new TileRule();

        foreach (var kv in Obj(doc["tiles"])) {
            // Tile keys are hex, so "1f" names tile 31.
            int tile = int.Parse(kv.Key, NumberStyles.HexNumber);
            var rule = Obj(kv.Value);
            // Replaces the default rule for this tile entirely. JSON numbers arrive as doubles, so
            // candles is truncated to int and defaults to 0. A missing "wall" leaves WallSide
            // null.
            t.rules[tile] = new TileRule {
                Kind = ParseKind(Str(rule, "kind")), Prefab = Str(rule, "prefab"),
                Narrow = Bool(rule, "narrow"), Gate = Bool(rule, "gate"), Viewport = Bool(rule, "viewport"),
                Lock = Str(rule, "lock"),
                // a tile that doesn't mention merlons keeps them
                Merlons = !rule.ContainsKey("merlons") || Bool(rule, "merlons"),
                Secret = Bool(rule, "secret"), Tune = Bool(rule, "tune"), Trapdoor = Bool(rule, "trapdoor"),
                Grate = Bool(rule, "grate"), Portcullis = Bool(rule, "portcullis"),
                Candles = Get(rule, "candles") is double cd ? (int)cd : 0,
                SignPost = Str(rule, "signpost"), River = Bool(rule, "river"),
                Drawbridge = Bool(rule, "drawbridge"), Grave = Bool(rule, "grave"),
                WallSide = Str(rule, "wall") != null ? FacingYaw(Str(rule, "wall")) : (float?)null,
                Choices = Get(rule, "choices") is List<object> ch ? ch.ConvertAll(c => (string)c).ToArray() : null,
                // which ground paints behind it; grass means none
                Paint = Str(rule, "paint") == null || Str(rule, "paint") == "grass" ? Paint.None
                    : (Paint)Enum.Parse(typeof(Paint), Str(rule, "paint"), true),
                Yaw = FacingYaw(Str(rule, "facing")),
            };
            // Build and Parts are set after the initializer and only when the file gives them;
            // otherwise the values TileRule starts with stay.
            if (Str(rule, "build") != null)
                t.rules[tile].Build = (WallBuild)Enum.Parse(typeof(WallBuild), Str(rule, "build"), true);
            // extra model pieces: [ prefab: "...", x/z: metres off the centre, yaw, scale: [x,y,z] ]
            if (Get(rule, "parts") is List<object> pl) {
                var parts = new Part[pl.Count];
                // Parts keep the order of the JSON array.
                for (int k = 0; k < pl.Count; k++) parts[k] = ParsePart(Obj(pl[k]));
                t.rules[tile].Parts = parts;
            }
        }
        // per grid: hex tile => the hex tile it reads as
        if (doc.TryGetValue("tile_as", out var ta))
            foreach (var kv in Obj(ta)) {
                if (kv.Key.StartsWith("_")) continue;
                // Each grid gets a fresh dictionary. A grid listed twice keeps only its last
                // mapping.
                var d = t.TileAs[int.Parse(kv.Key)] = new Dictionary<byte, byte>();
                // Both the key and the value are hex bytes, so "3a": "05" makes tile 0x3A read as
                // tile 0x05.
                foreach (var e in Obj(kv.Value)) d[byte.Parse(e.Key, NumberStyles.HexNumber)] = byte.Parse((string)e.Value, NumberStyles.HexNumber);
            }
        // per grid: "x:y:z" => a hex tile
        if (doc.TryGetValue("tile_at", out var av))
            foreach (var kv in Obj(av)) {
                if (kv.Key.StartsWith("_")) continue;
                foreach (var e in Obj(kv.Value)) {
                    // The cell key may use ':' or ',', so "4:7:1" and "4,7,1" both give x 4, y 7,
                    // z 1. They are stored in the order (grid, x, y, z).
                    var cell = e.Key.Split(':', ',');
                    t.TileAt[(int.Parse(kv.Key), int.Parse(cell[0]), int.Parse(cell[1]), int.Parse(cell[2]))] = byte.Parse((string)e.Value, NumberStyles.HexNumber);
                }
            }
        // per grid, per npc, per tile: three numbers
        if (doc.TryGetValue("npc_places", out var np))
            foreach (var kv in Obj(np)) {
                if (kv.Key.StartsWith("_")) continue;
                foreach (var who in Obj(kv.Value)) foreach (var e in Obj(who.Value)) {
                    var seat = (List<object>)e.Value;
                    // Each value is a three-number JSON array, truncated from doubles into (side,
                    // lord, lady). The three keys are the grid, the npc and the tile.
                    t.NpcPlaces[(int.Parse(kv.Key), int.Parse(who.Key), int.Parse(e.Key))] = ((int)(double)seat[0], (int)(double)seat[1], (int)(double)seat[2]);
                }
            }
        // a chair: "x:y:z" in the grid => prefab + the model's sitting height.
        if (doc.TryGetValue("chair_at", out var cv))
            foreach (var kv in Obj(cv)) {
                if (kv.Key.StartsWith("_")) continue;
                foreach (var e in Obj(kv.Value)) {
                    var cell = e.Key.Split(':', ',');
                    var at = Obj(e.Value);
                    // The key is x:y:z, but z and y are packed together as z * SettlementPlan.Size
                    // + y. For example, "5:3:2" stores x 5 and zy = 2 * Size + 3.
                    t.ChairAt[(int.Parse(kv.Key), int.Parse(cell[0]), int.Parse(cell[2]) * SettlementPlan.Size + int.Parse(cell[1]))]
                        = (Str(at, "prefab"), Get(at, "seat") is double seat ? (float)seat : 0.1f);
                }
            }
        if (doc.TryGetValue("respawn", out var rv)) {
            var d = Obj(rv);
            // Unboxes without a fallback, so "location", "z", "x" and "y" must all be numbers. A
            // missing key makes the cast from null throw.
            double num(string k) => (double)Get(d, k);
            t.Respawn = ((int)num("location"), (int)num("z"), (int)num("x"), (int)num("y"));
        }
        if (doc.TryGetValue("help_from", out var hs))
            foreach (var kv in Obj(hs)) if (!kv.Key.StartsWith("_"))
                t.HelpFrom[int.Parse(kv.Key)] = (int)(double)kv.Value;
        if (doc.TryGetValue("garden", out var gs)) {
            var g = Obj(gs);
            // Missing garden numbers read as 0 and missing name lists as empty arrays, so a
            // partial section gives zero counts, never nulls. With no garden section at all, the
            // default Garden object stays.
            double num(string k) => Get(g, k) is double m ? m : 0;
            string[] names(string k) => Get(g, k) is List<object> l ? l.ConvertAll(x => (string)x).ToArray() : new string[0];
            t.Garden = new Garden {
                Locations = Get(g, "locations") is List<object> lo ? lo.ConvertAll(x => (int)(double)x).ToArray() : new int[0],
                MaxTiles = (int)num("max_tiles"), BushesPerTile = (int)num("bushes_per_tile"),
                FlowersPerTile = (int)num("flowers_per_tile"),
                Bushes = names("bushes"), Flowers = names("flowers") };
        }
        // Updates the existing Armoury rather than replacing it. Rows and reach change only when
        // given. "families" must exist, and each family needs both "u5" and "models" arrays; each
        // family is appended as (name, numbers, model names).
        if (doc.TryGetValue("armoury", out var ams)) {
            var a = Obj(ams);
            t.Armoury.Stand = Str(a, "stand");
            if (Get(a, "rows") is List<object> rows) t.Armoury.Rows = rows.ConvertAll(x => (float)(double)x).ToArray();
            if (Get(a, "reach") is double reach) t.Armoury.Reach = (int)reach;
            foreach (var kv in Obj(a["families"])) {
                var v = Obj(kv.Value);
                t.Armoury.Families.Add((kv.Key, Arr(v["u5"]).ConvertAll(x => (int)(double)x).ToArray(),
                    Arr(v["models"]).ConvertAll(x => (string)x).ToArray()));
            }
        }
        // the water stone's height per terrain
        if (doc.TryGetValue("water_ground", out var wg))
            foreach (var kv in Obj(wg)) if (!kv.Key.StartsWith("_"))
                t.WaterGround[int.Parse(kv.Key)] = (float)(double)kv.Value;
        if (doc.TryGetValue("drawbridge_hinge", out var db))
            foreach (var kv in Obj(db)) if (!kv.Key.StartsWith("_"))
                t.DrawbridgeHinge[int.Parse(kv.Key)] = (string)kv.Value;
        // A required section. Each style replaces any earlier one with the same name. SlabLength
        // falls back to 4 when it is absent.
        foreach (var kv in Obj(doc["styles"])) if (!kv.Key.StartsWith("_")) {
            var s = Obj(kv.Value);
            t.Styles[kv.Key] = new TownStyle {
                Brick = Str(s, "brick"), BrickSmall = Str(s, "brick_small"), Sill = Str(s, "sill"),
                Arch = Str(s, "arch"), Floor = Str(s, "floor"), Door = Str(s, "door"),
                DoubleDoor = Str(s, "double_door"), Gate = Str(s, "gate"), Merlon = Str(s, "merlon"),
                Slab = Str(s, "slab"), SlabLength = Get(s, "slab_length") is double sl ? (int)sl : 4,
            };
        }
        // Rise falls back to 1 when a roof set leaves it out.
        foreach (var kv in Obj(doc["roofs"])) if (!kv.Key.StartsWith("_")) {
            var r = Obj(kv.Value);
            t.Roofs[kv.Key] = new RoofSet {
                Slope = Str(r, "slope"), OCorner = Str(r, "ocorner"), ICorner = Str(r, "icorner"),
                Top = Str(r, "top"), Corner = Str(r, "corner"), Corner2 = Str(r, "corner2"),
                Rise = Get(r, "rise") is double ri ? (float)ri : 1f,
            };
        }
        {
            // A required section. The whole CobbleStyle is rebuilt, so any piece the file leaves
            // out becomes null.
            var c = Obj(doc["cobble"]);
            t.Cobble = new CobbleStyle { Fence = Str(c, "fence"), Post = Str(c, "post"),
                Post4 = Str(c, "post_4"), Beam = Str(c, "beam"), Beam4 = Str(c, "beam_4") };
            // Keeps the "thatch" default unless the cobble section names a roof.
            t.CottageRoof = Str(c, "roof") ?? t.CottageRoof;
        }
        // a settlement's walls and roof by name
        foreach (var kv in Obj(doc["settlements"])) if (!kv.Key.StartsWith("_")) {
            var s = Obj(kv.Value);
            // Either name is null when the settlement entry omits it.
            t.Settlements[kv.Key] = (Str(s, "walls"), Str(s, "roof"));
        }
        return t;
    }

    /// <summary>
    /// Reads one extra model piece. Offsets, yaw, tilt, spin and roll default to 0, and scale
    /// defaults to 1 on each axis.
    /// </summary>
    static Part ParsePart(Dictionary<string, object> o) {
        double num(string k, double d = 0) => Get(o, k) is double v ? v : d;
        var part = new Part {
            Prefab = Str(o, "prefab"),
            X = (float)num("x", 0), Y = (float)num("y", 0), Z = (float)num("z", 0),
            Yaw = (float)num("yaw", 0), SX = 1, SY = 1, SZ = 1,
            Place = Str(o, "place") == "stand" ? PartPlace.Stand
                : Str(o, "place") == "top" ? PartPlace.Top
                : Str(o, "place") == "pivot" ? PartPlace.Pivot : PartPlace.Centre,
            Look = Str(o, "look"), Item = Str(o, "item"),
            Tilt = (float)num("tilt", 0), Spin = (float)num("spin", 0), Roll = (float)num("roll", 0),
        };
        // Scale is applied only when the value is an array, and then it must hold three numbers.
        if (Get(o, "scale") is List<object> sc) { part.SX = (float)(double)sc[0]; part.SY = (float)(double)sc[1]; part.SZ = (float)(double)sc[2]; }
        // Any "place" value other than stand, top or pivot, including a missing one, leaves the
        // part centred.
        return part;
    }

    /// <summary>
    /// Maps the seven snake_case kind names directly. Any other name goes through case-insensitive
    /// Enum.Parse, so it must match a TileKind member. A null or unknown kind throws.
    /// </summary>
    static TileKind ParseKind(string s) {
        switch (s) {
            case "fence_ew": return TileKind.FenceEW;
            case "fence_ns": return TileKind.FenceNS;
            case "ladder_up": return TileKind.LadderUp;
            case "ladder_down": return TileKind.LadderDown;
            case "bed_head": return TileKind.BedHead;
            case "bed_foot": return TileKind.BedFoot;
            case "fruittree": return TileKind.FruitTree;
            default: return (TileKind)Enum.Parse(typeof(TileKind), s, true);
        }
    }

    /// <summary>
    /// Turns a compass letter into a yaw in degrees: e is 90, s is 180, w is 270. "n", null and any
    /// other text give 0. Parse uses this for both the "facing" and the "wall" side of a tile.
    /// </summary>
    public static float FacingYaw(string facing) {
        switch (facing) { case "e": return 90f; case "s": return 180f; case "w": return 270f; default: return 0f; }
    }
}
}
