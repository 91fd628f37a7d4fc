// Stand-in for the game's items (ItemDrop with its ItemData and SharedData, Inventory, ObjectDB, Recipe,
// EffectList): items as plain data, an inventory as a grid of stacks, ObjectDB as the list of item prefabs
// and status effects, effects spawned as copies of their prefabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        [Serializable]
        public class SharedData
        {
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_useDurability;
            public float m_durabilityDrain = 1f;
            public bool m_canBeReparied = true;
            public float m_armor;
            public float m_armorPerLevel;
            public Material m_armorMaterial;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public bool HaveSecondaryAttack() => IsWeapon() && m_shared.m_secondaryAttack.m_attackAnimation.Length > 0;
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
        /// <summary>
        /// Always 100 in this stub, whereas the game works the maximum out from the item's shared
        /// durability settings and its quality.
        /// </summary>
        public float GetMaxDurability() => 100f;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Helmet or ItemType.Chest
            or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Trinket or ItemType.Tool;
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>An item lying in the world: a copy of its prefab holding a copy of the item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null)
        {
            return null;
        }

        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

/// <summary>How a weapon attacks: its animation, reach and projectile, and the speed it is fired at.</summary>
[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly string name;
    private int width, height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        this.name = name;
        width = w;
        height = h;
    }

    public int GetWidth() => width;
    public int GetHeight() => height;
    public void SetHeight(int h) => height = h;
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public List<ItemDrop.ItemData> GetEquippedItems() => items.Where(i => i.m_equipped).ToList();
    public int NrOfItems() => items.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => items.Contains(item);
    public int CountItems(string name) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private void Changed() => m_onChanged?.Invoke();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : height - 1; y >= 0 && y < height; y += topFirst ? 1 : -1)
        {
            for (int x = 0; x < width; x++)
            {
                if (!items.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                {
                    return new Vector2i(x, y);
                }
            }
        }

        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) =>
        prefab.GetComponent<ItemDrop>() is ItemDrop d && CanAddItem(d.m_itemData, stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) =>
        FindEmptySlot(true).x >= 0 || items.Any(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack + (stack < 0 ? item.m_stack : stack) <= i.m_shared.m_maxStackSize);

    /// <summary>Stacks onto an item of the same name with room, else takes the first empty slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        var onto = items.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (onto != null)
        {
            onto.m_stack += item.m_stack;
            Changed();
            return true;
        }

        var slot = FindEmptySlot(true);
        return slot.x >= 0 && AddItem(item, slot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= width || y >= height || items.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)))
        {
            return false;
        }

        item.m_stack = amount;
        item.m_gridPos = new Vector2i(x, y);
        items.Add(item);
        Changed();
        return true;
    }

    /// <summary>Adds amount of the prefab's item, in stacks.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var data = prefab.GetComponent<ItemDrop>()?.m_itemData;
        if (data == null)
        {
            return false;
        }

        while (amount > 0)
        {
            var copy = data.Clone();
            copy.m_dropPrefab = prefab;
            copy.m_stack = Math.Min(amount, Math.Max(1, data.m_shared.m_maxStackSize));
            amount -= copy.m_stack;
            if (!AddItem(copy))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A new item of the named prefab (null if ObjectDB has none or there is no room).</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp, bool worldLevel)
    {
        // The variant, crafterID, crafterName, pickedUp and worldLevel arguments are ignored in
        // this stub, whereas the game stores them on the new item.
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        var data = prefab?.GetComponent<ItemDrop>()?.m_itemData.Clone();
        if (data == null)
        {
            return null;
        }

        data.m_dropPrefab = prefab;
        data.m_stack = stack;
        data.m_quality = quality;
        return AddItem(data) ? data : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => RemoveItem(item, item.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item))
        {
            return false;
        }

        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            items.Remove(item);
        }

        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var i in items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
            if (amount <= 0)
            {
                break;
            }
        }
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>
    /// Writes only a count and each item's name, stack and grid position, whereas the game's format
    /// starts with a version and also carries durability, quality, variant and crafter data.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(items.Count);
        foreach (var i in items)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name);
            pkg.Write(i.m_stack);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
        Jotunn.Managers.ItemManager.RegisterIn(this);
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
}

/// <summary>Effects played at a spot: a copy of each enabled prefab.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The variant and zdoid arguments are ignored in this stub, whereas the game skips effects
    /// whose own variant does not match the one asked for.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null))
        {
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null)
            {
                go.transform.SetParent(baseParent, true);
            }

            go.transform.localScale = Vector3.Scale(go.transform.localScale, Vector3.one * scale);
            made.Add(go);
        }

        return made.ToArray();
    }
}
