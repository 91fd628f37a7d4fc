/*
 * Turns shell arguments into text reports on the game data. Run picks a formatter by the first
 * argument, which alone is matched case-insensitively, and passes it the shared U5Data plus any
 * parsed arguments. Each formatter reads through U5Data and its DataOvl and builds its text in a
 * StringBuilder. Grids are printed as rows of two-digit hex values; after each row the trailing
 * space is removed by shortening the builder by one character. The class keeps no state, so calls
 * can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bretaheim.Data
{
    /// Data dumps for a shell: everything about the game data worth eyes on, as text.
    public static class Dump
    {
        /// <summary>
        /// Run also handles "colours" and "find", which are not listed here, and it returns this
        /// text whenever a command is missing, unknown or fails to parse.
        /// </summary>
        public const string Usage =
            "u5 dump <what> [args]\n" +
            "  locations                 the 40 places with map file, floors and overworld position\n" +
            "  map <location> [z]        a settlement floor as tile ids (hex)\n" +
            "  npcs <location>           NPCs: type, dialogue, schedule\n" +
            "  talk <location> <slot>    an NPC's conversation decoded\n" +
            "  items                     equipment names, attack/defence/range/price\n" +
            "  monsters                  creature names and raw stats\n" +
            "  spells | reagents | virtues | words\n" +
            "  dungeon <0-7|name> <level> [plan]  DUNGEON.DAT cells; plan: the level as built (88x88 tiles), its rooms\n" +
            "  room <index> | room <dungeon> <n>  a DUNGEON.CBT room (11x11 + metadata), by file index or by dungeon\n" +
            "  world <x> <y> [w] [h] [under]  overworld tile ids\n" +
            "  tiles [from] [count]      LOOK2.DAT tile names\n" +
            "  signs [location]          SIGNS.DAT\n" +
            "  init                      INIT.GAM: party, inventory, karma, date, position";

        /// <summary>
        /// Returns Usage when no arguments are given. Only FormatException,
        /// IndexOutOfRangeException and ArgumentException are caught, and each becomes an error
        /// line followed by Usage; ArgumentOutOfRangeException counts because it derives from
        /// ArgumentException. Any other exception reaches the caller.
        /// </summary>
        public static string Run(U5Data d, string[] args)
        {
            if (args.Length == 0) return Usage;
            try
            {
                // Only the command word is lowercased; later keywords such as "plan" and "under"
                // must be written in lowercase.
                switch (args[0].ToLowerInvariant())
                {
                    case "locations": return Locations(d);
                    // The floor number is optional and defaults to 0; Map then checks it against
                    // the location's floor range.
                    case "map": return Map(d, Need(args, 1), args.Length > 2 ? int.Parse(args[2]) : 0);
                    case "npcs": return Npcs(d, Need(args, 1));
                    case "talk": return Talk(d, Need(args, 1), int.Parse(Need(args, 2)));
                    case "items": return Items(d);
                    case "monsters": return Monsters(d);
                    case "colours": return Colours(d);
                    case "spells": return Lines(Enumerable.Range(0, Magic.Count).Select(i => string.Format("{0,2} {1}", i, d.Ovl.SpellName(i))));
                    case "reagents": return Lines(Enumerable.Range(0, Magic.Reagents).Select(i => string.Format("{0} {1}", i, d.Ovl.ReagentName(i))));
                    case "virtues":
                    {
                        var v = d.Ovl.Virtues; var m = d.Ovl.Mantras;
                        return Lines(Enumerable.Range(0, 8).Select(i => string.Format("{0} {1,-12} {2}", i, v[i], m[i])));
                    }
                    case "words":
                    {
                        var w = d.Ovl.WordsOfPower;
                        // Word of power i is printed next to the location numbered
                        // DungeonInfo.FirstLocation + i, which pairs each word with a dungeon.
                        return Lines(Enumerable.Range(0, 8).Select(i => string.Format("{0} {1,-10} {2}", i, d.Location(WorldGen.Core.DungeonInfo.FirstLocation + i).Name, w[i])));
                    }
                    case "dungeon":
                    {
                        // The dungeon may be given as a number or as a location name;
                        // DungeonNumber converts a name.
                        int dungeon = DungeonNumber(d, Need(args, 1));
                        int level = int.Parse(Need(args, 2));
                        // The level is printed as built only when the fourth argument is exactly
                        // "plan"; any other extra argument gives the raw cell grid.
                        return args.Length > 3 && args[3] == "plan"
                            ? new WorldGen.Core.DungeonPlanner(d).Describe(dungeon, level)
                            : Dungeon(d, dungeon, level);
                    }
                    case "room":
                        // With three or more arguments the two values are a dungeon and a room
                        // number, mapped to a file index by DungeonInfo.RoomIndex; otherwise the
                        // single value is the file index itself.
                        return args.Length > 2
                            ? Room(d.DungeonRooms[WorldGen.Core.DungeonInfo.RoomIndex(DungeonNumber(d, args[1]), int.Parse(args[2]))])
                            : Room(d.DungeonRooms[int.Parse(Need(args, 1))]);
                    case "world":
                    {
                        bool under = args.Contains("under");
                        // "under" may appear anywhere and is removed before the numbers are
                        // parsed. For example, "world under 10 20" gives nums {10, 20} and a 32x16
                        // window of the underworld. Fewer than two numbers leads to an
                        // IndexOutOfRangeException, which Run reports.
                        var nums = args.Skip(1).Where(a => a != "under").Select(int.Parse).ToArray();
                        return World(under ? d.Underworld : d.Britannia, nums[0], nums[1],
                            nums.Length > 2 ? nums[2] : 32, nums.Length > 3 ? nums[3] : 16);
                    }
                    case "find":
                    {
                        var map = args.Contains("under") ? d.Underworld : d.Britannia;
                        // Each value is read as hex when it starts with "0x" (Convert.ToInt32 with
                        // base 16 accepts that prefix) and as decimal otherwise. Listing several
                        // values finds any of them.
                        var want = new HashSet<int>(args.Skip(1).Where(a => a != "under")
                            .Select(a => a.StartsWith("0x") ? Convert.ToInt32(a, 16) : int.Parse(a)));
                        var found = new List<string>();
                        // The whole map is scanned row by row, so matches are listed by y and then
                        // by x.
                        for (int y = 0; y < WorldMap.Size; y++)
                            for (int x = 0; x < WorldMap.Size; x++)
                                if (want.Contains(map[x, y]))
                                    found.Add(string.Format("{0,3} at ({1}, {2})", map[x, y], x, y));
                        return Lines(found);
                    }
                    case "tiles":
                    {
                        int from = args.Length > 1 ? int.Parse(args[1]) : 0;
                        int count = args.Length > 2 ? int.Parse(args[2]) : 0x100;
                        // The count is capped at TileNames.Count - from. If from is past the end,
                        // the count is negative and Enumerable.Range throws
                        // ArgumentOutOfRangeException, which Run reports as an error.
                        return Lines(Enumerable.Range(from, Math.Min(count, TileNames.Count - from)).Select(t =>
                            string.Format("0x{0:x3} {1}", t, d.TileNames[t])));
                    }
                    case "signs":
                        // When FindLocation returns null for the given name, Signs gets null and
                        // prints the signs of every location.
                        return Signs(d, args.Length > 1 ? d.FindLocation(args[1]) : null);
                    case "init": return Init(d);
                    default: return "unknown table '" + args[0] + "'\n" + Usage;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                return "error: " + e.Message + "\n" + Usage;
            }
        }

        /// <summary>
        /// A numeric argument is returned as it is, without a range check. A name must be a
        /// location that is not a settlement, and it maps to its number minus
        /// DungeonInfo.FirstLocation.
        /// </summary>
        private static int DungeonNumber(U5Data d, string s)
        {
            if (int.TryParse(s, out int n)) return n;
            var loc = d.FindLocation(s) ?? throw new ArgumentException("no location '" + s + "'");
            if (loc.IsSettlement) throw new ArgumentException(loc.Name + " is no dungeon");
            return loc.Number - WorldGen.Core.DungeonInfo.FirstLocation;
        }

        /// <summary>
        /// The ArgumentException thrown here is caught by Run and shown with Usage.
        /// </summary>
        private static string Need(string[] a, int i) => i < a.Length ? a[i] : throw new ArgumentException("missing argument");
        private static string Lines(IEnumerable<string> l) => string.Join("\n", l);
        private static Location Loc(U5Data d, string s) => d.FindLocation(s) ?? throw new ArgumentException("no location '" + s + "'");

        public static string Locations(U5Data d)
        {
            // num name                    file      slot  x   y  floors (maps)
            var sb = new System.Text.StringBuilder("num name                    file      slot  x   y  floors (maps)\n");
            foreach (var l in d.Locations)
            {
                // Settlements show their z range and the map indices of the lowest and highest
                // floors; every other location just shows "dungeon".
                string floors = l.IsSettlement
                    ? string.Format("z {0}..{1} ({2}..{3})", l.MinZ, l.MaxZ, l.MapIndex(l.MinZ), l.MapIndex(l.MaxZ))
                    : "dungeon";
                if (l.InUnderworld) floors += "  [underworld]";
                sb.AppendLine(string.Format("{0,3} {1,-23} {2,-9} {3,2} {4,3} {5,3}  {6}",
                    l.Number, l.Name, l.File, l.Slot, l.X, l.Y, floors));
            }
            return sb.ToString();
        }

        public static string Map(U5Data d, string where, int z)
        {
            var l = Loc(d, where);
            // The location and floor are checked before Maps.Floor is read, so bad input gets a
            // plain message instead of an exception.
            if (!l.IsSettlement) return l.Name + " is a dungeon; use 'dungeon'";
            if (z < l.MinZ || z > l.MaxZ) return string.Format("{0} has floors {1}..{2}", l.Name, l.MinZ, l.MaxZ);
            byte[] m = d.Maps.Floor(l, z);
            var sb = new System.Text.StringBuilder(string.Format("{0} floor {1} ({2}.DAT map {3})\n", l.Name, z, l.File, l.MapIndex(z)));
            for (int y = 0; y < SettlementMaps.Size; y++)
            {
                // The floor is a flat array in row-major order: tile (x, y) is at y *
                // SettlementMaps.Size + x.
                for (int x = 0; x < SettlementMaps.Size; x++) sb.Append(m[y * SettlementMaps.Size + x].ToString("x2")).Append(' ');
                sb.Length--;
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static string Npcs(U5Data d, string where)
        {
            var l = Loc(d, where);
            if (!l.IsSettlement) return l.Name + " has no NPCs";
            var sb = new System.Text.StringBuilder(l.Name + ": slot type dialog name | (ai x,y,z)x3 @ hours\n");
            // Slot 0 and NPCs whose Exists is false are skipped.
            foreach (var npc in d.NpcsOf(l).Where(n => n.Slot > 0 && n.Exists))
            {
                var s = npc.Schedule;
                // The name column uses the first case that applies: the name from the
                // conversation, the trade in brackets for a shopkeeper, "[guard]", "[no response]"
                // when Dialog is 0, and otherwise the raw dialog byte in hex.
                string name = npc.HasConversation ? d.NpcName(l, npc) :
                    npc.IsShopkeeper ? string.Format("[{0}]", npc.Trade) :
                    npc.IsGuard ? "[guard]" :
                    npc.Dialog == 0 ? "[no response]" : string.Format("[0x{0:x2}]", npc.Dialog);
                // Prints the three schedule entries as (ai x,y,z); the hours from Schedule.Times
                // follow the "@".
                string path = string.Join(" ", Enumerable.Range(0, 3).Select(k =>
                    string.Format("({0} {1},{2},{3})", s.Ai[k], s.X[k], s.Y[k], s.Z[k])));
                sb.AppendLine(string.Format("{0,2} 0x{1:x2} 0x{2:x2} {3,-20} {4} @ {5}",
                    npc.Slot, npc.Type, npc.Dialog, name, path, string.Join(",", s.Times)));
            }
            return sb.ToString();
        }

        public static string Talk(U5Data d, string where, int slot)
        {
            var l = Loc(d, where);
            // The slot indexes NpcsOf directly, so an empty or non-existing slot can still be
            // shown here.
            var npc = d.NpcsOf(l)[slot];
            var script = d.ScriptOf(l, npc);
            if (script == null) return string.Format("{0} slot {1} has no conversation (dialog 0x{2:x2})", l.Name, slot, npc.Dialog);
            // Parts of the script that are missing print as empty text rather than failing.
            string R(byte[] m) => m == null ? "" : d.RenderTlk(m);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(string.Format("{0} slot {1}, {2}.TLK entry {3}", l.Name, slot, l.File, script.Npc));
            sb.AppendLine("NAME  " + R(script.Name));
            sb.AppendLine("LOOK  " + R(script.Description));
            sb.AppendLine("HELLO " + R(script.Greeting));
            sb.AppendLine("JOB   " + R(script.Job));
            sb.AppendLine("BYE   " + R(script.Bye));
            // Top-level keywords come first, then each label with its question, its default answer
            // if there is one, and its own keywords, indented.
            foreach (var k in script.Keywords) sb.AppendLine("[" + string.Join("|", k.Keys) + "] " + R(k.Answer));
            foreach (var label in script.Labels)
            {
                sb.AppendLine(string.Format("LABEL {0}: {1}", label.Number, R(label.Question)));
                if (label.DefaultAnswer != null) sb.AppendLine("   default: " + R(label.DefaultAnswer));
                foreach (var k in label.Keywords) sb.AppendLine("   [" + string.Join("|", k.Keys) + "] " + R(k.Answer));
            }
            return sb.ToString();
        }

        public static string Items(U5Data d)
        {
            // id name                 atk def rng price
            var sb = new System.Text.StringBuilder("id name                 atk def rng price\n");
            // Only ids 0..47 are listed; ItemDefense returns 0 for id 47, so that row always shows
            // a defence of 0.
            for (int i = 0; i < 48; i++)
                sb.AppendLine(string.Format("{0,2} {1,-20} {2,3} {3,3} {4,3} {5,5}",
                    i, d.Ovl.ItemName(i), d.Ovl.ItemAttack(i), d.Ovl.ItemDefense(i), d.Ovl.ItemRange(i), d.Ovl.ItemPrice(i)));
            return sb.ToString();
        }

        public static string Monsters(U5Data d)
        {
            // type name             plural            stats(8 raw bytes)        flags
            var sb = new System.Text.StringBuilder("type name             plural            stats(8 raw bytes)        flags\n");
            for (int i = 0; i < 48; i++)
                sb.AppendLine(string.Format("{0,2} {1,-16} {2,-17} {3} 0x{4:x4}",
                    i, d.Ovl.CreatureName(i), d.Ovl.CreatureNamePlural(i), BitConverter.ToString(d.Ovl.MonsterStats(i)), d.Ovl.MonsterFlags(i)));
            return sb.ToString();
        }

        public static string Colours(U5Data d)
        {
            var sb = new System.Text.StringBuilder("type name             " +
                string.Join(" ", Enumerable.Range(0, 16).Select(c => string.Format("{0,4}", c))) + "  colour\n");
            // Covers creature types 16..47. Each row shows a 16-bin histogram from CreatureColours
            // and the dominant colour as six hex digits, or "-" when Dominant returns no value.
            for (int c = 16; c < 48; c++)
            {
                int? dom = CreatureColours.Dominant(d.Tiles, c);
                sb.AppendLine(string.Format("{0,2} {1,-16} ", c, d.Ovl.CreatureName(c)) +
                    string.Join(" ", CreatureColours.Histogram(d.Tiles, c).Select(n => string.Format("{0,4}", n))) +
                    (dom.HasValue ? string.Format("  #{0:x6}", dom.Value) : "  -"));
            }
            return sb.ToString();
        }

        /// Dungeon cells: 8 cells per row, 8 rows per level.
        public static string Dungeon(U5Data d, int dungeon, int level)
        {
            // The title takes its name from the location numbered FirstLocation + dungeon; the
            // grid below prints the Raw byte of each cell, kind in the high nibble and variant in
            // the low.
            var sb = new System.Text.StringBuilder(string.Format("{0} level {1}\n", d.Location(WorldGen.Core.DungeonInfo.FirstLocation + dungeon).Name, level));
            for (int y = 0; y < DungeonMaps.Size; y++)
            {
                for (int x = 0; x < DungeonMaps.Size; x++) sb.Append(d.Dungeons.Cell(dungeon, level, x, y).Raw.ToString("x2")).Append(' ');
                sb.Length--;
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static string Room(CombatMap r)
        {
            var sb = new System.Text.StringBuilder();
            // Tiles is indexed [y, x], so each printed row is one y.
            for (int y = 0; y < CombatMap.Size; y++)
            {
                for (int x = 0; x < CombatMap.Size; x++) sb.Append(r.Tiles[y, x].ToString("x2")).Append(' ');
                sb.Length--;
                sb.Append('\n');
            }
            // Only the monster and trigger metadata and the new tile ids are printed; party start
            // positions and the NewTile1/NewTile2 points are not shown.
            sb.AppendLine("monsters: " + Hex(r.MonsterTiles) + "\n  x: " + Hex(r.MonsterX) + "\n  y: " + Hex(r.MonsterY));
            sb.AppendLine("triggers x: " + Hex(r.TriggerX) + " y: " + Hex(r.TriggerY) + "  new tiles: " + Hex(r.NewTileIds));
            return sb.ToString();
        }

        public static string World(WorldMap w, int x0, int y0, int width, int height)
        {
            var sb = new System.Text.StringBuilder();
            // Prints a width x height window whose top-left corner is (x0, y0); the window is not
            // clipped here, so it relies on the map's own indexer for coordinates near the edges.
            for (int y = y0; y < y0 + height; y++)
            {
                for (int x = x0; x < x0 + width; x++) sb.Append(w[x, y].ToString("x2")).Append(' ');
                sb.Length--;
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static string Signs(U5Data d, Location only)
        {
            var sb = new System.Text.StringBuilder();
            // The group number is the index into d.Signs; the location filter compares each sign's
            // location number.
            for (int g = 0; g < d.Signs.Length; g++)
                foreach (var s in d.Signs[g])
                    if (only == null || s.Location == only.Number)
                        sb.AppendLine(string.Format("group {0,2} loc {1,2} z {2} ({3},{4}): {5}", g, s.Location, s.Z, s.X, s.Y, s.Text));
            return sb.ToString();
        }

        public static string Init(U5Data d)
        {
            var g = d.InitialGame;
            var sb = new System.Text.StringBuilder();
            for (int c = 0; c < 16; c++)
            {
                var ch = g.Character(c);
                // Of the 16 character records, those with an empty name are skipped.
                if (ch.Name.Length == 0) continue;
                sb.AppendLine(string.Format("{0,2} {1,-9} {2} {3} STR {4,2} DEX {5,2} INT {6,2} MP {7,2} HP {8}/{9} XP {10} L{11} gear {12} party 0x{13:x2}",
                    c, ch.Name, ch.Class, ch.Status, ch.Str, ch.Dex, ch.Int, ch.Mp, ch.Hp, ch.MaxHp, ch.Exp, ch.Level,
                    Hex(ch.Equipment), ch.PartyStatus));
            }
            sb.AppendLine(string.Format("party {0}  food {1}  gold {2}  keys {3}  gems {4}  torches {5}  karma {6}",
                g.PartySize, g.Food, g.Gold, g.Keys, g.Gems, g.Torches, g.Karma));
            sb.AppendLine(string.Format("date {0}-{1}-{2} {3:00}:{4:00}  location {5} ({6},{7},{8})",
                g.Day, g.Month, g.Year, g.Hour, g.Minute, g.Location, g.PartyX, g.PartyY, g.PartyZ));
            sb.Append("items:");
            // Inventory ids 0..0x6F go through InventoryName, which maps them to items, spells,
            // scrolls and potions; only nonzero quantities are printed.
            for (int i = 0; i < 0x70; i++) if (g.ItemQuantity(i) != 0) sb.Append(string.Format(" {0}x{1}", d.Ovl.InventoryName(i), g.ItemQuantity(i)));
            sb.Append("\nreagents:");
            // Every reagent is printed, including those with a count of zero.
            for (int i = 0; i < Magic.Reagents; i++) sb.Append(string.Format(" {0}x{1}", d.Ovl.ReagentName(i), g.Reagent(i)));
            return sb.AppendLine().ToString();
        }

        /// <summary>
        /// Prints bytes as space-separated two-digit lowercase hex.
        /// </summary>
        private static string Hex(byte[] b) => string.Join(" ", b.Select(x => x.ToString("x2")));
    }
}
