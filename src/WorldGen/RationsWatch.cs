/*
 * Checks the local player about every two seconds and, at most once per in-game hour, either takes
 * health for having no barley or eats one barley at a mealtime. The hour is stamped as WorldDay ×
 * 24 + Hour and handed to Rations.NewHour along with customData, which decides whether the hour is
 * new. A prefix on Player.CanEat refuses all other food while in Britannia.
 */
using System;
using UnityEngine;
using HarmonyLib;
using Bretaheim.Data;

namespace Bretaheim.WorldGen
{
    /// <summary>Hunger in Britannia: at each new hour a player without barley rations starves and loses health, and at a mealtime
    ///  a ration is eaten.</summary>
    public class RationsWatch : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances, and used only to roll starvation damage.
        /// </summary>
        private static readonly System.Random random = new System.Random();
        private float checkAt;

        /// Common food is not eaten in Britannia; rations of barley are what one eats here.
        public static void Install(Harmony harmony)
        {
            var method = AccessTools.Method(typeof(Player), "CanEat");
            if (method != null)
            {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(RationsWatch), nameof(CanEat_Prefix)));
            }
            else
            {
                Plugin.Log.LogWarning("Rations: Player.CanEat not found");
            }
        }

        /// <summary>
        /// In Britannia, any item with shared data is refused before the game's own check runs;
        /// outside Britannia, or with no item data, the game decides.
        /// </summary>
        private static bool CanEat_Prefix(Player __instance, ItemDrop.ItemData item, bool showMessages, ref bool __result)
        {
            if (Britannia.Active == null || item?.m_shared == null)
            {
                return true;
            }
            __result = false;
            if (showMessages)
            {
                __instance.Message(MessageHud.MessageType.Center, "Such food is not eaten in Britannia: thou eatest a ration of barley at six, noon and six.");
            }
            return false;
        }

        private void Update()
        {
            // checkAt starts at 0, so the first Update checks at once; after that, checks come at
            // most every two seconds.
            if (Time.time < checkAt)
            {
                return;
            }
            checkAt = Time.time + 2f;
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || Britannia.Active == null || !Calendar.Running)
            {
                return;
            }
            // not during the intro or a teleport
            if (Intro.Showing || me.IsTeleporting())
            {
                return;
            }
            int h = Calendar.Hour;
            // For example, day 3 at hour 18 gives the stamp 3 × 24 + 18 = 90; the long keeps large
            // day numbers from overflowing.
            if (!Rations.NewHour(me.m_customData, Calendar.WorldDay * 24L + h))
            {
                return;
            }
            Inventory inv = me.GetInventory();
            // Rations are counted by the display-name token of the Barley prefab; if that prefab
            // cannot be found, the count is 0 and the player starves.
            string name = ObjectDB.instance?.GetItemPrefab("Barley")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
            int rations = name != null ? inv.CountItems(name) : 0;
            if (rations == 0)
            {
                int damage = Rations.StarvingDamage(random);
                me.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(21704).Trim());
                // Damage is scaled by ten against the game's health, so a roll of 3 takes 30.
                me.SetHealth(me.GetHealth() - damage * 10f);
                Plugin.Log.LogInfo(String.Format("{0} is starving: {1} hit points, health {2:0}", me.GetPlayerName(), damage, me.GetHealth()));
            }
            else if (Rations.Mealtime(h))
            {
                inv.RemoveItem(name, 1);
                me.Message(MessageHud.MessageType.TopLeft, String.Format("Thou eatest a ration of barley ({0} left).", rations - 1));
                Plugin.Log.LogInfo(String.Format("{0} ate a ration ({1} left)", me.GetPlayerName(), rations - 1));
            }
            // with rations at hand the rest of the hour passes without a word
        }
    }
}
