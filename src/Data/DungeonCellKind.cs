namespace Bretaheim.Data
{
    /// <summary>
    /// What a cell of a dungeon level holds.
    /// </summary>
    public enum DungeonCellKind
    {
        Hallway = 0x0,
        LadderUp = 0x1,
        LadderDown = 0x2,
        LadderUpDown = 0x3,
        Chest = 0x4,
        Fountain = 0x5,
        Trap = 0x6,
        OpenChest = 0x7,
        EnergyField = 0x8,
        /// <summary>
        /// The values 9 and 0xa are kept unnamed so that the numbering of the kinds after them
        /// stays the same.
        /// </summary>
        Unused9 = 0x9,
        UnusedA = 0xa,
        Wall = 0xb,
        AltWall = 0xc,
        SecretDoor = 0xd,
        Door = 0xe,
        Room = 0xf,
    }
}
