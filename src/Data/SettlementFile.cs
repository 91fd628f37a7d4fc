namespace Bretaheim.Data
{
    /// <summary>The settlement map files.</summary>
    public enum SettlementFile
    {
        /// <summary>
        /// The first four follow the order of Dg.MapFileStartTowne to Dg.MapFileStartKeep. Dungeon
        /// comes last.
        /// </summary>
        Towne, Dwelling, Castle, Keep, Dungeon,
    }
}
