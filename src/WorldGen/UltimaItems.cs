/*
 * Builds the custom items from items.json once Valheim's own prefabs exist. Register hooks Create
 * onto Jotunn's vanilla-prefab event, and Create reads Map, which loads the file on first access.
 * For each def it owns, Create clones the base Valheim item, lets Make rewrite the shared data by
 * kind, optionally tints it through Recolour, and hands it to ItemManager. Recolour keeps static
 * caches keyed by source and tint, so items with the same tint share cloned materials and whole
 * textures.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Bretaheim.Data;
using BepInEx;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The Ultima items themselves: every piece of kit, reagent, spell, scroll, potion, moonstone
    /// and special item, each made out of the Valheim item it copies.
    /// </summary>
    public static class UltimaItems
    {
        /// <summary>
        /// Cached result of Map; null until the first read, then kept, including the empty fallback
        /// after a failed read.
        /// </summary>
        private static ItemMap map;

        /// <summary>
        /// Every made item ends with this stack size, and Carried is given it as its cap.
        /// </summary>
        public const int Stack = 99;

        public static ItemMap Map
        {
            get
            {
                if (map != null) return map;
                try
                {
                    string file = Path.Combine(Plugin.PluginDirectory, "mappings", "items.json");
                    // Any exception from reading, parsing or Named lands in the catch below.
                    map = ItemMap.Parse(File.ReadAllText(file)).Named(Plugin.U5.Ovl);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("items.json: " + e.Message);
                    // The fallback has every section present but empty, so All yields nothing and
                    // Create makes no items instead of failing again; because map is now non-null
                    // the file is not read again.
                    map = ItemMap.Parse("{\"equipment\":[],\"reagents\":[],\"special\":[],\"spells\":{\"prefab_by_circle\":[]},\"scrolls\":{\"spells\":[]},\"potions\":{\"colours\":[]}}");
                }
                return map;
            }
        }

        public static void Register()
        {
            // Create must run only once vanilla prefabs can be cloned, which is when this event
            // fires.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first stops a later raising of the event from making the items a
            // second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            Stopwatch time = Stopwatch.StartNew();
            int made = 0, recoloured = 0;
            // The first access to Map here is what reads the file, unless something read it
            // earlier.
            foreach (ItemDef def in Map.All)
            {
                // Only defs marked IsOurs are made.
                if (!def.IsOurs) continue;
                CustomItem item = new CustomItem(def.Prefab, def.Base);
                // When def.Base names no Valheim prefab, the clone has no prefab or ItemDrop, so
                // the def is logged and skipped rather than registered half-built.
                if (item.ItemPrefab == null || item.ItemDrop == null)
                {
                    Plugin.Log.LogWarning("Items: " + def.Name + ": no Valheim item " + def.Base);
                    continue;
                }
                Make(def, item.ItemDrop.m_itemData.m_shared);
                // A tint is applied only when the def gives one, a graphics device exists and the
                // string parses as an HTML colour; a tint that does not parse leaves the base
                // colours without a warning.
                if (def.Tint != null && Recolour.Draws
                    && ColorUtility.TryParseHtmlString(def.Tint, out Color tint))
                {
                    // Coloured once, here: the model's materials are cloned and the icons recoloured.
                    Recolour.Model(item.ItemPrefab, tint);
                    ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
                    // Each icon is replaced in place; Icon hands back the original sprite when it
                    // cannot read the texture.
                    for (int i = 0; i < s.m_icons.Length; i++) s.m_icons[i] = Recolour.Icon(s.m_icons[i], tint);
                    if (s.m_armorMaterial != null) s.m_armorMaterial = Recolour.Material(s.m_armorMaterial, tint);
                    recoloured++;
                }
                ItemManager.Instance.AddItem(item);
                made++;
            }
            // made counts the items added, and recoloured counts the part of them that were
            // tinted.
            Plugin.Log.LogInfo(string.Format("Items: {0} Ultima items made ({1} recoloured) in {2} ms", made, recoloured, time.ElapsedMilliseconds));
        }

        /// <summary>
        /// The common resets come first (no durability or repair, quality 1, value 0, no per-level
        /// gains), and then the kind-specific changes. WornEffects.Prepare and the stack size run
        /// last for every kind, so they override anything set earlier.
        /// </summary>
        private static void Make(ItemDef def, ItemDrop.ItemData.SharedData s)
        {
            DataOvl ovl = Plugin.U5.Ovl;
            s.m_name = def.Name;
            s.m_useDurability = false;
            s.m_canBeReparied = false;
            s.m_maxQuality = 1;
            s.m_value = 0;

            s.m_damagesPerLevel = default;
            s.m_armorPerLevel = 0f;

            switch (def.Kind)
            {
                case ItemKind.Equipment:
                {
                    // The Ultima numbers are scaled by ten into Valheim's.
                    int attack = ovl.ItemAttack(def.Id), defence = ovl.ItemDefense(def.Id), rng = ovl.ItemRange(def.Id);
                    // Attack is spread over the base damage types: attack 4 becomes 40 damage in
                    // total. Shields are both Hits and Worn, so they get both damage and armour.
                    if (attack > 0 && Hits(s.m_itemType)) Scale(ref s.m_damages, attack * 10f);
                    // Worn types get their armour replaced even when defence is 0; defence 3 gives
                    // 30 armour.
                    if (Worn(s.m_itemType)) s.m_armor = defence * 10f;
                    // The Ultima figures themselves show in the description.
                    System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
                    if (attack > 0) parts.Add("Attack " + attack);
                    if (defence > 0) parts.Add("Defence " + defence);
                    if (rng > 0) parts.Add("Range " + rng);
                    // Attack 4 and range 2 give "Attack 4, Range 2."; with no figures the
                    // description is empty.
                    s.m_description = parts.Count > 0 ? string.Join(", ", parts) + "." : "";
                    break;
                }
                case ItemKind.ArmourPart:
                    // A part adds nothing of its own: its defence is counted with the full suit.
                    s.m_armor = 0f;
                    // " Leggings" is cut from the name: "Leather Leggings" reads "Worn with the
                    // Leather, …".
                    s.m_description = "Worn with the " + def.Name.Replace(" Leggings", "") + ", whose defence it is part of.";
                    break;
                case ItemKind.Reagent:
                    Carried(s, Stack);
                    s.m_description = "A reagent, for mixing spells. Kept in thy pouch (beside the inventory).";
                    break;
                case ItemKind.Spell:
                    Carried(s, Stack);
                    // Spell items keep neither the damage nor the projectile of their base item.
                    s.m_damages = default; // no hit
                    s.m_attack.m_attackProjectile = null;
                    // One circle number serves as both the ordinal and the mana cost, so circle 3
                    // gives "3rd circle (3 mana)". A null CastKey formats as empty.
                    s.m_description = string.Format("A mixed spell of the {0} circle ({1} mana). Kept in thy pouch (beside the inventory): ready it there, then cast it ({2}).",
                                                    Ordinal(Magic.CircleOf(def.Spell)),
                                                    Magic.CircleOf(def.Spell),
                                                    Spells.CastKey?.Value);
                    break;
                case ItemKind.Scroll:
                    Carried(s, Stack);
                    s.m_description = "A scroll of the spell " + ovl.SpellWords(def.Spell) + ". Right-click to read it (no mana or reagents).";
                    break;
                case ItemKind.Potion:
                    Carried(s, Stack);
                    s.m_description = "A potion. Right-click to drink it.";
                    break;
                case ItemKind.Moonstone:
                    Carried(s, Stack);
                    s.m_description = "One of the eight moonstones.";
                    break;
                case ItemKind.Special:
                    // Only Material or Consumable bases become carried stacks; other specials keep
                    // their base type, their weight is capped at 1, and torches keep durability.
                    if (s.m_itemType == ItemDrop.ItemData.ItemType.Material || s.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
                        Carried(s, Stack);
                    s.m_weight = Mathf.Min(s.m_weight, 1f);
                    s.m_description = "";
                    if (s.m_itemType == ItemDrop.ItemData.ItemType.Torch) s.m_useDurability = true;
                    break;
            }

            WornEffects.Prepare(def, s);
            s.m_maxStackSize = Stack;
        }

        private static bool Hits(ItemDrop.ItemData.ItemType t)
        {
            // Shield counts here as well as in Worn.
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow
                || t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.Shield;
        }

        private static bool Worn(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder
                || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Trinket
                || t == ItemDrop.ItemData.ItemType.Utility;
        }

        private static void Carried(ItemDrop.ItemData.SharedData s, int stack)
        {
            // The base type is overwritten whatever it was. Food values and consume effects are
            // wiped, and each unit weighs 0.1, so a full stack of 99 weighs 9.9.
            s.m_itemType = ItemDrop.ItemData.ItemType.Material; // what stacks, and shows their count
            // Nothing in these stacks is eaten.
            s.m_food = s.m_foodStamina = s.m_foodEitr = s.m_foodBurnTime = s.m_foodRegen = 0f;
            s.m_consumeStatusEffect = null;
            s.m_maxStackSize = stack;
            s.m_weight = 0.1f;
        }

        private static void Scale(ref HitData.DamageTypes d, float total)
        {
            // The proportions of the base damage are kept: slash 20 and pierce 10 with a total of
            // 60 give f = 2, so slash 40 and pierce 20. With no damage at all, the whole total
            // goes to blunt.
            float was = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            if (was <= 0f) { d.m_blunt = total; return; }
            float f = total / was;
            d.m_damage *= f; d.m_blunt *= f; d.m_slash *= f; d.m_pierce *= f; d.m_fire *= f;
            d.m_frost *= f; d.m_lightning *= f; d.m_poison *= f; d.m_spirit *= f;
        }

        private static string Ordinal(int n)
        {
            // 1, 2 and 3 take st, nd and rd; any other number takes th, so 4 gives "4th".
            return n + (n == 1 ? "st" : n == 2 ? "nd" : n == 3 ? "rd" : "th");
        }
    }

    /// <summary>
    /// Recolours a Valheim visual per piece of Ultima kit, once, when the items are made: each
    /// material is cloned and its texture recoloured by its own luminance, keeping the shading;
    /// icons return recoloured too. Clones and whole textures are cached per tint.
    /// </summary>
    internal static class Recolour
    {
        /// <summary>Without a graphics device (the null device) nothing can be drawn, so
        /// recolouring is off there.</summary>
        public static bool Draws => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>Tints every renderer of a model's copy of the item, each material replaced
        /// by its recoloured clone.</summary>
        public static void Model(GameObject prefab, Color tint)
        {
            // true includes inactive children.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are matched by type name and left untinted.
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                // sharedMaterials gives a copy of the array, so it is edited and then assigned
                // back; the prefab's shared materials are swapped, not per-instance ones.
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                    if (ms[i] != null) ms[i] = Material(ms[i], tint);
                r.sharedMaterials = ms;
            }
        }

        /// <summary>A recoloured clone of a material, the same one per material and tint; never
        /// the original.</summary>
        public static Material Material(Material m, Color tint)
        {
            // The same material and tint always return the same clone.
            if (materials.TryGetValue((m, tint), out Material c)) return c;
            Material tinted = new Material(m) { name = m.name + " (u5)" };
            // With a texture, _Color is made white (keeping alpha) so the old colour does not
            // multiply over the recoloured texture. It is whitened even when recolouring fails and
            // the old texture stays. With no texture, _Color itself becomes the tint.
            if (m.HasProperty("_MainTex") && m.mainTexture != null)
            {
                Texture2D t = Coloured(m.mainTexture, new Rect(0, 0, m.mainTexture.width, m.mainTexture.height), tint);
                if (t != null) tinted.mainTexture = t;
                if (tinted.HasProperty("_Color"))
                    tinted.SetColor("_Color", new Color(1f, 1f, 1f, tinted.GetColor("_Color").a));
            }
            else if (tinted.HasProperty("_Color"))
                tinted.SetColor("_Color", new Color(tint.r, tint.g, tint.b, tinted.GetColor("_Color").a));
            return materials[(m, tint)] = tinted;
        }

        /// <summary>A copy of an icon, recoloured; the icon itself if that fails.</summary>
        public static Sprite Icon(Sprite icon, Color tint)
        {
            if (icon == null) return null;
            Rect r = icon.textureRect;
            Texture2D t = Coloured(icon.texture, r, tint);
            if (t == null) return icon;
            // The sprite covers the whole new texture with a centred pivot and keeps the original
            // pixels per unit.
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
        }

        /// <summary>The part of a texture in the tint, each pixel scaled by its luminance against
        /// the mean of the visible pixels; null if the texture cannot be read.</summary>
        private static Texture2D Coloured(Texture source, Rect rect, Color tint)
        {
            // Only a whole texture is cached; an icon's part of an atlas is not.
            bool whole = rect.x == 0 && rect.y == 0 && rect.width == source.width && rect.height == source.height;
            // A cache hit skips the GPU readback entirely.
            if (whole && textures.TryGetValue((source, tint), out Texture2D done)) return done;
            // Blitting into a temporary render target lets ReadPixels copy the texture from the
            // active target even when the source is not CPU-readable.
            RenderTexture target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The caller's active target is restored, and the temporary released, in finally on
            // every path.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                int w = (int)rect.width, h = (int)rect.height;
                // Mipmaps are allocated here and rebuilt by Apply(true) after the pixels change.
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = source.name + " (u5)" };
                t.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                Color32[] px = t.GetPixels32();
                double sum = 0;
                int n = 0;
                // Only pixels with alpha above 16 count towards the mean, so a transparent
                // background does not drag it down.
                foreach (Color32 p in px) if (p.a > 16) { sum += Light(p); n++; }
                // The 0.02 floor limits the ratio for very dark textures; with no visible pixels
                // the mean is 0.5.
                float mean = n > 0 ? Mathf.Max(0.02f, (float)(sum / n)) : 0.5f;
                for (int i = 0; i < px.Length; i++)
                {
                    // With mean 0.4, a pixel of light 0.6 gives v = 1.5, so a tint red of 0.8
                    // becomes 1.2, which Byte clamps to 255. Light 0.05 gives 0.125, which is
                    // raised to 0.25. Alpha is kept.
                    float v = Mathf.Clamp(Light(px[i]) / mean, 0.25f, 1.75f);
                    px[i] = new Color32(Byte(tint.r * v), Byte(tint.g * v), Byte(tint.b * v), px[i].a);
                }
                t.SetPixels32(px);
                t.Apply(true);
                if (whole) textures[(source, tint)] = t;
                return t;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Items: could not recolour " + source.name + ": " + e.Message);
                // null tells the callers to keep the original texture or icon.
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// Entries are never removed, so the textures they hold live as long as the process.
        /// </summary>
        private static readonly Dictionary<(Texture, Color), Texture2D> textures = new Dictionary<(Texture, Color), Texture2D>();
        private static readonly Dictionary<(Material, Color), Material> materials = new Dictionary<(Material, Color), Material>();

        /// <summary>
        /// Rec. 601 luma weights, giving a value from 0 to 1.
        /// </summary>
        private static float Light(Color32 p) { return (0.299f * p.r + 0.587f * p.g + 0.114f * p.b) / 255f; }
        /// <summary>
        /// Rounds to the nearest byte and clamps, so values above 1 become 255.
        /// </summary>
        private static byte Byte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }
    }
}
