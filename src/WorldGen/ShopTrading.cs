using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Shops on the vanilla trade window.
    ///
    /// A shopkeeper's trader hands over the wares of its shop when one is bought, and a selling trader
    /// lists what the adventurer carries at the shop's offer, paying out in coins.
    /// </summary>
    public static class ShopTrading
    {
        /// <summary>A shopkeeper's trader, keyed to the shop it is waiting on.</summary>
        public class Visit : MonoBehaviour
        {
            public ShopInfo Shop;
        }

        /// <summary>
        /// A shop buying from the adventurer: everything carried that the shop will pay for, each with its
        /// sell price, ready to put on the trade window.
        /// </summary>
        public class SellVisit : MonoBehaviour
        {
            public ShopInfo Shop;

            /// <summary>Each listed trade item, for turning a sale back into the item it stands for.</summary>
            public readonly Dictionary<Trader.TradeItem, ItemDrop.ItemData> Items =
                new();
        }

        public static ItemMap Items => UltimaItems.Map;

        private static readonly System.Random random = new();

        private static string buyLabel;

        public static void Install(Harmony harmony)
        {
            Prefix(harmony, typeof(Trader), nameof(Trader.OnBought), nameof(OnBought_Prefix));
            Prefix(harmony, typeof(Trader), nameof(Trader.OnSold), nameof(OnSold_Prefix));
            Prefix(harmony, typeof(StoreGui), "GetSellableItem", nameof(GetSellableItem_Prefix));
            Prefix(harmony, typeof(StoreGui), nameof(StoreGui.BuySelectedItem), nameof(BuySelectedItem_Prefix));
            Prefix(harmony, typeof(StoreGui), nameof(StoreGui.CanAfford), nameof(CanAfford_Prefix));
            var show = AccessTools.Method(typeof(StoreGui), nameof(StoreGui.Show));
            if (show != null)
                harmony.Patch(show, postfix: new HarmonyMethod(typeof(ShopTrading), nameof(Show_Postfix)));
        }

        private static void Prefix(Harmony h, System.Type t, string m, string patch)
        {
            var target = AccessTools.Method(t, m);
            if (target == null)
            {
                Plugin.Log.LogWarning($"Shops: {t.Name}.{m} not found");
                return;
            }
            h.Patch(target, prefix: new HarmonyMethod(typeof(ShopTrading), patch));
        }

        /// <summary>Gives the bought ware's items, has the shopkeeper say thanks, and hands over to the shadowlords.</summary>
        private static bool OnBought_Prefix(Trader __instance, Trader.TradeItem item)
        {
            // A trader without a Visit is not a shop, so the vanilla purchase runs unchanged.
            var visit = __instance.GetComponent<Visit>();
            if (visit == null) return true;               // the campaign's own trader: leave it be
            var me = Player.m_localPlayer;
            foreach (var ware in Plugin.U5.Shops.Stock(visit.Shop))
            {
                var entry = Items.Of(ware.Item);
                // Only the ware whose mapped prefab matches the bought trade item pays out; the
                // loop stops at the first match.
                if (entry == null || entry.Value.Item1 != item.m_prefab.name) continue;
                foreach (var id in entry.Value.Item2)
                {
                    var restored = ObjectDB.instance.GetItemPrefab(id);
                    // Anything the bag cannot hold is dropped just in front of the player rather
                    // than lost.
                    if (restored != null && me != null && !me.GetInventory().AddItem(restored, 1))
                        Treasure.DropOnGround(restored, 1, me.transform.position + me.transform.forward);
                }
                break;
            }
            var lines = Plugin.U5.Shops.Thanks(visit.Shop, TownNpc.Hour());
            // The voice line is said by the parent object when there is one, so it rises above the
            // shopkeeper rather than the trader component.
            var speaker = __instance.transform.parent != null ? __instance.transform.parent.gameObject : __instance.gameObject;
            if (lines.Count > 0 && Chat.instance != null)
                Chat.instance.SetNpcText(speaker, Vector3.up * 2.1f, 20f, 6f, "", lines[random.Next(lines.Count)], false);
            Shadowlords.Cheat(me, visit.Shop.Location.Number);
            // Returning false skips the vanilla purchase, so the shop's items replace the trade
            // item itself.
            return false;
        }

        // --- Selling ----------------------------------

        /// <summary>The trade window's own trader, while it is open.</summary>
        private static Trader Open =>
            StoreGui.instance != null
                ? Traverse.Create(StoreGui.instance).Field("m_trader").GetValue<Trader>()
                : null;

        /// <summary>
        /// Fills `trader.m_items` with the adventurer's unequipped possessions the shop will buy, each at
        /// the shop's sell offer for the given intelligence. Returns false when nothing carried is for sale.
        /// </summary>
        public static bool FillSell(Trader trader, ShopInfo shop, int intelligence)
        {
            // The component is reused across refills, and its map is cleared so sales from an
            // earlier listing cannot resolve.
            var visit = trader.GetComponent<SellVisit>() ?? trader.gameObject.AddComponent<SellVisit>();
            visit.Shop = shop;
            visit.Items.Clear();
            // A fresh list is assigned rather than cleared, so any list the trader held before is
            // left untouched.
            trader.m_items = new List<Trader.TradeItem>();
            var me = Player.m_localPlayer;
            if (me == null) return false;
            foreach (var item in me.GetInventory().GetAllItems())
            {
                // Equipped items and items with no drop prefab are never offered, so worn gear
                // cannot be sold by accident.
                if (item.m_equipped || item.m_dropPrefab == null) continue;
                var kind = Items.EquipmentOf(item.m_dropPrefab.name);
                // Unknown kinds (negative) and ammunition get a price of zero and are skipped with
                // the other zero offers.
                var price = kind < 0 || Shops.IsAmmo(kind) ? 0 : Plugin.U5.Shops.SellOffer(kind, intelligence);
                if (price == 0) continue;
                var itemDrop = item.m_dropPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null) continue;
                // Each carried item gets its own trade entry of stack 1, so two like items show as
                // two rows at the same price.
                var offer = new Trader.TradeItem
                {
                    m_prefab = itemDrop,
                    m_stack = 1,
                    m_price = price,
                    m_name = item.m_shared.m_name,
                    m_tooltip = "",
                    m_requiredGlobalKey = "",
                    m_buyKey = "",
                    m_incrementKey = "",
                    m_buyPlayerEffects = new EffectList()
                };
                trader.m_items.Add(offer);
                // The trade entry object itself is the key, so a sale must pass back the very
                // instance listed here.
                visit.Items[offer] = item;
            }
            return trader.m_items.Count > 0;
        }

        /// <summary>
        /// Sells the selected item to the shop: the item leaves the bag, the coins come in, and the
        /// shopkeeper speaks. The list is refilled, or the window closed when nothing is left to sell.
        /// </summary>
        private static bool BuySelectedItem_Prefix(StoreGui __instance)
        {
            var trader = Open;
            var visit = trader != null ? trader.GetComponent<SellVisit>() : null;
            // Only a selling shop takes this path; every other trader keeps the vanilla buy.
            if (visit == null) return true;
            var selected = Traverse.Create(__instance).Field("m_selectedItem").GetValue<Trader.TradeItem>();
            var me = Player.m_localPlayer;
            // The item must still be in the bag, since it could have been dropped or used while
            // the window was open.
            if (selected is null || me == null || !visit.Items.TryGetValue(selected, out var owned) || !me.GetInventory().ContainsItem(owned))
                return false;
            me.GetInventory().RemoveItem(owned, 1);
            var coins = ObjectDB.instance.GetItemPrefab("Coins");
            // Coins are paid as a stack of the listed price, for example 30 coins for an item
            // offered at 30.
            if (coins != null) me.GetInventory().AddItem(coins, selected.m_price);
            var hour = TownNpc.Hour();
            var kindToBuy = Items.EquipmentOf(owned.m_dropPrefab.name);
            // The offer line loses its closing question and quotes, and only the first line of the
            // sold reply is appended.
            var word = Plugin.U5.Shops
                .Offer(visit.Shop, kindToBuy, selected.m_price, hour, random).Replace(" Deal?", "").Trim('"') +
                " " + Plugin.U5.Shops.Sold(visit.Shop, hour).Split('\n')[0].Trim('"');
            var speaker = trader.transform.parent != null ? trader.transform.parent.gameObject : trader.gameObject;
            Chat.instance?.SetNpcText(speaker, Vector3.up * 2.1f, 20f, 8f, "", word, false);
            me.Message(MessageHud.MessageType.TopLeft, $"{Localization.instance.Localize(owned.m_shared.m_name)}: +{selected.m_price} gold");
            // The window stays on the same trader until nothing sellable is left in the bag.
            if (!FillSell(trader, visit.Shop, TalkPanel.Intelligence)) { __instance.Hide(); return false; }
            // The window's list is redrawn from the refilled trader so the sold item disappears.
            Traverse.Create(__instance).Method("FillList").GetValue();
            return false;
        }

        /// <summary>On a selling shop's window every listed item can be taken.</summary>
        private static bool CanAfford_Prefix(ref bool __result)
        {
            var trader = Open;
            // Vanilla affordability still applies to every trader that is not selling.
            if (trader == null || trader.GetComponent<SellVisit>() == null) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// On a selling shop's window the Buy button reads "Sell"; otherwise it keeps its own label. The
        /// window's sell button is hidden for any shop trader and shown for a campaign trader.
        /// </summary>
        private static void Show_Postfix(StoreGui __instance, Trader trader)
        {
            if (trader == null || __instance.m_buyButton == null) return;
            var label = __instance.m_buyButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                // The first label seen is kept as the vanilla text, so later windows can put it
                // back after a "Sell" window.
                buyLabel ??= label.text;
                label.text = trader.GetComponent<SellVisit>() != null ? "Sell" : buyLabel;
            }
            bool ultima = trader.GetComponent<Visit>() != null || trader.GetComponent<SellVisit>() != null;
            if (__instance.m_sellButton != null) __instance.m_sellButton.gameObject.SetActive(!ultima);
        }

        /// <summary>The window, for that one trader, while it is open.</summary>
        public static bool IsTrading(Trader trader) =>
            trader != null && StoreGui.IsVisible() &&
            Traverse.Create(StoreGui.instance).Field("m_trader").GetValue<Trader>() == trader;

        /// <summary>
        /// Selling through the vanilla slot is blocked only for a shopkeeper's Visit trader.
        /// </summary>
        private static bool OnSold_Prefix(Trader __instance) => __instance.GetComponent<Visit>() == null;

        /// <summary>
        /// With a shop trader open the window offers nothing through its own sell slot; a campaign trader
        /// keeps the vanilla sell rule.
        /// </summary>
        private static bool GetSellableItem_Prefix(ref ItemDrop.ItemData __result)
        {
            var trader = Open;
            // The and binds before the or: this falls through when no trader is open or it has
            // neither shop component.
            if (trader == null || trader.GetComponent<Visit>() == null && trader.GetComponent<SellVisit>() == null) return true;
            __result = null;
            return false;
        }
    }
}
