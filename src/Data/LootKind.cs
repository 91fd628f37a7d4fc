/*
 * Twenty-three loot kinds valued 0 to 22; None is 0, the default value.
 */
namespace Bretaheim.Data
{
    public enum LootKind
    {
        None, Chest, Gold, Potion, Scroll, Item, Keys, Gems, Torches, Food,
        SkullKeys, HmsCapePlans, SandalwoodBox, Moonstone, Carpet, Shard,
        Crown, Sceptre, AmuletOfLordBritish, Grapple, Sextant, Spyglass, BlackBadge,
    }
}
