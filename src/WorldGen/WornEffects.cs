/*
 * Couples Ultima items to Valheim by patching damage, body armour, monster targeting and slide
 * angle, and by rewriting each item's shared data as it is prepared. Prepare builds the worn and
 * party status effects once from status.json into three static dictionaries, which Has,
 * ExtraDefence and the tick read; until then those dictionaries are empty, so the Crown and Amulet
 * grant nothing. Every half second the Tick behaviour publishes the local player's worn items as
 * bit flags in that player's ZDO. It reads every player's flags to hide them from monsters, light
 * their amulets and share regalia effects with nearby players. It also runs ring regeneration and
 * the ring-vanishing roll, and sets the Grappling flag that the slide-angle postfix reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bretaheim.Data;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;


namespace Bretaheim.WorldGen
{
    public static class WornEffects
    {
        public const string WornKey = "u5_worn";
        /// <summary>
        /// Distinct powers of two, so any mix ORs into the single int stored under WornKey; Crown
        /// plus Amulet is 6.
        /// </summary>
        public const int Invisible = 1, Crown = 2, Amulet = 4, Badge = 8;
        public const float Turn = 8f;
        /// <summary>
        /// FightNear is a distance compared against Vector3.Distance; FightGap is in seconds of
        /// Time.time.
        /// </summary>
        private const float FightNear = 30f, FightGap = 60f;
        private static readonly Dictionary<int, StatusEffect> worn = new Dictionary<int, StatusEffect>();
        private static readonly Dictionary<string, StatusEffect> party = new Dictionary<string, StatusEffect>();
        private static readonly Dictionary<string, ItemUse.Look> partyLooks = new Dictionary<string, ItemUse.Look>();
        /// <summary>
        /// Replaced by the radius parsed from status.json; Radius multiplies it by the configured
        /// metres per tile.
        /// </summary>
        private static float radiusTiles = 1f;
        /// <summary>
        /// Set before the file is read, so a failed read is not retried and the effect dictionaries
        /// stay empty.
        /// </summary>
        private static bool made;
        private static readonly System.Random random = new System.Random();

        public static float Radius => radiusTiles * Plugin.TileMetres.Value;
        /// <summary>
        /// Empty when no such special item exists, and Wears then always answers false.
        /// </summary>
        private static string Prefab(string special) => UltimaItems.Map.Special(special)?.Prefab ?? "";
        public static string CrownPrefab => Prefab("Crown of Lord British");
        public static string AmuletPrefab => Prefab("Amulet of Lord British");
        public static string BadgePrefab => Prefab("Black Badge");
        public static string GrapplePrefab => Prefab("Grapple");
        /// <summary>
        /// Gives read and write access to the monster's private target field, which
        /// UpdateTarget_Prefix clears through the returned ref.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<MonsterAI, Character> target =
            HarmonyLib.AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        public static void Install(Harmony harmony)
        {
            // First priority puts the Crown prefix ahead of other prefixes on RPC_Damage.
            Patch(harmony, typeof(Character), "RPC_Damage", "RPC_Damage_Prefix", first: true);
            Patch(harmony, typeof(Player), "GetBodyArmor", null, "GetBodyArmor_Postfix");
            Patch(harmony, typeof(MonsterAI), "UpdateTarget", "UpdateTarget_Prefix");
            Patch(harmony, typeof(Character), "GetSlideAngle", null, "GetSlideAngle_Postfix");
        }

        private static void Patch(Harmony h, Type t, string m, string prefix = null, string postfix = null, bool first = false)
        {
            var target = AccessTools.Method(t, m);
            // A missing method is logged and skipped, and the other patches are still applied.
            if (target == null) { Plugin.Log.LogWarning($"Worn effects: {t.Name}.{m} not found"); return; }
            h.Patch(target,
                prefix: prefix != null ? new HarmonyMethod(typeof(WornEffects), prefix) { priority = first ? Priority.First : Priority.Normal } : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(WornEffects), postfix) : null);
        }

        /// <param name="s">The item's shared data.</param>
        public static void Prepare(ItemDef def, ItemDrop.ItemData.SharedData s)
        {
            // Runs on every call but does its work only once, guarded by made.
            MakeEffects();
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Trinket || def.Effect != null || def.Use != null)
            {
                // Equipping or consuming any of these must not fire a Valheim effect.
                s.m_equipStatusEffect = null; s.m_setStatusEffect = null;
                s.m_fullAdrenalineSE = null; s.m_maxAdrenaline = 0f;
            }
            // Worn effects are keyed by item id and go only to equipment, replacing the equip
            // effect cleared just above.
            if (def.Kind == ItemKind.Equipment && worn.TryGetValue(def.Id, out var wornEffect))
                s.m_equipStatusEffect = wornEffect;
            switch (def.Name)
            {
                case "Amulet of Lord British":
                    s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
                    s.m_maxStackSize = 1;
                    s.m_description = "Worn, it guards thee and all within a stone's throw: +50 armour.";
                    break;
                case "Crown of Lord British": s.m_description = "Worn, no magic touches thee or any within a stone's throw."; break;
                case "Sceptre of Lord British": s.m_description = "Use it (right-click) to dissolve a magical field."; break;
                case "Black Badge": s.m_description = "Worn, it marks thee a servant of Blackthorn."; break;
                case "Gem": s.m_description = "Use it (right-click) to view a map; the gem is spent."; break;
                case "Sextant": s.m_description = "Use it (right-click) at night out in the land for thy position."; break;
                case "Pocket Watch": s.m_description = "Use it (right-click) for the time."; break;
                case "Spyglass": s.m_description = "Use it (right-click) at night to see the stars."; break;
                case "Grapple": s.m_description = "Held, it lets thee klimb slopes too steep to walk."; break;
                case "Magic Carpet": s.m_description = "Use it (right-click) to lay it down and board it."; break;
                case "Key": s.m_description = "Jimmy a locked door with it (E at the door); it may break."; break;
                case "Skull Key": s.m_description = "Opens a magically sealed door (E at the door); it is spent."; break;
            }
            // Anything that is not equipment with a non-negative id is switched on -1. Trim drops
            // the leading space when no description was set earlier.
            switch (def.Id >= 0 && def.Kind == ItemKind.Equipment ? def.Id : -1)
            {
                case ItemUse.Invisibility: s.m_description = (s.m_description + " Worn, no monster sees thee. It may vanish as a fight begins.").Trim(); break;
                case ItemUse.Regeneration: s.m_description = (s.m_description + " Worn, thy wounds slowly heal. It may vanish as a fight begins.").Trim(); break;
            }
        }

        private static void MakeEffects()
        {
            if (made) return;
            made = true;
            List<ItemUse.Look> wornList, party;
            try
            {
                (wornList, party, radiusTiles) = ItemUse.ParseLooks(
                    File.ReadAllText(Path.Combine(Plugin.PluginDirectory, "mappings", "status.json")));
            }
            catch (Exception e) { Plugin.Log.LogError("status.json: " + e.Message); return; }
            // Looks without a status-effect name are skipped, and so are those whose Valheim
            // prefab Make cannot find.
            foreach (var look in wornList)
                if (look.StatusEffect != null)
                    if (Make(look, 0) is {} effect) worn[look.Item] = effect;
            foreach (var look in party)
            {
                // Every party look is kept even when Make fails, but Has still needs the built
                // effect, so such a look grants nothing.
                partyLooks[look.Name] = look;
                // Party effects get a 3-second lifetime. The tick re-adds them every half second
                // only while a wearer is in range, so they lapse soon after the wearer leaves or
                // unequips.
                if (Make(look, 3f) is {} effect) WornEffects.party[look.Name] = effect;
            }
            Plugin.Log.LogInfo($"Worn effects: {worn.Count} worn, {WornEffects.party.Count} party status effects (radius {radiusTiles} tile)");
        }

        private static StatusEffect Make(ItemUse.Look look, float ttl)
        {
            var prefab = PrefabManager.Cache.GetPrefab<StatusEffect>(look.StatusEffect);
            if (prefab == null) { Plugin.Log.LogWarning($"Worn effects: no Valheim status effect {look.StatusEffect} for {look.Name}"); return null; }
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            // Deterministic, so every client's clone gets the same name and resolves the same prefab.
            se.name = "U5_SE_" + ItemMap.PrefabFor(look.Name).Substring(3);
            // A ttl of 0 is used for worn effects and 3 for party ones; the icon is borrowed from
            // the Valheim prefab.
            se.m_name = look.Name; se.m_tooltip = look.Name; se.m_icon = prefab.m_icon; se.m_ttl = ttl;
            se.m_startMessage = ""; se.m_stopMessage = "";
            var tint = Color.white;
            // The tint is used only when it parses; otherwise the white default is never applied.
            bool tinted = look.Tint != null && ColorUtility.TryParseHtmlString(look.Tint, out tint);
            se.m_startEffects = Effects(prefab.m_startEffects, tinted && Recolour.Draws ? (Color?)tint : null, se.name);
            // Empty, so nothing plays when the effect ends.
            se.m_stopEffects = new EffectList();
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            return se;
        }

        /// <summary>
        /// Copies a status effect's visuals. With a tint, each visual is a cloned prefab, recoloured,
        /// with its lights coloured to match.
        /// </summary>
        private static EffectList Effects(EffectList source, Color? tint, string name)
        {
            var list = new EffectList();
            if (source?.m_effectPrefabs == null) return list;
            var effects = new List<EffectList.EffectData>();
            // A shallow copy of each EffectList.EffectData.
            var cloneMethod = AccessTools.Method(typeof(object), "MemberwiseClone");
            foreach (var data in source.m_effectPrefabs)
            {
                // Entries without a prefab are dropped, so the copy may be shorter than the
                // source.
                if (data?.m_prefab == null) continue;
                var copy = (EffectList.EffectData)cloneMethod.Invoke(data, null);
                if (tint != null)
                {
                    // The clone's name joins the status effect's name with the source prefab's, so
                    // each effect gets its own tinted clone.
                    var model = PrefabManager.Instance.CreateClonedPrefab(name + "_" + data.m_prefab.name, data.m_prefab);
                    // If cloning fails, the copy keeps the original, untinted prefab.
                    if (model != null)
                    {
                        Recolour.Model(model, tint.Value);
                        foreach (var light in model.GetComponentsInChildren<Light>(true)) light.color = tint.Value;
                        copy.m_prefab = model;
                    }
                }
                effects.Add(copy);
            }
            list.m_effectPrefabs = effects.ToArray();
            return list;
        }

        /// <summary>
        /// Zero for a null player, a missing network view, a missing ZDO or an unset key.
        /// </summary>
        public static int Bits(Player p)
            => p == null ? 0 : p.GetComponent<ZNetView>()?.GetZDO()?.GetInt(WornKey, 0) ?? 0;

        /// <summary>
        /// Matches equipped items by drop prefab name.
        /// </summary>
        public static bool Wears(Player p, string prefab)
            => p != null && !string.IsNullOrEmpty(prefab) &&
               p.GetInventory().GetEquippedItems().Any(i =>
                   i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>
        /// Looks the item id up in the Ultima inventory and finds the equipped item whose drop
        /// prefab matches it.
        /// </summary>
        private static ItemDrop.ItemData WornItem(Player p, int itemId)
        {
            var def = UltimaItems.Map.Inventory(itemId);
            return def == null ? null : p.GetInventory().GetEquippedItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == def.Prefab);
        }

        /// <summary>
        /// Checks the party status effect rather than equipment, so it holds for anyone in range of
        /// a wearer, not only the wearer.
        /// </summary>
        private static bool Has(Player p, string regalia)
            => party.TryGetValue(regalia, out var effect) && p.GetSEMan().HaveStatusEffect(effect.NameHash());

        public static int ExtraDefence(Player p)
            => Has(p, "Amulet of Lord British") && partyLooks.TryGetValue("Amulet of Lord British", out var look)
                ? Mathf.RoundToInt(look.Armour / 10f) : 0;

        public static bool Grappling { get; private set; }

        private static bool RPC_Damage_Prefix(Character __instance, HitData hit)
        {
            // Returning true lets the original damage run. Only the local player, while under the
            // Crown's effect, is shielded.
            if (!(__instance is Player p) || p != Player.m_localPlayer || hit == null || !Has(p, "Crown of Lord British"))
                return true;
            var attacker = hit.GetAttacker();
            if (attacker is Player) return true;
            var creature = UltimaCreatures.Of(attacker);
            var d = hit.m_damage;
            // && binds before ||, so a hit is blocked when a flagged creature hits at range, or
            // when any fire, frost, lightning or spirit damage is present. A melee hit carrying 5
            // fire is blocked, while a ranged pierce-only hit from an unflagged creature passes.
            if (!(creature != null && (creature.Flags & 32768) != 0 && hit.m_ranged || d.m_fire + d.m_frost + d.m_lightning + d.m_spirit > 0f))
                return true;
            p.Message(MessageHud.MessageType.TopLeft, "The Crown's barrier turns the magic aside!");
            // Returning false skips Valheim's damage handling for this hit.
            return false;
        }

        private static void GetBodyArmor_Postfix(Player __instance, ref float __result)
        {
            // Applies only while Britannia.Active is set.
            if (Britannia.Active != null) __result += ExtraDefence(__instance) * 10f;
        }

        /// <summary>Drops a monster's target when that target is hidden from sight.</summary>
        private static void UpdateTarget_Prefix(MonsterAI __instance)
        {
            var creature = target(__instance);
            // m_aiSkipTarget is set by the tick from each player's Invisible bit.
            if (creature != null && creature.m_aiSkipTarget) target(__instance) = null;
        }
        private static void GetSlideAngle_Postfix(Character __instance, ref float __result)
        {
            // Lets the local player stand on slopes up to 80 degrees while holding a Grapple.
            if (Grappling && __instance == Player.m_localPlayer) __result = 80f;
        }

        private static void AmuletLight(Player p, bool on)
        {
            var existing = p.transform.Find(AmuletLightName);
            // Returns when the light's presence already matches the request, so repeated calls add
            // or remove at most one child.
            if (on == (existing != null)) return;
            if (!on) { UnityEngine.Object.Destroy(existing.gameObject); return; }
            var go = new GameObject(AmuletLightName);
            go.transform.SetParent(p.transform, false);
            go.transform.localPosition = new Vector3(0f, 1.6f, 0.3f);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.86f, 0.9f, 1f);
            light.range = 16f; light.intensity = 1.6f; light.shadows = LightShadows.None;
        }

        private const string AmuletLightName = "u5_amulet_light";
        /// <summary>Every half second, in each game: writes the local player's worn bits to that player's own ZDO,
        /// reads every player's bits to hide them from monsters and light their amulets, and applies the worn
        /// effects of players nearby to the local player.</summary>
        public class Tick : MonoBehaviour
        {
            private float checkAt, turnAt, lastFight = -999f;
            private void Update()
            {
                // Throttles the work to once every half second.
                if (Time.time < checkAt) return;
                checkAt = Time.time + 0.5f;
                // A peer's own game ticks for any player, but writes only its own ZDO: others may not.
                var me = Player.m_localPlayer;
                // Clearing Grappling here restores the normal slide angle when there is no player
                // or no active Britannia.
                if (me == null || Britannia.Active == null) { Grappling = false; return; }
                var zdo = me.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) return;
                int bits = (WornItem(me, ItemUse.Invisibility) != null ? Invisible : 0) |
                    (Wears(me, CrownPrefab) ? Crown : 0) | (Wears(me, AmuletPrefab) ? Amulet : 0) |
                    (Wears(me, BadgePrefab) ? Badge : 0);
                // A dead player publishes no flags, so their ring, Crown and Amulet stop affecting
                // others.
                if (me.IsDead()) bits = 0;
                // Only a changed value is written.
                if (zdo.GetInt(WornKey, 0) != bits) zdo.Set(WornKey, bits);
                // Held, and not dead.
                Grappling = !me.IsDead() && Wears(me, GrapplePrefab);
                // Each peer applies every player's published Invisible bit locally, including its
                // own player's.
                foreach (var p in Player.GetAllPlayers())
                    if (p != null) p.m_aiSkipTarget = (Bits(p) & Invisible) != 0;
                foreach (var p in Player.GetAllPlayers())
                    if (p != null) AmuletLight(p, (Bits(p) & Amulet) != 0 && !p.IsDead());
                // For each regalia bit, any living player within Radius who publishes that bit,
                // the local player included, refreshes the matching party effect.
                if (!me.IsDead())
                    foreach (var (bit, name) in new[] { (Crown, "Crown of Lord British"), (Amulet, "Amulet of Lord British") })
                        if (party.TryGetValue(name, out var effect) &&
                            Player.GetAllPlayers().Any(p => p != null && !p.IsDead() && (Bits(p) & bit) != 0 &&
                                Vector3.Distance(p.transform.position, me.transform.position) <= Radius))
                            me.GetSEMan().AddStatusEffect(effect, true);
                if (me.IsDead()) return;
                // Every Turn seconds, a worn regeneration ring rolls; on success a wounded player
                // heals 10.
                if (Time.time >= turnAt)
                {
                    turnAt = Time.time + Turn;
                    if (WornItem(me, ItemUse.Regeneration) != null && ItemUse.Regenerates(random.Next(ItemUse.RegenerationRoll)) && me.GetHealth() < me.GetMaxHealth())
                        me.Heal(10f, true);
                }
                // A fight means an alerted, living Ultima creature that is not a town NPC within
                // FightNear.
                if (Character.GetAllCharacters().Any(c => c != null && !c.IsDead() && UltimaCreatures.Of(c) != null &&
                        c.GetComponent<TownNpc>() == null && c.GetBaseAI() != null && c.GetBaseAI().IsAlerted() &&
                        Vector3.Distance(c.transform.position, me.transform.position) < FightNear))
                {
                    // lastFight is refreshed on every tick that finds a fight, so an ongoing fight
                    // never re-triggers. Only one after more than FightGap seconds of calm counts,
                    // and the initial -999 lets the first fight count.
                    if (Time.time - lastFight > FightGap) FightBegins(me);
                    lastFight = Time.time;
                }
            }

            /// <summary>Each worn ring may vanish as a fight begins.</summary>
            private static void FightBegins(Player me)
            {
                foreach (var regalia in new[] { ItemUse.Invisibility, ItemUse.Regeneration })
                {
                    var item = WornItem(me, regalia);
                    if (item == null || !ItemUse.RingVanishes(random.Next(ItemUse.VanishRoll))) continue;
                    // The last ring is unequipped before it is removed.
                    if (item.m_stack <= 1) me.UnequipItem(item, false);
                    me.GetInventory().RemoveItem(item, 1);
                    // The message text comes from the game's string table, trimmed.
                    me.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(ItemUse.SRingVanished).Trim());
                    Plugin.Log.LogInfo($"{me.GetPlayerName()}'s {item.m_shared.m_name} vanished as a fight began");
                }
            }
        }
    }
}
