/*
 * Eight item categories with implicit values 0 to 7, in declaration order.
 */
namespace Bretaheim.Data
{
    public enum ItemKind
    {
        Equipment, ArmourPart, Spell, Scroll, Potion, Reagent, Moonstone, Special,
    }
}
