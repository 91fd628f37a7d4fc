// Stand-in for the part of the loader's own Harmony build that Lib.Harmony lacks: Harmony.UnpatchSelf().
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
