/*
 * Bit flags that combine with bitwise OR, so Combat | Town is 5.
 */
using System;

namespace Bretaheim.Data
{
    [Flags]
    public enum SpellPlace
    {
        None = 0, Combat = 1, Dungeon = 2, Town = 4, Overworld = 8,
    }
}
