using System;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Searchable town furniture: inside a built town, containers, fires,
    /// crafting stations and item stands answer interaction with a search
    /// instead of their own behaviour, and circle projectors are switched off.
    /// </summary>
    public static class TownFurniture
    {
        // The wardrobe, chest and pots, a fireplace, the brazier.
        private const int SInTheDresser  = 0x89DC;
        private const int SInTheTrunk    = 0x89EE;
        private const int SInTheFireplace = 0x89FE;
        private const int SInTheBrazier  = 0x8A12;
        private const int SPlain         = 0x8A34;

        private const int IolosHut = 13;

        public static void Install(Harmony harmony)
        {
            // Interact, UseItem and GetHoverText are declared on each class
            // itself, so each is patched on its own.
            foreach (var t in new[] { typeof(Container), typeof(Fireplace),
                                       typeof(CraftingStation), typeof(ItemStand) })
            {
                Patch(harmony, t, "Interact",   nameof(Interact_Prefix));
                Patch(harmony, t, "UseItem",    nameof(UseItem_Prefix));
                Patch(harmony, t, "GetHoverText", nameof(Hover_Prefix));
            }
            Patch(harmony, typeof(CircleProjector), "Start", nameof(CircleStart_Prefix));
        }

        // A circle projector that is part of a built town is disabled.
        private static bool CircleStart_Prefix(CircleProjector __instance)
        {
            // Outside an active world, or for a projector not in a town piece, the game's Start
            // runs.
            if (Britannia.Active == null ||
                __instance.GetComponentInParent<U5Fixed>() == null)
                return true;
            __instance.enabled = false;
            return false;
        }

        private static void Patch(Harmony h, Type t, string m, string prefix)
        {
            var method = AccessTools.Method(t, m);
            if (method == null)
            {
                Plugin.Log.LogWarning($"Town furniture: {t.Name}.{m} not found");
                return;
            }
            h.Patch(method, prefix: new HarmonyMethod(typeof(TownFurniture), prefix));
        }

        // True only for a piece of a built town, other than Iolo's Hut.
        private static bool Town(UnityEngine.Component c)
        {
            if (Britannia.Active == null || c == null ||
                c.GetComponentInParent<U5Fixed>() == null)
                return false;
            Settlements.Built town = Shadowlords.TownAt(c.transform.position);
            // A town piece where no town is found still counts as town.
            return town == null || town.Location.Number != IolosHut;
        }

        // The text for a searchable piece, or 0 if it holds nothing to search.
        public static int Where(GameObject go)
        {
            switch (Utils.GetPrefabName(go))
            {
                case "piece_chest_warderobe": return SInTheDresser;
                case "piece_chest_wood":      return SInTheTrunk;
                case "piece_pot1_red":
                case "piece_pot2":            return SPlain;
                case "hearth":                return SInTheFireplace;
                case "piece_brazierfloor01":  return SInTheBrazier;
                default:                      return 0;
            }
        }

        private static bool Interact_Prefix(UnityEngine.Component __instance,
            Humanoid __0, bool __1, ref bool __result)
        {
            if (!Town(__instance)) return true;
            int text = Where(__instance.gameObject);
            // Only the local player searches, and not while holding the use key; a piece with
            // nothing to search still swallows the interaction.
            if (text != 0 && !__1 && __0 is Player p && p == Player.m_localPlayer)
                Searching.Search(__instance.transform.position, Searching.TileReach, text, p);
            // True tells the game the interaction was handled.
            __result = text != 0;
            return false;
        }

        private static bool UseItem_Prefix(UnityEngine.Component __instance,
            ref bool __result)
        {
            if (!Town(__instance)) return true;
            // Using an item on town furniture is always refused.
            __result = false;
            return false;
        }

        private static bool Hover_Prefix(UnityEngine.Component __instance,
            ref string __result)
        {
            if (!Town(__instance)) return true;
            var hoverable = __instance.GetComponent<Hoverable>();
            var loc = Localization.instance;
            // Without a hover name, the prefab name is shown.
            string text = loc.Localize(
                (hoverable != null ? hoverable.GetHoverName() : null)
                    ?? Utils.GetPrefabName(__instance.gameObject));
            __result = Where(__instance.gameObject) != 0
                ? Searching.SearchHover(text) : text;
            return false;
        }

        // The search text of a town piece standing at the given point, or 0.
        public static int At(Vector3 at)
        {
            foreach (var fixt in UnityEngine.Object.FindObjectsByType<U5Fixed>(FindObjectsSortMode.None))
            {
                if (fixt == null) continue;
                Vector3 d = fixt.transform.position - at;
                // Matches within 1.2 units across the ground and 1.5 units up or down; the first
                // searchable piece found wins.
                if (new Vector2(d.x, d.z).magnitude < Searching.TileReach && Mathf.Abs(d.y) <= 1.5f)
                {
                    int text = Where(fixt.gameObject);
                    if (text != 0) return text;
                }
            }
            return 0;
        }
    }
}
