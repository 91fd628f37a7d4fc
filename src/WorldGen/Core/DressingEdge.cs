namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// The three kinds of edge the map dressing draws.
    /// </summary>
    public enum DressingEdge
    {
        /// <summary>
        /// The edges are numbered from 0 by position: Coast, River, Path.
        /// </summary>
        Coast,
        River,
        Path,
    }
}
