namespace Bretaheim.Data
{
    /// <summary>One loot entry: a kind, a value and a count.</summary>
    public struct Loot
    {
        public LootKind Kind;
        public int Value;                       // inventory item id, or the shard index
        public int Count;

        /// <summary>
        /// The default count of 1 makes a bare kind stand for a single item.
        /// </summary>
        public Loot(LootKind kind, int value = 0, int count = 1) { Kind = kind; Value = value; Count = count; }
        public override string ToString() => $"{Kind} {Value} ×{Count}";
    }
}
