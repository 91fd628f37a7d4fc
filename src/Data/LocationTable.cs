using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    /// <summary>
    /// One of the 40 Ultima V locations.
    /// </summary>
    public class Location
    {
        public int Number { get; internal set; }                    // 1–40
        public string Name { get; internal set; }                   // Title-Case (LocationTable.TitleCase)
        public SettlementFile File { get; internal set; }           // the file holding its maps
        public int Slot { get; internal set; }                      // 0–7 within the file
        public int X { get; internal set; }                         // world map column
        public int Y { get; internal set; }                         // world map row
        public int GroundMap { get; internal set; }                 // map index of the ground floor
        public int MinZ { get; internal set; }                      // relative z of the lowest floor
        public int MaxZ { get; internal set; }                      // relative z of the highest floor
        public bool InUnderworld { get; internal set; }             // entrance only on the underworld map

        public bool IsSettlement => File != SettlementFile.Dungeon;
        public int FloorCount => IsSettlement ? MaxZ - MinZ + 1 : 0;
        /// <summary>
        /// z is relative to the ground floor, so a negative z picks a lower map index.
        /// </summary>
        public int MapIndex(int z) => GroundMap + z;                // index within the file
        public override string ToString() => $"{Number,2} {Name} ({File}#{Slot}) @({X},{Y})";
    }

    /// <summary>
    /// Settlement maps: TOWNE/DWELLING/CASTLE/KEEP.DAT, 16 maps of 32×32 tiles per file.
    /// </summary>
    public class SettlementMaps
    {
        public const int Size = 32, MapsPerFile = 16;
        /// <summary>
        /// Only these byte values count as a way between floors.
        /// </summary>
        public const byte TileLadderUp = 0xC8, TileLadderDown = 0xC9, TileHatchDown = 0x86;
        private readonly byte[][] files = new byte[4][];

        public SettlementMaps(Func<string, byte[]> read)
        {
            // The order of the files must match the SettlementFile values 0–3, because the file is
            // chosen by casting the enum to an index.
            files[0] = read("TOWNE.DAT"); files[1] = read("DWELLING.DAT"); files[2] = read("CASTLE.DAT"); files[3] = read("KEEP.DAT");
            for (int i = 0; i < 4; i++)
                if (files[i].Length != MapsPerFile * Size * Size)
                    throw new U5FormatException($"{(SettlementFile)i}.DAT has {files[i].Length} bytes, expected {MapsPerFile * Size * Size}");
        }

        public byte[] Map(SettlementFile file, int index)
        {
            if (index < 0 || index >= MapsPerFile) throw new ArgumentOutOfRangeException(nameof(index));
            var m = new byte[Size * Size];
            // Each map is 1024 bytes long. The returned copy may be changed freely.
            Buffer.BlockCopy(files[(int)file], index * Size * Size, m, 0, m.Length);
            return m;
        }

        public byte[] Floor(Location loc, int z) => Map(loc.File, loc.MapIndex(z));

        public static bool HasUp(byte[] map) => Array.IndexOf(map, TileLadderUp) >= 0;
        /// <summary>A ladder-down or hatch-down tile.</summary>
        public static bool HasDown(byte[] map) => Array.IndexOf(map, TileLadderDown) >= 0 || Array.IndexOf(map, TileHatchDown) >= 0;
    }

    /// <summary>
    /// Builds the 40 locations from the data overlay, the settlement maps and the two world maps.
    /// </summary>
    public static class LocationTable
    {
        public const int Count = 40;
        private static readonly Dictionary<int, string> MissingNames = new Dictionary<int, string>
        {
            { 14, "Spektran" }, { 15, "Sin'Vraal's Hut" }, { 16, "Grendel's Hut" },
            { 17, "Lord British's Castle" }, { 18, "Blackthorn's Palace" },
        };

        /// <summary>Tiles 16–27 and 57–63 mark places on the world maps.</summary>
        public static bool IsPlaceTile(byte t) => (t >= 16 && t <= 27) || (t >= 57 && t <= 63);

        public static Location[] Build(DataOvl ovl, SettlementMaps maps, WorldMap britannia, WorldMap underworld)
        {
            var result = new Location[Count];
            for (int i = 0; i < Count; i++)
            {
                int n = i + 1;
                // There are eight locations per file: 1–8 go to file 0, 9–16 to file 1, and so on.
                // Locations 33–40 fall to the fifth value, which must be Dungeon.
                var file = (SettlementFile)(i / 8);
                var loc = new Location
                {
                    Number = n, File = file, Slot = i % 8,
                    Name = ovl.PtrStr(Dg.LocationNamePtrs, i) is string ovlName ? TitleCase(ovlName)
                         : MissingNames.TryGetValue(n, out string fallback) ? fallback : $"Location {n}",
                    X = ovl.U8(Dg.LocationX + i), Y = ovl.U8(Dg.LocationY + i),
                };
                // A place counts as underworld only when its tile is a place on the underworld map
                // and not on the Britannia map.
                loc.InUnderworld = !IsPlaceTile(britannia[loc.X, loc.Y]) && IsPlaceTile(underworld[loc.X, loc.Y]);

                if (file != SettlementFile.Dungeon)
                {
                    loc.GroundMap = ovl.U8(Dg.MapFileStartTowne + i);
                    int low = loc.GroundMap, high = loc.GroundMap;
                    while (low > 0 && SettlementMaps.HasDown(maps.Map(file, low))) low--;
                    while (high < SettlementMaps.MapsPerFile - 1 && SettlementMaps.HasUp(maps.Map(file, high))) high++;
                    loc.MinZ = low - loc.GroundMap;
                    loc.MaxZ = high - loc.GroundMap;
                }
                result[i] = loc;
            }
            return result;
        }

        /// <summary>Location strings are upper case; Title-Case them for display. A name with any
        /// lower-case letter is already in its final form and passes through untouched.</summary>
        private static string TitleCase(string s)
        {
            if (s.Length == 0 || HasLower(s)) return s;
            var chars = s.ToLowerInvariant().ToCharArray();
            bool newWord = true;
            for (int i = 0; i < chars.Length; i++)
            {
                if (newWord && char.IsLetter(chars[i])) chars[i] = char.ToUpperInvariant(chars[i]);
                // A letter is capitalised after a space or a hyphen, and at the start of the name.
                newWord = chars[i] == ' ' || chars[i] == '-';
            }
            return new string(chars);
        }

        private static bool HasLower(string s) { foreach (char c in s) if (char.IsLower(c)) return true; return false; }
    }
}
