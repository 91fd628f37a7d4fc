/*
 * Locates and loads every game data file from one directory into a single object, then answers
 * lookups across them. Load first checks that all RequiredFiles exist, then reads each one through
 * FindFile in a fixed order. Later parsers take earlier results: the overlay's chunk map feeds the
 * surface map, and the overlay and maps feed the location table. The lookup methods index the NPC
 * and talk arrays by a location's File value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bretaheim.Data
{
    public class U5Data
    {
        public string Directory { get; private set; }
        public DataOvl Ovl { get; private set; }
        public WorldMap Britannia { get; private set; }
        public WorldMap Underworld { get; private set; }
        public SettlementMaps Maps { get; private set; }
        public Location[] Locations { get; private set; }
        public NpcFile[] Npcs { get; private set; }
        public TlkFile[] Talk { get; private set; }
        public DungeonMaps Dungeons { get; private set; }
        public List<CombatMap> DungeonRooms { get; private set; }
        public List<CombatMap> BritCombatMaps { get; private set; }
        public TileNames TileNames { get; private set; }
        public List<Sign>[] Signs { get; private set; }
        public SaveGame InitialGame { get; private set; }
        public TileSet Tiles { get; private set; }
        public Shops Shops { get; private set; }

        /// <summary>Every file the loader reads.</summary>
        public static readonly string[] RequiredFiles =
        {
            "DATA.OVL", "BRIT.DAT", "UNDER.DAT",
            "TOWNE.DAT", "DWELLING.DAT", "CASTLE.DAT", "KEEP.DAT",
            "TOWNE.NPC", "DWELLING.NPC", "CASTLE.NPC", "KEEP.NPC",
            "TOWNE.TLK", "DWELLING.TLK", "CASTLE.TLK", "KEEP.TLK",
            "DUNGEON.DAT", "DUNGEON.CBT", "BRIT.CBT", "LOOK2.DAT", "SIGNS.DAT",
            "INIT.GAM",
            "TILES.16",
            "SHOPPE.DAT",
        };

        /// <summary>Returns the <see cref="RequiredFiles"/> not found in the directory, matching case-insensitively.</summary>
        public static List<string> Validate(string dir)
        {
            // A missing or empty directory reports every required file as missing instead of
            // throwing.
            if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
                return RequiredFiles.ToList();
            return RequiredFiles.Where(f => FindFile(dir, f) == null).ToList();
        }

        public static U5Data Load(string dir)
        {
            var missing = Validate(dir);
            if (missing.Count > 0)
                throw new FileNotFoundException($"Ultima V directory '{dir}' is missing: " + string.Join(", ", missing));

            // Each read goes through FindFile so names match regardless of case; Validate has
            // already checked that none of these lookups returns null.
            byte[] R(string name) => File.ReadAllBytes(FindFile(dir, name));

            var d = new U5Data { Directory = dir };
            d.Ovl = new DataOvl(R("DATA.OVL"));
            d.Britannia = WorldMap.FromBrit(R("BRIT.DAT"), d.Ovl.BritChunkMap);
            d.Underworld = WorldMap.FromUnder(R("UNDER.DAT"));
            // The settlement maps are given the reader itself and fetch their own files through
            // it.
            d.Maps = new SettlementMaps(R);
            d.Locations = LocationTable.Build(d.Ovl, d.Maps, d.Britannia, d.Underworld);
            NpcFile Npc(string n) => new(R(n + ".NPC"));
            TlkFile Tlk(string n) => new(R(n + ".TLK"));
            // NpcsOf and ScriptOf index both arrays with the same value, so the two name lists
            // must stay in the same order.
            d.Npcs = new[] { "TOWNE", "DWELLING", "CASTLE", "KEEP" }.Select(Npc).ToArray();
            d.Talk = new[] { "TOWNE", "DWELLING", "CASTLE", "KEEP" }.Select(Tlk).ToArray();
            d.Dungeons = new DungeonMaps(R("DUNGEON.DAT"));
            d.DungeonRooms = CombatMap.ReadAll(R("DUNGEON.CBT"));
            d.BritCombatMaps = CombatMap.ReadAll(R("BRIT.CBT"));
            d.TileNames = new TileNames(R("LOOK2.DAT"));
            d.Signs = SignsFile.Read(R("SIGNS.DAT"));
            d.InitialGame = new SaveGame(R("INIT.GAM"));
            d.Tiles = new TileSet(R("TILES.16"));
            // Shops receives the object under construction, so anything it reads from it must be
            // loaded above this line.
            d.Shops = new Shops(d, R("SHOPPE.DAT"));
            return d;
        }

        public static string FindFile(string dir, string name)
        {
            // The exact name first, then a case-insensitive search of the directory.
            var exact = Path.Combine(dir, name);
            // An exact match avoids listing the directory. Among names that differ only in case,
            // the listing order decides which file wins.
            if (File.Exists(exact)) return exact;
            foreach (var f in System.IO.Directory.EnumerateFiles(dir))
                if (string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                    return f;
            return null;
        }

        /// <summary>By number, 1..40. <see cref="Locations"/> is zero-based.</summary>
        public Location Location(int number) => Locations[number - 1];

        /// <summary>
        /// Accepts a 1..40 number or the name as the game writes it, and falls back to
        /// a case-insensitive prefix match.
        /// </summary>
        public Location FindLocation(string nameOrNumber)
        {
            // A number in 1..40 takes priority over names, so "5" picks location 5, while "0" or
            // "41" falls through to name matching. An exact name beats any prefix match, and the
            // first location in table order wins a tie.
            if (int.TryParse(nameOrNumber, out var n) && n >= 1 && n <= 40) return Location(n);
            return Locations.FirstOrDefault(l => string.Equals(l.Name, nameOrNumber, StringComparison.OrdinalIgnoreCase))
                ?? Locations.FirstOrDefault(l => l.Name.StartsWith(nameOrNumber, StringComparison.OrdinalIgnoreCase));
        }

        public SettlementNpc[] NpcsOf(Location loc) => Npcs[(int)loc.File].Settlement(loc.Slot);

        /// <summary>
        /// NPCs without a conversation, and dialog numbers the TLK file lacks, both give null.
        /// </summary>
        public TlkScript ScriptOf(Location loc, SettlementNpc npc) =>
            npc.HasConversation ? Talk[(int)loc.File][npc.Dialog] : null;

        public string NpcName(Location loc, SettlementNpc npc)
        {
            var s = ScriptOf(loc, npc);
            if (s == null) return null;
            var t = RenderTlk(s.Name, markers: false);
            // The rendered name is cut at the first quote or line break, and only the trimmed text
            // before it is returned.
            var cut = t.IndexOfAny(new[] { '"', '\n' });
            return (cut >= 0 ? t[..cut] : t).Trim();
        }

        /// <summary>
        /// Word bytes are expanded through the overlay's TlkWord table.
        /// </summary>
        public string RenderTlk(byte[] text, string avatar = null, bool markers = true) =>
            TlkText.Render(text, Ovl.TlkWord, avatar, markers);
    }
}
