namespace Bretaheim.Data
{
    /// <summary>
    /// What a tavern offers.
    /// </summary>
    public enum TavernOffer
    {
        /// <summary>
        /// The offers are numbered 0 to 3 by position, so reordering them changes their values.
        /// </summary>
        Meal,
        Drink,
        Rations,
        Rumour,
    }
}
