namespace Bretaheim.Data
{
    /// <summary>
    /// The eight shop trades.
    /// </summary>
    public enum ShopTrade
    {
        /// <summary>
        /// The trades are numbered 0 to 7 by position, so reordering them changes the stored
        /// values.
        /// </summary>
        Armoury,
        Tavern,
        Horses,
        Shipwright,
        Reagents,
        Guild,
        Healer,
        Inn,
    }
}
