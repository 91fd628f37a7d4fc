namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// The kind of a power field.
    /// </summary>
    public enum FieldKind
    {
        /// <summary>
        /// The kinds are numbered from 0 by position, with Energy first.
        /// </summary>
        Energy, Sleep, Poison, Fire, Electric, None,
    }
}
