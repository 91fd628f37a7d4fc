// Stand-in for the Jotunn library's entities and attributes (Jotunn.Main, Jotunn.Entities: CustomItem,
// CustomPrefab, CustomStatusEffect; Jotunn.Utils: NetworkCompatibility): wrappers of a prefab or an effect
// that the managers register with the game.
using System;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    /// <summary>Settings of a custom item (the plug-in imports the namespace and sets none).</summary>
    public class ItemConfig
    {
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;
        public GameObject Prefab { get; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference) => ItemPrefab = itemPrefab;

        /// <summary>A copy of the game's item prefab basePrefabName under a new name (empty if there is none).</summary>
        public CustomItem(string name, string basePrefabName) =>
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop => ItemPrefab == null ? null : ItemPrefab.GetComponent<ItemDrop>();
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>How peers with and without the mod may play together.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
