namespace Bretaheim.Data
{
    /// <summary>
    /// How a shipwright's sale turns out.
    /// </summary>
    public enum VesselSale
    {
        /// <summary>
        /// Frigate and Skiff are sales. The last three members are other results of a sale.
        /// </summary>
        Frigate,
        Skiff,
        SkiffAboard,
        SkiffRefused,
        DockFull,
    }
}
