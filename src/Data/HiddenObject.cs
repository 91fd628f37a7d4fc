using System;

namespace Bretaheim.Data
{
    /// <summary>A hidden object in a location: its record index, tile and value, and where it lies.</summary>
    public struct HiddenObject
    {
        public int Index, Tile, Value;          // record ordinal within its map, content code, sub-number
        public int Location, Z;
        public int X, Y;
        /// <summary>
        /// The loot is worked out anew from the tile and value on every read.
        /// </summary>
        public Loot Loot => LootTables.Object(Tile, Value);
    }
}
