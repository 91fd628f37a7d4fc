/*
 * Byte-sized tile codes 0x00 to 0x07; Solid is 0, so default(DTile) and zeroed bytes read as
 * Solid.
 */
namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// A dungeon tile.
    /// </summary>
    public enum DTile : byte
    {
        Solid = 0x00,
        Floor = 0x01,
        Earth = 0x02,
        Planks = 0x03,
        Water = 0x04,
        Lava = 0x05,
        Door = 0x06,
        Ladder = 0x07,
    }
}
