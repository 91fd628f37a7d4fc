using System;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// A cell's paint.
    /// </summary>
    public enum Paint : Int32
    {
        /// <summary>
        /// None = 0 is the default, meaning an unpainted cell.
        /// </summary>
        None, Dirt, Cultivated, Paved, Planks,
    }
}
