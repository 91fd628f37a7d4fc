/*
 * Parse builds the whole catalogue from one JSON document in a fixed order: equipment with its leg
 * parts, reagents, 48 spells, scrolls, potions, optional moonstones, then special items. Each
 * definition goes into All and the prefab index, and most also go into a lookup by numeric id or
 * by name. Spell and scroll definitions get no Name from Parse; Named fills those in afterwards
 * from the overlay. Prefabs, Of and EquipmentOf then use these indexes to turn loot entries, item
 * codes and prefab names into catalogue entries.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bretaheim.Data
{
    /// <summary>
    /// Maps the Ultima V item catalogue onto Valheim prefabs.
    /// </summary>
    public class ItemMap
    {
        /// <summary>
        /// SpellBase is both the spell count and the id offset, so spell i has id 48+i (48–95).
        /// Scrolls start at 96, and Prefabs looks up potions from 104.
        /// </summary>
        public const int SpellBase = 48, ScrollBase = 96, PotionBase = 104;
        public readonly List<ItemDef> All = new List<ItemDef>();
        /// <summary>
        /// A later Add with the same prefab name replaces the entry here, but All keeps both.
        /// </summary>
        private readonly Dictionary<string, ItemDef> byPrefab = new Dictionary<string, ItemDef>();
        private readonly Dictionary<int, ItemDef> equipment = new Dictionary<int, ItemDef>();
        private readonly Dictionary<int, ItemDef> reagents = new Dictionary<int, ItemDef>();
        private readonly Dictionary<string, ItemDef> special = new Dictionary<string, ItemDef>();
        /// <summary>
        /// Equipment, spells, scrolls and potions share this id space, so a later entry with an
        /// equal id replaces an earlier one.
        /// </summary>
        private readonly Dictionary<int, ItemDef> inventory = new Dictionary<int, ItemDef>();
        /// <summary>
        /// Indexed by the loot value modulo 3 in Prefabs.
        /// </summary>
        private static readonly string[] Shards = { "Shard of Falsehood", "Shard of Hatred", "Shard of Cowardice" };

        /// <summary>
        /// Only letters and digits are kept: "Mystic Sword +2" becomes "U5_MysticSword2". Names
        /// that differ only in spaces or punctuation therefore give the same prefab.
        /// </summary>
        public static string PrefabFor(string name)
        {
            var sb = new StringBuilder("U5_");
            foreach (char c in name) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        public static ItemMap Parse(string json)
        {
            var map = new ItemMap();
            var root = Json.Obj(Json.Parse(json));
            // Entries without a "prefab" base are skipped and left out of every index.
            foreach (var e in Json.Arr(root["equipment"]))
            {
                var o = Json.Obj(e);
                string basePrefab = Json.Str(o, "prefab"); if (basePrefab == null) continue;
                string u5 = Json.Str(o, "u5");
                var def = new ItemDef { Prefab = PrefabFor(u5), Base = basePrefab, Name = u5, Kind = ItemKind.Equipment,
                                        Id = (int)Json.Num(o, "id", 0), Tint = Json.Str(o, "tint"), Effect = Json.Str(o, "effect"),
                                        Use = Json.Str(o, "use") };
                var extras = new List<string>();
                // Each "extra" base prefab becomes an ArmourPart named after the parent plus
                // "_Legs". The parts are added before the parent, so All lists them first.
                foreach (string extra in o.TryGetValue("extra", out object extraJson) ? Json.Arr(extraJson).ConvertAll(v => (string)v) : new List<string>())
                {
                    var part = new ItemDef { Prefab = def.Prefab + "_Legs", Base = extra, Name = u5 + " Leggings",
                                             Kind = ItemKind.ArmourPart, Id = def.Id, PartOf = def.Prefab, Tint = def.Tint };
                    map.Add(part); extras.Add(part.Prefab);
                }
                // Extra holds the part prefab names, and it is an empty array when there are none.
                // Prefabs and Of hand it on with the parent.
                def.Extra = extras.ToArray();
                map.Add(def);
                map.equipment[def.Id] = def;
                map.inventory[def.Id] = def;
            }
            foreach (var e in Json.Arr(root["reagents"]))
            {
                var o = Json.Obj(e); if (Json.Str(o, "prefab") == null) continue;
                var def = new ItemDef { Prefab = PrefabFor(Json.Str(o, "u5")), Base = Json.Str(o, "prefab"), Name = Json.Str(o, "u5"),
                                        Kind = ItemKind.Reagent, Id = (int)Json.Num(o, "id", 0), Tint = Json.Str(o, "tint") };
                map.Add(def); map.reagents[def.Id] = def;
            }
            // The 48 spells fall into circles of six, so spell 13 uses bases[13 / 6] = bases[2].
            var bases = Json.Arr(Json.Obj(root["spells"])["prefab_by_circle"]).ConvertAll(v => (string)v);
            for (int i = 0; i < SpellBase; i++)
            {
                // Spell 0 becomes prefab "U5_Spell00" with id 48.
                var def = new ItemDef { Prefab = $"U5_Spell{i:00}", Base = bases[i / 6], Kind = ItemKind.Spell, Id = SpellBase + i, Spell = i };
                map.Add(def); map.inventory[def.Id] = def;
            }
            var scrolls = Json.Obj(root["scrolls"]);
            var spellNames = Json.Arr(scrolls["spells"]);
            for (int i = 0; i < spellNames.Count; i++)
            {
                var def = new ItemDef { Prefab = $"U5_Scroll{i}", Base = Json.Str(scrolls, "prefab"), Kind = ItemKind.Scroll,
                                        Id = ScrollBase + i, Spell = (int)(double)spellNames[i], Tint = Json.Str(scrolls, "tint") };
                map.Add(def); map.inventory[def.Id] = def;
            }
            var potions = Json.Obj(root["potions"]);
            foreach (var e in Json.Arr(potions["colours"]))
            {
                var o = Json.Obj(e);
                string u5 = Json.Str(o, "u5");
                // The colour gets " Potion" appended before the prefab name is made, so "Red"
                // becomes "U5_RedPotion". The id comes from the JSON, not from PotionBase.
                var def = new ItemDef { Prefab = PrefabFor(u5 + " Potion"), Base = Json.Str(potions, "prefab"), Name = u5 + " Potion",
                                        Kind = ItemKind.Potion, Id = (int)Json.Num(o, "id", 0), Tint = Json.Str(o, "tint") };
                map.Add(def); map.inventory[def.Id] = def;
            }
            // Moonstones are optional and go into no id index. Prefabs finds them by the prefab
            // name "U5_Moonstone" plus the phase index.
            if (root.TryGetValue("moonstones", out object stones))
            {
                var o = Json.Obj(stones);
                var phases = Json.Arr(o["phases"]);
                for (int i = 0; i < phases.Count; i++)
                    map.Add(new ItemDef { Prefab = $"U5_Moonstone{i}", Base = Json.Str(o, "prefab"), Name = $"Moonstone ({phases[i]})",
                                          Kind = ItemKind.Moonstone, Id = i, Tint = Json.Str(o, "tint") });
            }
            foreach (var e in Json.Arr(root["special"]))
            {
                var o = Json.Obj(e);
                string basePrefab = Json.Str(o, "prefab"); if (basePrefab == null) continue;
                string u5 = Json.Str(o, "u5");
                // "as_is" reuses the vanilla prefab directly.
                var def = new ItemDef { Prefab = Json.Bool(o, "as_is") ? basePrefab : PrefabFor(u5), Base = basePrefab, Name = u5,
                                        Kind = ItemKind.Special, Tint = Json.Str(o, "tint"), Effect = Json.Str(o, "effect"),
                                        Use = Json.Str(o, "use") };
                // Special items are keyed by their display name, which is the string Prefabs and
                // Of pass in.
                map.Add(def); map.special[u5] = def;
            }
            return map;
        }

        /// <summary>Spell and scroll names come from the data overlay.</summary>
        public ItemMap Named(DataOvl ovl)
        {
            foreach (var d in All)
            {
                if (d.Kind == ItemKind.Spell) d.Name = ovl.SpellWords(d.Spell);
                else if (d.Kind == ItemKind.Scroll) d.Name = "Scroll of " + ovl.SpellWords(d.Spell);
            }
            return this;
        }

        private void Add(ItemDef def) { All.Add(def); byPrefab[def.Prefab] = def; }
        /// <summary>
        /// A null prefab returns null instead of reaching the dictionary.
        /// </summary>
        public ItemDef Get(string prefab) => prefab != null && byPrefab.TryGetValue(prefab, out var d) ? d : null;
        public ItemDef Inventory(int id) => inventory.TryGetValue(id, out var d) ? d : null;
        public ItemDef Reagent(int id) => reagents.TryGetValue(id, out var d) ? d : null;
        public ItemDef Special(string name) => special.TryGetValue(name, out var d) ? d : null;

        /// <summary>The U5 inventory code for a prefab in our gear set or for its vanilla base, or -1.</summary>
        public int EquipmentOf(string prefab)
        {
            // A known prefab of any other kind gives -1 at once and never falls through to the
            // base-prefab scan.
            var def = Get(prefab);
            if (def != null) return def.Kind == ItemKind.Equipment ? def.Id : -1;
            // The first equipment entry whose vanilla base matches wins, in the dictionary's
            // enumeration order.
            foreach (var kv in equipment) if (kv.Value.Base == prefab) return kv.Key;
            return -1;
        }

        /// <summary>Every prefab a loot entry stands for, with its count. Unknown kinds, zero
        /// counts and unmodelled items give an empty list.</summary>
        public List<(string Prefab, int Count)> Prefabs(Loot loot)
        {
            var result = new List<(string, int)>();
            ItemDef def = null;
            // Kinds not listed here leave def null, which gives an empty result.
            switch (loot.Kind)
            {
                case LootKind.Item: def = Inventory(loot.Value); break;
                // Only the low three bits are used: value 10 gives 2, so the lookup is id 106.
                case LootKind.Potion: def = Inventory(PotionBase + (loot.Value & 7)); break;
                case LootKind.Scroll: def = Inventory(ScrollBase + (loot.Value & 7)); break;
                case LootKind.Moonstone: def = Get($"U5_Moonstone{loot.Value & 7}"); break;
                // The shard value is taken modulo 3, so value 4 picks "Shard of Hatred".
                case LootKind.Shard: def = Special(Shards[loot.Value % 3]); break;
                case LootKind.Gold: def = Special("Gold"); break;
                case LootKind.Food: def = Special("Food"); break;
                case LootKind.Keys: def = Special("Key"); break;
                case LootKind.SkullKeys: def = Special("Skull Key"); break;
                case LootKind.Gems: def = Special("Gem"); break;
                case LootKind.Torches: def = Special("Torch"); break;
                case LootKind.HmsCapePlans: def = Special("HMS Cape Plans"); break;
                case LootKind.SandalwoodBox: def = Special("Sandalwood Box"); break;
                case LootKind.Carpet: def = Special("Magic Carpet"); break;
                case LootKind.Crown: def = Special("Crown of Lord British"); break;
                case LootKind.Sceptre: def = Special("Sceptre of Lord British"); break;
                case LootKind.AmuletOfLordBritish: def = Special("Amulet of Lord British"); break;
                case LootKind.Grapple: def = Special("Grapple"); break;
                case LootKind.Sextant: def = Special("Sextant"); break;
                case LootKind.Spyglass: def = Special("Spyglass"); break;
                case LootKind.BlackBadge: def = Special("Black Badge"); break;
            }
            // A zero or negative count gives an empty list even when the item is known.
            if (def != null && loot.Count > 0)
            {
                result.Add((def.Prefab, loot.Count));
                // Each part gets the same count as its parent, so two of an armour with leggings
                // yields two entries of count 2.
                foreach (string p in def.Extra) result.Add((p, loot.Count));
            }
            return result;
        }

        /// <summary>The prefab and extras for an item code: equipment, reagents (256–263), torch, gem and food (512–514).
        /// Null for unmodelled items.</summary>
        public (string Prefab, string[] Extra)? Of(int item)
        {
            // Codes from ReagentBase up to ReagentBase + Magic.Reagents (exclusive) become reagent
            // ids counted from 0. Torch, gem and food have their own codes. Anything else is
            // looked up only among equipment, so spell, scroll and potion ids give null.
            ItemDef def = item >= Shops.ReagentBase && item < Shops.ReagentBase + Magic.Reagents ? Reagent(item - Shops.ReagentBase)
                        : item == Shops.Torch ? Special("Torch")
                        : item == Shops.Gem ? Special("Gem")
                        : item == Shops.Food ? Special("Food")
                        : equipment.TryGetValue(item, out var d) ? d : null;
            // The cast to a nullable tuple lets both branches of the conditional share one type.
            return def == null ? ((string, string[])?)null : (def.Prefab, def.Extra);
        }
    }
}
