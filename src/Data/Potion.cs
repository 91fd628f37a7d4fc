namespace Bretaheim.Data;

// What a potion does, by the colour Magic.Drunk gives back.
public static class Potion
{
    public static class Effect
    {
        public const int SureCure = Magic.Blue, Heal = Magic.Yellow, Cure = Magic.Red, Poison = Magic.Green,
                         Sleep = Magic.Orange, NegateMagic = Magic.Purple, Invisible = Magic.Black, Light = Magic.White;
    }
}
