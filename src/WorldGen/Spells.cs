/*
 * Ties spellcasting into the game for the local player. The cast key, polled each frame by the
 * Keys component, calls CastReadied. CastReadied checks the spell readied in the pouch, spends it
 * and the mana kept in the avatar data, and hands it to SpellEffects. Harmony patches added by
 * Install draw the mana on the Eitr bar, refill it after long enough sleep, and turn scroll and
 * potion use into reading and drinking. They also let the map key at a burning fire open the
 * mixing panel instead of the large map. Most of the patches act only while Britannia.Active is
 * set.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using Bretaheim.Data;
using Avatar = Bretaheim.Data.Avatar;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Casting the readied spell from the pouch, the mana bar, and the use of
    /// scrolls and potions.
    /// </summary>
    public static class Spells
    {
        /// <summary>
        /// This is set in Install and is null before then.
        /// </summary>
        public static ConfigEntry<KeyCode> CastKey { get; private set; }

        /// <summary>
        /// Filled from the game data the first time Table is read.
        /// </summary>
        private static Spell[] table;
        private static TMPro.TMP_Text spellLabel;
        public const float FireRange = 6f;
        private static readonly System.Random random = new System.Random();
        /// <summary>
        /// Holds the network time at which the local player fell asleep, or -1 while no sleep is
        /// being timed.
        /// </summary>
        private static double asleepAt = -1;

        public static Spell[] Table => table ??= Magic.Read(Plugin.U5.Ovl);
        private static Player Me => Player.m_localPlayer;
        private static bool Active => Britannia.Active != null;

        /// <summary>A string from the game data, on one line.</summary>
        private static string S(int dg) => Plugin.U5.Ovl.CStr(dg).Replace("\n", " ").Trim();

        public static void Install(Harmony harmony)
        {
            CastKey = Plugin.Instance.Config.Bind("Magic", "CastKey", KeyCode.Z, "Casts the readied spell (readied in the pouch beside the inventory).");
            SpellStatus.Install(harmony);
            Patch(harmony, typeof(Humanoid), nameof(Humanoid.UseItem), "UseItem_Prefix", null);
            Patch(harmony, typeof(Character), "RPC_Damage", "RPC_Damage_Prefix", null);
            Patch(harmony, typeof(Hud), "UpdateEitr", null, nameof(UpdateEitr_Postfix));
            Patch(harmony, typeof(Player), nameof(Player.SetSleeping), null, nameof(SetSleeping_Postfix));
            Patch(harmony, typeof(Minimap), nameof(Minimap.SetMapMode), nameof(SetMapMode_Prefix), null);
            Patch(harmony, typeof(Game), nameof(Game.Start), null, nameof(GameStart_Postfix));
            MixPanel.Install(harmony);
        }

        private static void Patch(Harmony h, Type t, string m, string prefix, string postfix)
        {
            var original = AccessTools.Method(t, m);
            if (original == null) { Plugin.Log.LogWarning("Spells: " + t.Name + "." + m + " not found"); return; }
            h.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(Spells), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(Spells), postfix));
        }

        private static void GameStart_Postfix() => SpellEffects.RegisterRpc();

        private static void RPC_Damage_Prefix(Character __instance, HitData hit) => SpellEffects.RPC_Damage_Prefix(__instance, hit);

        public static void SetMana(Player p, int mana)
        {
            Avatar a = Avatar.Load(p.m_customData);
            // The mana is clamped to the range 0 to the avatar's maximum, then saved back into the
            // player's custom data.
            a.Mana = Mathf.Clamp(mana, 0, Magic.MaxMana(a));
            a.Save(p.m_customData);
        }

        /// <summary>Six game hours' sleep restores the mana.</summary>
        private static void SetSleeping_Postfix(Player __instance, bool sleep)
        {
            if (!Active || __instance != Me || ZNet.instance == null || EnvMan.instance == null) return;
            double now = ZNet.instance.GetTimeSeconds();
            // The first time sleep starts is kept until waking, and the timer is reset at every
            // waking, so short naps do not add up. For example, with an 1800-second day, 450
            // seconds asleep give 450 / 1800 × 24 = 6 game hours.
            if (sleep) { if (asleepAt < 0) asleepAt = now; return; }
            if (asleepAt < 0) return;
            double hours = (now - asleepAt) / EnvMan.instance.m_dayLengthSec * 24.0;
            asleepAt = -1;
            if (hours < Magic.RestHours) return;
            Avatar a = Avatar.Load(__instance.m_customData);
            SetMana(__instance, Magic.MaxMana(a));
        }

        /// <summary>The Eitr bar shows the mana, with the readied spell above
        /// it.</summary>
        private static void UpdateEitr_Postfix(Hud __instance, Player player)
        {
            if (!Active || player == null || player != Me) return;
            Avatar a = Avatar.Load(player.m_customData);
            // The maximum is at least 1, so the ratios below never divide by zero. The bar is 8
            // units wide per point of maximum mana, for example 240 for a maximum of 30.
            int max = Mathf.Max(1, Magic.MaxMana(a));
            __instance.m_eitrAnimator.SetBool("Visible", true);
            __instance.m_eitrText.text = a.Mana.ToString();
            SetEitrBarSize?.Invoke(__instance, max * 8f);
            __instance.m_eitrBarSlow.SetValue(a.Mana / (float)max);
            __instance.m_eitrBarFast.SetValue(a.Mana / (float)max);

            // The label is cloned from the Eitr text once and then kept. It is anchored to the top
            // centre of the bar root, 6 units above it.
            if (spellLabel == null)
            {
                spellLabel = UnityEngine.Object.Instantiate(__instance.m_eitrText, __instance.m_eitrBarRoot);
                spellLabel.name = "u5_spell";
                spellLabel.alignment = TMPro.TextAlignmentOptions.Baseline;
                spellLabel.enableWordWrapping = false;
                var rt = spellLabel.rectTransform;
                rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(0f, 6f);
                rt.sizeDelta = new Vector2(320f, 24f);
            }
            Pouch pouch = PouchPanel.Of(player);
            // Shows the readied spell's words, how many are mixed and the cast key, or MP when
            // nothing is readied.
            spellLabel.text = pouch.Readied >= 0
                ? $"{Table[pouch.Readied].Words} ×{pouch.SpellCount(pouch.Readied)}  ({CastKey.Value})"
                : "MP";
        }

        private static readonly System.Action<Hud, float> SetEitrBarSize = AccessTools.MethodDelegate<System.Action<Hud, float>>(AccessTools.Method(typeof(Hud), nameof(Hud.SetEitrBarSize)));

        /// <summary>Casts the readied spell from the pouch, for the mana in the
        /// avatar's bar.</summary>
        public static void CastReadied(Player me)
        {
            // A caster who is dead, sleeping or under the Asleep status casts nothing, and nothing
            // is spent.
            if (me.IsDead() || me.IsSleeping() || SpellStatus.Has(me, SpellStatus.Asleep)) return;
            Pouch pouch = PouchPanel.Of(me);
            if (pouch.Readied < 0)
            {
                me.Message(MessageHud.MessageType.Center, S(SpellEffects.SNone) + " (ready a mixed spell in the pouch beside the inventory)");
                return;
            }
            Spell spell = Table[pouch.Readied];
            Avatar avatar = Avatar.Load(me.m_customData);
            SpellPlace place = SpellEffects.PlaceOf(me);
            int location = SpellEffects.LocationAt(me.transform.position);
            string said = spell.Words + "!";
            CastCheck verdict = Magic.Check(spell, place, location, WearsCrown(me),
                pouch.SpellCount(spell.Index), avatar.Mana, avatar.Level);
            // In combat, an Ok check becomes Absorbed when anyone in the caster's party holds
            // Negate magic.
            if (verdict == CastCheck.Ok && place == SpellPlace.Combat
                && SpellEffects.Party(me).Any(p => SpellStatus.Has(p, SpellStatus.NegateMagic)))
                verdict = CastCheck.Absorbed;
            // These three verdicts end the cast before anything is spent.
            switch (verdict)
            {
                case CastCheck.Absorbed: Show(me, said, S(SpellEffects.SAbsorbed)); return;
                case CastCheck.NotHere: Show(me, said, S(SpellEffects.SNotHere)); return;
                case CastCheck.NoneMixed: Show(me, said, S(SpellEffects.SNoneMixed)); return;
            }
            pouch.TakeSpell(spell.Index);              // the spell is spent either way
            PouchPanel.Save(me, pouch);
            // Too little mana costs the mixed spell but no mana.
            if (verdict == CastCheck.ManaTooLow)
            {
                Show(me, said, S(SpellEffects.SMpTooLow) + "\n" + S(SpellEffects.SFailed));
                return;
            }
            // From here the spell's circle is taken from the mana, even when the level is too low
            // and the spell then fails.
            avatar.Mana -= spell.Circle;
            avatar.Save(me.m_customData);
            if (verdict == CastCheck.LevelTooLow)
            {
                Show(me, said, S(SpellEffects.SFailed));
                return;
            }
            // Only a fully allowed cast reaches SpellEffects. The words it gathered are followed
            // by the success or failure line; any other outcome shows the words alone.
            int outcome = SpellEffects.Cast(me, spell.Index);
            string answer = SpellEffects.TakeWords();
            if (outcome == SpellEffects.Succeeded) answer = (answer.Length > 0 ? answer + '\n' : "") + S(SpellEffects.SSuccess);
            else if (outcome == SpellEffects.Failed) answer = (answer.Length > 0 ? answer + '\n' : "") + S(SpellEffects.SFailed);
            Show(me, said, answer);
            Plugin.Log.LogInfo($"{me.GetPlayerName()} casts {spell.Words} ({place}): {(outcome == SpellEffects.Succeeded ? "success" : outcome == SpellEffects.Failed ? "failed" : "done")}");
        }

        /// <summary>
        /// The spoken words go on the first line, with the answer beneath them when there is one.
        /// </summary>
        private static void Show(Player me, string words, string said) =>
            me.Message(MessageHud.MessageType.Center, said.Length > 0 ? words + "\n" + said : words);

        private static bool WearsCrown(Player me)
        {
            // Returns false when the crown has no mapped prefab. Otherwise any equipped item whose
            // drop prefab has that name counts.
            string crown = UltimaItems.Map.Special("Crown of Lord British")?.Prefab;
            return crown != null && me.GetInventory().GetEquippedItems()
                .Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == crown);
        }

        /// <summary>Scrolls are read and potions drunk rather than used as
        /// items.</summary>
        private static bool UseItem_Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returning true leaves the item to the game. Only scrolls and potions used by the
            // local player while Britannia is active are taken over.
            if (!Active || __instance is not Player me || me != Me || item?.m_dropPrefab == null) return true;
            ItemDef use = UltimaItems.Map.Get(item.m_dropPrefab.name);
            if (use == null || (use.Kind != ItemKind.Scroll && use.Kind != ItemKind.Potion)) return true;
            // A player who is dead or under the Asleep status keeps the item, and the game's own
            // use is still skipped.
            if (me.IsDead() || SpellStatus.Has(me, SpellStatus.Asleep)) return false;
            (inventory ?? me.GetInventory()).RemoveItem(item, 1);
            // One item is removed before its effect takes place, from the given inventory or else
            // the player's own.
            if (use.Kind == ItemKind.Scroll) SpellEffects.ReadScroll(me, use.Spell);
            else SpellEffects.Drink(me, use.Id - 104);
            string said = SpellEffects.TakeWords();
            me.Message(MessageHud.MessageType.Center, said);
            Plugin.Log.LogInfo(me.GetPlayerName() + " uses " + use.Name + ": " + said.Replace('\n', ' '));
            return false;
        }

        public static bool NearFire(Vector3 at)
        {
            foreach (EffectArea area in EffectArea.GetAllAreas())
            {
                // Only active heat areas count. The area must be within FireRange of the point and
                // belong to a fireplace that is burning.
                if (area == null || !area.isActiveAndEnabled || (area.m_type & EffectArea.Type.Heat) == 0) continue;
                if (Vector3.Distance(area.transform.position, at) > FireRange) continue;
                Fireplace fire = area.GetComponentInParent<Fireplace>();
                if (fire != null && fire.IsBurning()) return true;
            }
            return false;
        }

        /// <summary>At a burning fire the map key opens the mixing panel
        /// instead of the full map.</summary>
        private static bool SetMapMode_Prefix(Minimap.MapMode mode)
        {
            // Blocks the large map only when the map key went down this frame near a burning fire.
            // That is the same test by which Keys.Update opens the mixing panel, so other ways of
            // opening the map still work.
            if (mode != Minimap.MapMode.Large || !Active || Me == null || !ZInput.GetButtonDown("Map")) return true;
            return !NearFire(Me.transform.position);
        }

        /// <summary>The cast key casts the readied spell; the map key at a
        /// fire opens the mixing panel.</summary>
        public class Keys : MonoBehaviour
        {
            private void Update()
            {
                // SpellEffects.Tick runs every frame, even when Britannia is not active and while
                // a panel is open.
                SpellEffects.Tick();
                if (!Active) return;
                Player me = Player.m_localPlayer;
                if (me == null || Busy()) return;
                // The cast key comes first; a frame that casts does not also check the map key.
                if (ZInput.GetKeyDown(CastKey.Value, true)) { CastReadied(me); return; }
                if (ZInput.GetButtonDown("Map") && NearFire(me.transform.position)) MixPanel.Open(me);
            }

            private static bool Busy()
            {
                // True while chat has focus or any console, menu, inventory, map, talk, mixing,
                // store or free-fly view is open, so keys used there do not cast.
                return (Chat.instance != null && Chat.instance.HasFocus())
                    || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                    || Minimap.IsOpen() || TalkPanel.IsOpen || MixPanel.IsOpen
                    || StoreGui.IsVisible() || GameCamera.InFreeFly();
            }
        }
    }
}
