using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The player's inventory, grown to as many rows as the save and the world ask for, of which the inventory menu shows only a window that
    /// scrolls with the mouse wheel and follows the gamepad selection.
    /// </summary>
    public static class BigInventory
    {
        public static void Install(Harmony harmony)
        {
            var spawned = AccessTools.Method(typeof(Player), "OnSpawned");
            if (spawned != null)
                harmony.Patch(spawned, postfix: new HarmonyMethod(typeof(BigInventory), nameof(OnSpawned_Postfix)) { priority = Priority.First });

            var setSize = AccessTools.Method(typeof(Player), "SetInventorySize");
            if (setSize != null)
                harmony.Patch(setSize, postfix: new HarmonyMethod(typeof(BigInventory), nameof(SetInventorySize_Postfix)));

            var drop = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.DropInvalidItems));
            if (drop != null)
                harmony.Patch(drop, prefix: new HarmonyMethod(typeof(BigInventory), nameof(DropInvalidItems_Prefix)));

            var drain = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability));
            if (drain != null)
                harmony.Patch(drain, prefix: new HarmonyMethod(typeof(BigInventory), nameof(Drain_Prefix)));

            var empty = AccessTools.Method(typeof(Inventory), nameof(Inventory.FindEmptySlot));
            if (empty != null)
                harmony.Patch(empty, prefix: new HarmonyMethod(typeof(BigInventory), nameof(FindEmptySlot_Prefix)));

            var show = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Show));
            if (show != null)
                harmony.Patch(show, postfix: new HarmonyMethod(typeof(BigInventory), nameof(Show_Postfix)));

            var update = AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.UpdateInventory));
            if (update != null)
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(BigInventory), nameof(UpdateInventory_Postfix)));

            if (spawned == null || setSize == null || drop == null || drain == null || show == null || update == null)
                Plugin.Log.LogWarning("Inventory: Player.OnSpawned / SetInventorySize, Humanoid.DropInvalidItems / DrainEquipedItemDurability, InventoryGui.Show or InventoryGrid.UpdateInventory not found");
        }

        static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        static readonly AccessTools.FieldRef<InventoryGrid, Vector2i> Selected = AccessTools.FieldRefAccess<InventoryGrid, Vector2i>("m_selected");

        static void OnSpawned_Postfix(Player __instance)
        {
            // Only the local player's bag is resized; other players' objects on this peer are left
            // as they are.
            if (__instance != Player.m_localPlayer) return;
            Apply(__instance);
            PouchPanel.Migrate(__instance);
        }

        static void SetInventorySize_Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) Apply(__instance);
        }

        /// <summary>The rows the player's save asks for: four when it asks for none, otherwise clamped between one and nine.</summary>
        static int VanillaRows(Player p)
        {
            // A missing or non-numeric "invrows" value gives the vanilla four rows; a value such
            // as 15 is clamped to 9.
            if (!p.TryGetUniqueKeyValue("invrows", out var s) || !int.TryParse(s, out var asked)) return 4;
            return Mathf.Clamp(asked, 1, 9);
        }

        /// <summary>Sizes the bag for this save and world, and sets how many rows the inventory menu shows of it.</summary>
        public static void Apply(Player p)
        {
            var inv = p.GetInventory();
            int asked = VanillaRows(p), height = Bretaheim.Data.InventorySize.RowsFor(Britannia.Active != null, asked, inv.GetAllItems().Select(i => i.m_gridPos.y));
            if (height != inv.GetHeight())
            {
                inv.SetHeight(height);
                Plugin.Log.LogInfo($"Inventory: {inv.GetWidth()} × {height} slots{(Britannia.Active != null ? " (Britannia)" : "")}");
            }

            var gui = InventoryGui.instance;
            if (gui == null) return;
            visible = Bretaheim.Data.InventorySize.VisibleFor(height, asked);
            gui.SetInventorySize(visible);
        }

        /// <summary>
        /// Grows the player's inventory to hold every item's row before vanilla looks for items outside the grid, so none of them is dropped.
        /// </summary>
        static void DropInvalidItems_Prefix(Humanoid __instance)
        {
            if (__instance is not Player) return;
            var inv = __instance.GetInventory();
            // DefaultIfEmpty makes an empty bag give 0, so the height is never lowered and Max
            // never throws. An item at row 7 needs height 8.
            int need = inv.GetAllItems().Select(i => i.m_gridPos.y + 1).DefaultIfEmpty().Max();
            if (need > inv.GetHeight()) inv.SetHeight(need);
        }

        /// <summary>
        /// For a stack of Ultima items, wear that would use the item up takes one off the stack instead and leaves the rest at full condition.
        /// </summary>
        static bool Drain_Prefix(Humanoid __instance, ItemDrop.ItemData item, float dt)
        {
            if (item == null || item.m_stack <= 1 || item.m_dropPrefab == null || UltimaItems.Map.Get(item.m_dropPrefab.name) == null) return true;
            // Wear that leaves any durability goes to vanilla; only the tick that would reach zero
            // on a stack of two or more is handled here.
            if (item.m_durability - item.m_shared.m_durabilityDrain * dt * Game.m_durabilityRate > 0) return true;

            item.m_stack--;
            item.m_durability = item.GetMaxDurability();
            __instance.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_broke", item.m_shared.m_name), 0, item.GetIcon());
            __instance.GetInventory().m_onChanged?.Invoke();
            return false;
        }

        static bool FindEmptySlot_Prefix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            var player = Player.m_localPlayer;
            // Only the local player's bag of more than six rows changes; for topFirst, other
            // inventories and small bags vanilla searches as usual.
            if (topFirst || player == null || __instance != player.GetInventory() || __instance.GetHeight() <= 6) return true;
            // rows from the second one down, and the top row last
            int width = __instance.GetWidth(), height = __instance.GetHeight();
            for (int row = 1; row <= height; row++)
            {
                // row runs 1 to height, so with height 8 y goes 1 to 7 and then 0, leaving the top
                // row for last.
                int y = row % height;
                for (int x = 0; x < width; x++)
                    if (__instance.GetItemAt(x, y) == null)
                    {
                        __result = new Vector2i(x, y);
                        return false;
                    }
            }
            // (-1, -1) is returned for a full bag, which the game's callers take as no slot.
            __result = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>
        /// Rows the menu shows, set by Apply; four until the first Apply.
        /// </summary>
        static int visible = 4;

        static void Show_Postfix(InventoryGui __instance)
        {
            var player = Player.m_localPlayer;
            if (player != null) Apply(player);
        }

        /// <summary>The layout itself: runs from UpdateInventory, which is the call every path funnels through, so nothing repositions anything in between.</summary>
        static void UpdateInventory_Postfix(InventoryGrid __instance, Inventory inventory, Player player)
        {
            var gui = InventoryGui.instance;
            // Only the player's own grid in the inventory menu scrolls; container grids are left
            // untouched.
            if (gui == null || __instance != gui.m_playerGrid) return;
            if (player == null || inventory == null) return;
            int rows = inventory.GetHeight();
            int inView = Mathf.Min(visible, rows);

            var grid = gui.m_playerGrid.transform as RectTransform;
            float rowHeight = gui.m_playerGrid.m_elementSpace;
            if (rows > inView)
            {
                if (grid.rect.Contains(grid.InverseTransformPoint(ZInput.pointerPosition)))
                {
                    float wheel = ZInput.GetMouseScrollWheel();
                    if (wheel < 0) first++;
                    else if (wheel > 0) first--;
                }
                // A gamepad selection outside the window scrolls the window, so every row can still be reached
                if (ZInput.IsGamepadActive())
                {
                    var sel = Selected(gui.m_playerGrid).y;
                    if (sel < first) first = sel;
                    else if (sel >= first + inView) first = sel - inView + 1;
                }
            }
            // Clamped after every wheel or gamepad move, so the window never runs past either end.
            // With 12 rows and 4 in view, first stays within 0 to 8.
            first = Mathf.Clamp(first, 0, rows - inView);

            var root = gui.m_playerGrid.m_gridRoot;
            // The grid root is shifted up by first rows so the window's first row sits where the
            // top row would.
            root.anchoredPosition = new Vector2(root.anchoredPosition.x, first * rowHeight);
            var elements = Elements(gui.m_playerGrid);
            foreach (var el in elements)
            {
                if (el == null) continue;
                var rt = el.transform as RectTransform;
                // Each element's layout position is remembered the first time it is seen, because
                // the hidden ones are moved away and need a fixed place to return to.
                if (!placed.TryGetValue(el, out var home)) placed[el] = home = rt.anchoredPosition;
                int y = el.Position.y;
                bool shown = y >= first && y < first + inView;
                if (el.gameObject.activeSelf != shown) el.gameObject.SetActive(shown);
                // Hidden elements are also moved 100000 units aside, so they cannot be hovered or
                // hit even if something turns them back on.
                rt.anchoredPosition = shown ? home : home + new Vector2(100000, 0);
            }

            if (rows > inView && rowsText == null)
            {
                var gm = GUIManager.Instance;
                // The row label is created once, the first time the bag is taller than the window,
                // and reused afterwards.
                rowsText = gm.CreateText("", gui.m_player, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-120f, -14f), gm.AveriaSerifBold, 15, gm.ValheimOrange, true, Color.black, 240f, 24f, false).GetComponent<Text>();
                rowsText.alignment = TextAnchor.MiddleRight;
            }
            if (rowsText == null) return;
            rowsText.gameObject.SetActive(rows > inView);
            rowsText.text = $"rows {first + 1}–{first + inView} of {rows} (mouse wheel)";
        }

        /// <summary>Scrolls the player's grid so that the given row is the first one shown.</summary>
        public static void ScrollTo(int row) => first = row;

        /// <summary>
        /// Keyed by element and never cleared, so entries for destroyed grid elements remain here.
        /// </summary>
        static readonly Dictionary<InventoryElement, Vector2> placed = new Dictionary<InventoryElement, Vector2>();
        static int first;
        static Text rowsText;
    }
}
