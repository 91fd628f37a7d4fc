/*
 * Replaces the local player's Valheim stats with the avatar record kept in the player's
 * m_customData through Harmony patches, and every prefix lets the game run as usual unless
 * Britannia.Active is set. Health is scaled ten to one: the maximum is set from MaxHitPoints times
 * ten, and the HUD and floating damage numbers divide by ten. Kill experience reaches Earn either
 * locally or through a routed RPC registered at Game.Start, and a level is gained on waking from
 * sleep. Skills, stamina use and comfort status effects are suppressed, town beds either rest or
 * search, and the skills dialog is refilled with the avatar's figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Avatar = Bretaheim.Data.Avatar;

namespace Bretaheim.WorldGen;

/// <summary>
/// The avatar as a Valheim character: hit points, the attributes of the old game —
/// strength, dexterity, intelligence and mana — level, experience and karma.
/// </summary>
public static class AvatarStats
{
    /// <summary>
    /// One generator is shared by weapon attack rolls and level-up rolls.
    /// </summary>
    static readonly System.Random random = new();
    /// <summary>
    /// Name of the routed RPC that carries a kill's experience to the killer's client; the
    /// registration in GameStart_Postfix and the call in OnDeath_Prefix must use this same string.
    /// </summary>
    const string ExperienceRpc = "U5_Experience";

    static Player Me => Player.m_localPlayer;
    static bool Active => Britannia.Active != null;

    /// <summary>
    /// Each read loads a new Avatar from m_customData, so a change is kept only if Save is called
    /// on that same instance; with no local player a blank Avatar is returned and nothing is
    /// stored.
    /// </summary>
    public static Avatar Mine => Me == null ? new Avatar() : Avatar.Load(Me.m_customData);

    public static void Install(Harmony harmony)
    {
        // The old health, the old attack
        Patch(harmony, typeof(Player), "SetMaxHealth", "SetMaxHealth_Prefix");
        // Waking from sleep is where a due level-up is applied.
        Patch(harmony, typeof(Player), "SetSleeping", postfix: "SetSleeping_Postfix");
        Patch(harmony, typeof(Character), "OnDeath", "OnDeath_Prefix");
        Patch(harmony, typeof(SkillsDialog), "Setup", postfix: "SkillsSetup_Postfix");
        Patch(harmony, typeof(Skills), "RaiseSkill", "RaiseSkill_Prefix");
        Patch(harmony, typeof(Skills), "GetSkillLevel", "GetSkillLevel_Prefix");
        // Skills.OnDeath reuses RaiseSkill_Prefix, which returns false while active, so Valheim's
        // skill loss on death is skipped too.
        Patch(harmony, typeof(Skills), "OnDeath", "RaiseSkill_Prefix");
        // Both AddStatusEffect overloads, by hash and by instance, are found by their exact
        // parameter lists so that each gets its own prefix; if either is missing, comfort effects
        // can still arrive by that path.
        var seAdd = AccessTools.Method(typeof(SEMan), "AddStatusEffect",
            new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) });
        var seAdd2 = AccessTools.Method(typeof(SEMan), "AddStatusEffect",
            new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) });
        if (seAdd != null)
            harmony.Patch(seAdd, prefix: new HarmonyMethod(typeof(AvatarStats), nameof(AddStatusEffectHash_Prefix)));
        if (seAdd2 != null)
            harmony.Patch(seAdd2, prefix: new HarmonyMethod(typeof(AvatarStats), nameof(AddStatusEffect_Prefix)));
        if (seAdd == null || seAdd2 == null)
            Plugin.Log.LogWarning("Avatar stats: SEMan.AddStatusEffect not found (Valheim's Rested stays)");
        // The experience RPC is registered at Game.Start, once ZRoutedRpc exists.
        Patch(harmony, typeof(Game), "Start", postfix: "GameStart_Postfix");
        Patch(harmony, typeof(Player), "OnSpawned", postfix: "OnSpawned_Postfix");
        Patch(harmony, typeof(Player), "RPC_UseStamina", "UseStamina_Prefix");
        Patch(harmony, typeof(Bed), "Interact", "BedInteract_Prefix");
        Patch(harmony, typeof(Bed), "GetHoverText", "BedHover_Prefix");
        Patch(harmony, typeof(Hud), "UpdateHealth", postfix: "UpdateHealth_Postfix");
        var showText = AccessTools.Method(typeof(DamageText), "ShowText",
            new[] { typeof(DamageText.TextType), typeof(Vector3), typeof(float), typeof(bool) });
        if (showText != null)
            harmony.Patch(showText, prefix: new HarmonyMethod(typeof(AvatarStats), nameof(ShowText_Prefix)));
        else
            Plugin.Log.LogWarning("Avatar stats: DamageText.ShowText not found");
    }

    static void Patch(Harmony h, Type t, string m, string prefix = null, string postfix = null)
    {
        // Only SetMaxHealth is resolved with an explicit (float, bool) signature; every other
        // method is looked up by name alone.
        var method = AccessTools.Method(t, m, t == typeof(Player) && m == nameof(Player.SetMaxHealth)
            ? new[] { typeof(float), typeof(bool) } : null);
        // A missing method only logs a warning, so the remaining patches still install.
        if (method == null)
        { Plugin.Log.LogWarning($"Avatar stats: {t.Name}.{m} not found"); return; }
        h.Patch(method,
            prefix: prefix != null ? new HarmonyMethod(typeof(AvatarStats), prefix) : null,
            postfix: postfix != null ? new HarmonyMethod(typeof(AvatarStats), postfix) : null);
    }

    // Valheim's health to Ultima's: a hit point is ten, the avatar's ten show as ones
    static void SetMaxHealth_Prefix(Player __instance, ref float health)
    {
        // Only the local player's maximum is replaced; other players keep the value the game
        // passes.
        if (!Active || __instance != Me) return;
        // Example: MaxHitPoints 30 gives a Valheim maximum of 300.
        health = Mine.MaxHitPoints * 10f;
    }

    static void UpdateHealth_Postfix(Hud __instance, Player player)
    {
        if (!Active || player == null) return;
        // Health 295 shows as CeilToInt(29.5) = 30, so a scrap of health above a whole point still
        // counts as that point.
        __instance.m_healthText.text = Mathf.CeilToInt(player.GetHealth() / 10f).ToString();
    }

    static void ShowText_Prefix(ref float dmg)
    {
        // Floating damage numbers use the same scale, so a 45 hit displays as 4.5.
        if (Active) dmg /= 10f;
    }

    // No stamina is spent while Britannia is active
    static bool UseStamina_Prefix()
    {
        // Returning false skips Player.RPC_UseStamina entirely, so stamina is not drained while
        // active.
        return !Active;
    }

    // A town bed gives a night's rest where the inn allows it; else it is searched as
    // a bed always is. Beds outside the towns keep Valheim's own behaviour.
    static bool TownBed(Bed bed)
    {
        // A bed counts as a town bed when some parent object carries U5Fixed.
        return Active && bed.GetComponentInParent<U5Fixed>() != null;
    }

    static bool BedInteract_Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
    {
        if (!TownBed(__instance)) return true;
        // __result starts false, so a held (repeat) use reports no interaction and does nothing.
        __result = false;
        if (repeat) return false;
        // Only the local player can rest; when Inns.MayRest refuses, the reason is logged and the
        // bed is searched instead.
        if (human is Player target && target == Player.m_localPlayer)
        {
            if (Inns.MayRest(target, __instance, out var reason))
            {
                // The player lies down at the bed's spawn point when it has one, else at the bed
                // itself.
                Sleep.LieDown(target, __instance.m_spawnPoint != null ? __instance.m_spawnPoint : __instance.transform,
                    __instance.gameObject);
                return false;
            }
            if (reason != null)
                Plugin.Log.LogInfo($"Inn bed refused: {reason}");
        }
        if (human is Player searcher && searcher == Player.m_localPlayer)
            Searching.Search(__instance.transform.position, 2.3f, 35274, searcher);
        // A search counts as a successful interaction.
        __result = true;
        return false;
    }

    static bool BedHover_Prefix(Bed __instance, ref string __result)
    {
        if (!TownBed(__instance)) return true;
        var me = Player.m_localPlayer;
        // The label runs the same MayRest test as Interact, so it offers Sleep where a use would
        // rest and Search otherwise.
        __result = Localization.instance.Localize(__instance.GetHoverName()
            + (me != null && Inns.MayRest(me, __instance) ? "\n[<color=yellow><b>$KEY_Use</b></color>] Sleep"
                : "\n[<color=yellow><b>$KEY_Use</b></color>] Search"));
        return false;
    }

    /// <summary>What Ultima owes a blow with the weapon in hand; bare hands strike for one.</summary>
    public static int WeaponAttack(Player player)
    {
        var weapon = player.GetCurrentWeapon();
        var prefab = weapon?.m_dropPrefab?.name;
        // The unarmed weapon counts as no item, so bare hands, like any prefab for which
        // EquipmentOf gives a negative index, fall to an attack value of 1.
        int item = prefab != null && weapon != player.m_unarmedWeapon?.m_itemData
            ? ShopTrading.Items.EquipmentOf(prefab) : -1;
        int value = item >= 0 ? Plugin.U5.Ovl.ItemAttack(item) : 1;
        // Math.Max keeps the value passed to the roll at least 1 even when ItemAttack gives 0 or
        // less.
        return Ultima.WeaponRoll(Math.Max(1, value), random);
    }

    public static int Defence(Player player)
    {
        // Only equipped items with a drop prefab are mapped; the total is then raised by worn
        // effects and by 3 while the U5_Protection spell status is on.
        var worn = player.GetInventory().GetEquippedItems()
            .Where(i => i.m_dropPrefab != null)
            .Select(i => ShopTrading.Items.EquipmentOf(i.m_dropPrefab.name));
        return Avatar.Defence(Plugin.U5.Ovl, worn) + WornEffects.ExtraDefence(player)
            + (SpellStatus.Has(player, "U5_Protection") ? 3 : 0);
    }

    // Kill an Ultima creature and the killer is awarded its experience, sent to him
    // when he plays elsewhere
    static void OnDeath_Prefix(Character __instance)
    {
        var stats = UltimaCreatures.Of(__instance);
        // Characters with no creature stats, and town NPCs, give no experience.
        if (stats == null || __instance.GetComponent<TownNpc>() != null) return;
        // m_lastHit is read by reflection; with no last hit or a non-player attacker nothing is
        // awarded.
        var attacker = Traverse.Create(__instance).Field("m_lastHit").GetValue<HitData>()?.GetAttacker();
        if (attacker is not Player author) return;
        int award = Avatar.ExperienceFor(stats);
        // The killer's own client applies the award: locally through Earn, otherwise by routing
        // the RPC to the killer's user id, where the handler from GameStart_Postfix calls Earn.
        if (author == Me) Earn(award);
        else ZRoutedRpc.instance?.InvokeRoutedRPC(author.GetZDOID().UserID, ExperienceRpc, award);
    }

    static void GameStart_Postfix()
    {
        // The sender argument is ignored; any call to this RPC adds its amount.
        ZRoutedRpc.instance?.Register<int>(ExperienceRpc, (_, exp) => Earn(exp));
    }

    static void Earn(int exp)
    {
        // Awards that arrive with no local player or while inactive are dropped, not queued.
        if (Me == null || !Active) return;
        var avatar = Mine;
        // Capped at 9999: 9990 plus 25 stores 9999.
        avatar.Experience = Math.Min(9999, avatar.Experience + exp);
        avatar.Save(Me.m_customData);
        Me.Message(MessageHud.MessageType.TopLeft, $"+{exp} experience");
    }

    // Waking raises a level once the experience has earned it: Lord British's words,
    // and health back to the new maximum
    static void SetSleeping_Postfix(Player __instance, bool sleep)
    {
        // Acts only on waking (sleep false), and only for the local player.
        if (sleep || !Active || __instance != Me) return;
        var avatar = Mine;
        int gain = avatar.LevelUp(random);
        // A negative gain means no level is due, and nothing is saved.
        if (gain < 0) return;
        avatar.Save(Me.m_customData);
        // Maximum and current health are both set to MaxHitPoints times ten, so the avatar wakes
        // at full health for the new level.
        Me.SetMaxHealth(avatar.MaxHitPoints * 10f, true);
        Me.SetHealth(avatar.MaxHitPoints * 10f);
        Me.Message(MessageHud.MessageType.Center, $"{Plugin.U5.Ovl.CStr(30544).Trim()}\n" +
            Avatar.LevelUpWords(Plugin.U5.Ovl, Me.GetPlayerName(), avatar.Level, gain));
        Plugin.Log.LogInfo($"{Me.GetPlayerName()} is now level {avatar.Level}");
    }

    /// <summary>
    /// While active, skills never rise, and through the Skills.OnDeath patch they never drop.
    /// </summary>
    static bool RaiseSkill_Prefix() => !Active;

    static bool GetSkillLevel_Prefix(ref float __result)
    {
        if (!Active) return true;
        // Every skill reads as level 0, so Valheim's skill bonuses play no part.
        __result = 0f;
        return false;
    }

    // Valheim's comfort and weather effects do not touch the avatar
    static readonly int[] comfort =
    {
        SEMan.s_statusEffectRested, SEMan.s_statusEffectResting, SEMan.s_statusEffectWet,
        SEMan.s_statusEffectCold, SEMan.s_statusEffectFreezing, SEMan.s_statusEffectShelter,
        SEMan.s_statusEffectCampFire, SEMan.s_statusEffectSoftDeath,
        "CorpseRun".GetStableHashCode()
    };

    /// <summary>
    /// Comfort effects already on the player at spawn are removed here; the AddStatusEffect
    /// prefixes keep new ones from being added.
    /// </summary>
    static void OnSpawned_Postfix(Player __instance)
    {
        if (!Active || __instance != Me) return;
        foreach (var hash in comfort)
            __instance.GetSEMan().RemoveStatusEffect(hash, false);
    }
    /// <summary>
    /// A linear search over the nine hashes in comfort.
    /// </summary>
    static bool Restful(int hash) => Array.IndexOf(comfort, hash) >= 0;

    static bool AddStatusEffectHash_Prefix(int nameHash, ref StatusEffect __result)
    {
        if (!Active || !Restful(nameHash)) return true;
        // A null result with false returned turns the add into a no-op for the caller.
        __result = null;
        return false;
    }

    static bool AddStatusEffect_Prefix(StatusEffect statusEffect, ref StatusEffect __result)
    {
        // A null effect is passed on to the original method unchanged.
        if (!Active || statusEffect == null || !Restful(statusEffect.NameHash())) return true;
        __result = null;
        return false;
    }

    // The skills dialog carries the avatar: his attributes, hit points, level,
    // experience and karma
    static void SkillsSetup_Postfix(SkillsDialog __instance, Player player)
    {
        if (!Active || player != Me) return;
        // m_elements holds the row objects built by the original Setup; they are reused here, and
        // more are added if needed.
        var elements = Traverse.Create(__instance).Field("m_elements").GetValue<List<GameObject>>();
        if (elements == null) return;
        var avatar = Mine;
        int karma = KarmaDeeds.Of(player);
        // The experience needed doubles with each level from 100: level 1 needs 100 and level 3
        // needs 100 << 2 = 400; from level 8 the target is the current experience, so the bar
        // shows full.
        int need = avatar.Level >= 8 ? avatar.Experience : 100 << (avatar.Level - 1);
        var rows = new[]
        {
            ("Strength", avatar.Strength.ToString(), avatar.Strength / 30f, "Ultima strength (up to 30)"),
            ("Dexterity", avatar.Dexterity.ToString(), avatar.Dexterity / 30f, "Ultima dexterity (up to 30)"),
            ("Intelligence", avatar.Intelligence.ToString(), avatar.Intelligence / 30f, "Ultima intelligence (up to 30)"),
            ("Magic", avatar.Mana.ToString(), avatar.Intelligence > 0 ? (float)avatar.Mana / avatar.Intelligence : 0f, "Mana for spells"),
            ("Hit points", $"{Mathf.CeilToInt(player.GetHealth() / 10f)}/{avatar.MaxHitPoints}",
                player.GetHealth() / Mathf.Max(1f, avatar.MaxHitPoints * 10f), "30 a level"),
            ("Level", avatar.Level.ToString(), avatar.Level / 8f,
                "Lord British's apparition raises it when thou sleepest, once thy deeds have earned it"),
            ("Experience", avatar.Experience.ToString(),
                need > 0 ? Mathf.Clamp01(avatar.Experience / (float)need) : 1f,
                avatar.Level >= 8 ? "" : $"Level {avatar.Level + 1} at {need}"),
            ("Karma", karma.ToString(), karma / (float)Karma.Max,
                KarmaDeeds.WearsAnkh(player) ? $"Thy virtue (the Ankh: +{Karma.AnkhBonus})" : "Thy virtue")
        };
        // New rows are made from the element prefab and placed at index times m_spacing until
        // there is one for each of the eight avatar rows.
        while (elements.Count < rows.Length)
        {
            var element = UnityEngine.Object.Instantiate(__instance.m_elementPrefab, Vector3.zero, Quaternion.identity,
                __instance.m_listRoot);
            element.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -elements.Count * __instance.m_spacing);
            elements.Add(element);
        }
        // The list root grows to fit the rows but never shrinks below its current height.
        __instance.m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(__instance.m_listRoot.rect.height, rows.Length * __instance.m_spacing));
        for (int i = 0; i < elements.Count; i++)
        {
            var element = elements[i];
            // Rows beyond the eight, left from the game's own skills, are hidden.
            if (i >= rows.Length) { element.SetActive(false); continue; }
            element.SetActive(true);
            var (name, level, value, tip) = rows[i];
            Utils.FindChild(element.transform, "name").GetComponent<TMPro.TMP_Text>().text = name;
            Utils.FindChild(element.transform, "leveltext").GetComponent<TMPro.TMP_Text>().text = level;
            // The bonus text is hidden and the currentlevel bar zeroed, so no skill data from
            // before is left showing.
            Utils.FindChild(element.transform, "bonustext").gameObject.SetActive(false);
            Utils.FindChild(element.transform, "levelbar_total").GetComponent<GuiBar>().SetValue(value);
            Utils.FindChild(element.transform, "levelbar").GetComponent<GuiBar>().SetValue(value);
            Utils.FindChild(element.transform, "currentlevel").GetComponent<GuiBar>().SetValue(0f);
            element.GetComponentInChildren<UITooltip>()?.Set(name, tip, __instance.m_tooltipAnchor);
        }
        __instance.m_totalSkillText.text = $"<color=orange>Level {avatar.Level}</color>";
    }
}
