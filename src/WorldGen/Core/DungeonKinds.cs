using System;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// A feature seen in a dungeon room.
    /// </summary>
    public enum DFeatureKind : Int32
    {
        /// <summary>
        /// The members are numbered from 0 by position, so a new kind must go at the end to keep
        /// existing values.
        /// </summary>
        LadderUp, LadderDown, Chest, Fountain, Field, Pit, Trap, Door, Secret, Prop, Grapple,
    }

    /// <summary>
    /// A dungeon's style.
    /// </summary>
    public enum DungeonStyle : Int32
    {
        /// <summary>
        /// The styles start at 1, so default(DungeonStyle), which is 0, matches no named style.
        /// </summary>
        Cave = 1,
        Mine = 2,
        Crypt = 3,
    }
}
