namespace Bretaheim.Data
{
    /// <summary>
    /// The kinds of event a scene in the view plays.
    /// </summary>
    public enum ViewEventKind
    {
        /// <summary>
        /// The kinds are numbered implicitly from Scene = 0. Any code that stores these values
        /// depends on their order.
        /// </summary>
        Scene,
        Wait,
        Place,
        Remove,
        Move,
        Ground,
        GateOpens,
        GateCloses,
        DissolveIn,
        DissolveOut,
        Bolt,
    }
}
