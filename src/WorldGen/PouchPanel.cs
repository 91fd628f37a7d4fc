/*
 * Moves reagents and spells out of the local player's inventory into a pouch stored in the
 * player's customData, and shows that pouch in a panel that takes the crafting panel's place while
 * the inventory is open in Britannia. Harmony prefixes on the Inventory add methods route each
 * matching item through Intercept, which loads the pouch with Of, adds to it and writes it back
 * with Save. Every frame, the InventoryGui.Update postfix builds the panel once and redraws it
 * only when the pouch's string form changes. Clicking a spell in the panel, or the console
 * command, calls Ready, which stores the readied spell index in the pouch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Ovl = Bretaheim.Data.DataOvl;
using Pouch = Bretaheim.Data.Pouch;
using SpellDef = Bretaheim.Data.Spell;
using ItemDef = Bretaheim.Data.ItemDef;

namespace Bretaheim.WorldGen
{
    /// <summary>The pouch: reagents and spells taken out of the inventory and kept on the player's customData, shown in a panel
    ///  beside the inventory, where a spell is readied.</summary>
    public static class PouchPanel
    {
        /// <summary>
        /// One Text per reagent, filled in index order by Build; Refresh writes reagent r's name
        /// and count into entry r of this list and the next.
        /// </summary>
        private static readonly List<Text> reagentNames = new List<Text>();
        private static readonly List<Text> reagentCounts = new List<Text>();
        private static GameObject panel;
        private static RectTransform spellList;
        private static Text readiedText;
        private const float Width = 310f, Height = 640f;
        /// <summary>
        /// Holds the pouch's ToString() from the last redraw; clearing it to null forces the next
        /// frame to redraw.
        /// </summary>
        private static string shown;                 // change key: the panel is refreshed when the pouch changes

        // --- the pouch intercepts the inventory ---
        public static void Install(Harmony harmony)
        {
            var inventory = typeof(Inventory);
            var item = typeof(ItemDrop.ItemData);
            // The item-only overload and the overload that also takes a grid position share one
            // prefix, because that prefix reads only the item and takes its whole stack.
            Prefix(harmony, AccessTools.Method(inventory, "AddItem", new[] { item }), nameof(AddItem_Prefix));
            Prefix(harmony, AccessTools.Method(inventory, "AddItem", new[] { item, typeof(Vector2i) }), nameof(AddItem_Prefix));
            // This overload carries an explicit amount and a flag that skips the position check,
            // so it has its own prefix that honours both.
            Prefix(harmony, AccessTools.Method(inventory, "AddItem", new[] { item, typeof(int), typeof(int), typeof(int), typeof(bool) }), nameof(AddItemAt_Prefix));
            Prefix(harmony, AccessTools.Method(inventory, "CanAddItem", new[] { item, typeof(int) }), nameof(CanAddItem_Prefix));

            // show the pouch panel along with the inventory
            var update = AccessTools.Method(typeof(InventoryGui), "Update");
            // If the game has no InventoryGui.Update, the panel is never shown, but the pouch
            // patches above still apply.
            if (update != null)
            {
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(PouchPanel), nameof(InventoryGuiUpdate_Postfix)));
            }
        }

        /// <summary>
        /// Patches one method with the named prefix from this class; a missing method is logged and
        /// skipped, so the rest still install.
        /// </summary>
        private static void Prefix(Harmony h, MethodInfo m, string patch)
        {
            if (m == null)
            {
                Plugin.Log.LogWarning("Pouch: an Inventory method for " + patch + " is not found");
                return;
            }
            h.Patch(m, prefix: new HarmonyMethod(typeof(PouchPanel), patch));
        }

        // -- the pouch, on the player's custom data --
        public static Pouch Of(Player p) => Pouch.Load(p?.m_customData);

        /// <summary>
        /// Every change made to a loaded pouch in this class is followed by this call, so the
        /// change is written into customData; with no player nothing is written.
        /// </summary>
        public static void Save(Player p, Pouch pouch)
        {
            if (p == null)
            {
                return;
            }
            pouch.Save(p.m_customData);
        }

        /// The prefab's name is the id; without a prefab the display name is looked up among the items the pouch holds.
        private static ItemDef DefOf(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            if (item.m_dropPrefab != null)
            {
                // With a prefab, the lookup goes by prefab name alone, and the display name is
                // ignored.
                return UltimaItems.Map.Get(item.m_dropPrefab.name);
            }
            // The name table is filled on first use and never rebuilt afterwards; if two held
            // items share a display name, the later one in Map.All wins.
            if (byName == null)
            {
                byName = new Dictionary<string, ItemDef>();
                foreach (ItemDef d in UltimaItems.Map.All)
                {
                    if (Pouch.Holds(d) && d.Name != null)
                    {
                        byName[d.Name] = d;
                    }
                }
            }
            // An item with no shared data, or with a name absent from the table, has no
            // definition, and the null then goes to Pouch.Holds.
            if (item.m_shared?.m_name == null || !byName.TryGetValue(item.m_shared.m_name, out var found))
            {
                return null;
            }
            return found;
        }

        /// display name → the item the pouch holds, built on first use
        private static Dictionary<string, ItemDef> byName;

        /// An item the pouch holds, added to the local player's inventory, goes into the pouch instead; a full pouch refuses it.
        private static bool Intercept(Inventory inv, ItemDrop.ItemData item, int amount, out bool taken)
        {
            // Returning true means the call is handled here and the original add is skipped; taken
            // then tells whether the whole amount went in.
            taken = false;
            Player me = Player.m_localPlayer;
            // Only the local player's own inventory is intercepted; chests and any other inventory
            // get the original add.
            if (me == null || inv == null || inv != me.GetInventory())
            {
                return false;
            }
            ItemDef def = DefOf(item);
            if (!Pouch.Holds(def))
            {
                return false;
            }
            Pouch pouch = Of(me);
            // Returns true with taken still false, so the prefix reports the add as failed and the
            // item is not placed in the inventory.
            if (pouch.IsFull(def))      // a full pouch: the item stays where it is
            {
                me.Message(MessageHud.MessageType.Center, String.Format("Thy pouch holds no more {0} ({1}).", def.Name, Pouch.Most));
                return true;
            }
            // The positional overload can pass an amount larger than the stack; clamping keeps the
            // pouch from gaining more than the item holds.
            amount = Mathf.Min(amount, item.m_stack);
            // Only the amount the pouch settles is taken off the stack; any excess is left on the
            // item, and the add then reports failure so the item stays where it was.
            int settled = pouch.Add(def, amount);
            Save(me, pouch);
            item.m_stack -= settled;
            // For example, 10 of a reagent with room for 6: settled is 6, the stack drops to 4,
            // taken is false and the item keeps its 4.
            taken = settled >= amount;
            if (settled < amount)
            {
                me.Message(MessageHud.MessageType.TopLeft, String.Format("Thy pouch holds no more {0} ({1}).", def.Name, Pouch.Most));
            }
            return true;
        }

        /// <summary>
        /// A false return from a Harmony prefix skips the original method, leaving __result as set
        /// here; true lets the game add the item itself.
        /// </summary>
        private static bool AddItem_Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The whole stack is offered; a null item gives an amount of 0.
            if (!Intercept(__instance, item, item?.m_stack ?? 0, out bool taken))
            {
                return true;
            }
            __result = taken;
            return false;
        }

        /// <summary>
        /// Parameter names must match the patched method's own, since Harmony binds them by name.
        /// </summary>
        private static bool AddItemAt_Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, bool skipValidPositionCheck, ref bool __result)
        {
            // placements that skip the position check are left to the inventory
            if (skipValidPositionCheck || !Intercept(__instance, item, amount, out bool taken))
            {
                return true;
            }
            __result = taken;
            return false;
        }

        /// An item the pouch holds can be added while the pouch has room for it.
        private static bool CanAddItem_Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Mirrors Intercept's checks so the game's room check agrees with what the add will
            // do; the requested stack size is not consulted, only whether the pouch is full for
            // that item.
            Player me = Player.m_localPlayer;
            if (me == null || __instance != me.GetInventory())
            {
                return true;
            }
            ItemDef def = DefOf(item);
            if (!Pouch.Holds(def))
            {
                return true;
            }
            __result = !Of(me).IsFull(def);
            return false;
        }

        /// old saves: the reagents and spells already in the inventory are moved into the pouch (an equipped spell is readied)
        public static void Migrate(Player p)
        {
            // Moves held items that old saves still carry in the inventory into the pouch, saving
            // once at the end.
            Inventory inv = p.GetInventory();
            // The matches are copied into a list first, so that RemoveItem in the loop does not
            // change the collection being walked.
            List<ItemDrop.ItemData> found = inv.GetAllItems().Where(i => Pouch.Holds(DefOf(i))).ToList();
            if (found.Count == 0)
            {
                return;
            }
            Pouch pouch = Of(p);
            foreach (ItemDrop.ItemData item in found)
            {
                ItemDef def = DefOf(item);
                if (item.m_equipped)
                {
                    // A negative Readied means no spell is readied; only the first equipped spell
                    // met is readied, and any earlier choice is kept.
                    if (def.Kind == Data.ItemKind.Spell && pouch.Readied < 0)
                    {
                        pouch.Readied = def.Spell;
                    }
                    // The item is unequipped before it is removed from the inventory.
                    p.UnequipItem(item, false);
                }
                int settled = pouch.Add(def, item.m_stack);
                inv.RemoveItem(item);
                // The log shows the stack moved next to the amount the pouch settled; the whole
                // item is removed either way.
                Plugin.Log.LogInfo(String.Format("Pouch: {0} {1} moved from the inventory ({2} kept)", item.m_stack, def.Name, settled));
            }
            Save(p, pouch);
        }

        // --- the panel ---
        private static void InventoryGuiUpdate_Postfix()
        {
            // Runs after every InventoryGui.Update, so it is kept cheap: the panel is built once
            // and redrawn only on a change.
            Player me = Player.m_localPlayer;
            // the crafting panel is hidden in Britannia and shown elsewhere
            RectTransform ct = InventoryGui.instance?.m_crafting;
            // SetActive is called only when the state is wrong: the crafting panel is active while
            // in Britannia, or inactive elsewhere.
            if (ct != null && ct.gameObject.activeSelf == (Britannia.Active != null))
            {
                ct.gameObject.SetActive(Britannia.Active == null);
            }
            // visible while the inventory is open in Britannia, but not while the store is
            if (me == null || Britannia.Active == null || !InventoryGui.IsVisible() || StoreGui.IsVisible())
            {
                if (panel != null && panel.activeSelf)
                {
                    panel.SetActive(false);
                }
                return;
            }
            // Build fails while the GUI root does not exist yet; the next frame tries again.
            if (!Build())
            {
                return;
            }
            if (!panel.activeSelf)
            {
                panel.SetActive(true);
                // A panel that was just reopened is always redrawn, even if the pouch is
                // unchanged.
                shown = null;
            }
            Pouch pouch = Of(me);
            // The pouch's string form serves as the change key, so a pouch whose ToString() is
            // unchanged is not redrawn.
            string key = pouch.ToString();
            if (key != shown)
            {
                shown = key;
                Refresh(pouch);
            }
        }

        /// readies a spell for casting
        public static bool Ready(Player me, int spell)
        {
            // Spell indices run from 0 to Magic.Count minus one; anything else is refused and the
            // pouch is left unsaved.
            if (me == null || spell < 0 || spell >= Bretaheim.Data.Magic.Count)
            {
                return false;
            }
            Pouch pouch = Of(me);
            pouch.Readied = spell;
            Save(me, pouch);
            Plugin.Log.LogInfo(String.Format("{0} readies {1} ({2} mixed)", me.GetPlayerName(), Spells.Table[spell].Words, pouch.SpellCount(spell)));
            return true;
        }

        /// <summary>
        /// Indexes a nine-entry table, so n must be 0 to 8; 0 gives an empty string.
        /// </summary>
        private static string Roman(int n) => new[] { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII" }[n];

        /// The eight reagents with their counts (none left is dimmed) and the mixed spells, the readied one in orange; a click readies.
        private static void Refresh(Pouch pouch)
        {
            // Rebuilds the whole panel from the pouch: the reagent rows are updated in place,
            // while the spell buttons are destroyed and created again.
            Ovl ovl = Plugin.U5.Ovl;
            for (int r = 0; r < reagentNames.Count; r++)
            {
                reagentNames[r].text = ovl.ReagentName(r);
                reagentCounts[r].text = pouch.Reagents[r].ToString();
                Color c = pouch.Reagents[r] > 0 ? Color.white : new Color(0.6f, 0.6f, 0.6f);
                reagentNames[r].color = reagentCounts[r].color = c;
            }
            // Unity destroys these objects at the end of the frame, after the new buttons have
            // been added.
            foreach (Transform child in spellList)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            GUIManager gui = GUIManager.Instance;
            List<int> held = pouch.HeldSpells().ToList();
            foreach (int spell in held)
            {
                // The click handler captures s and readies it for whoever is the local player at
                // the time of the click.
                int s = spell;
                SpellDef def = Spells.Table[spell];
                // For example, a circle-3 spell held 5 times shows its words, then ×5, then (III).
                string text = String.Format("{0}  ×{1}  ({2})", def.Words, pouch.Spells[spell], Roman(def.Circle));
                if (spell == pouch.Readied)
                {
                    text = "<color=orange>" + text + "</color>";
                }
                GameObject button = gui.CreateButton(text, spellList, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, 270f, 30f);
                // The list's layout group sets its children's heights, so the preferred height
                // keeps each button 30 high.
                button.AddComponent<LayoutElement>().preferredHeight = 30f;
                button.GetComponent<Button>().onClick.AddListener(() => Ready(Player.m_localPlayer, s));
            }
            if (held.Count == 0)
            {
                GameObject none = gui.CreateText("No spells mixed (M by a fire).", spellList, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero,
                    gui.AveriaSerifBold, 15, new Color(0.7f, 0.7f, 0.7f), true, Color.black, 270f, 30f, false);
                none.AddComponent<LayoutElement>().preferredHeight = 30f;
                none.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            }
            // The cast key is read through a null check; if it is missing, the parentheses show
            // only "casts".
            readiedText.text = pouch.Readied >= 0
                ? String.Format("Readied: {0} ×{1} ({2} casts)", Spells.Table[pouch.Readied].Words, pouch.SpellCount(pouch.Readied), Spells.CastKey?.Value)
                : "Click a spell to ready it.";
        }

        /// The pouch panel in the crafting panel's place; built once, shown while the inventory is open
        private static bool Build()
        {
            // After the first successful build, every later call returns at once.
            if (panel != null)
            {
                return true;
            }
            GameObject root = GUIManager.CustomGUIFront;
            if (root == null)
            {
                return false;
            }
            GUIManager gui = GUIManager.Instance;
            RectTransform crafting = InventoryGui.instance?.m_crafting;
            if (crafting != null)
            {
                // Where the crafting panel exists, the pouch panel shares its parent and anchors
                // so that it lines up with it.
                panel = gui.CreateWoodpanel(crafting.parent, crafting.anchorMin, crafting.anchorMax, Vector2.zero, Width, Height, false);
                RectTransform rt = (RectTransform)panel.transform;
                rt.pivot = new Vector2(crafting.pivot.x, 1f);
                // Moves from the crafting panel's pivot up to its top edge, then 45 down; for
                // example, pivot.y 0.5 and height 600 give +300 − 45 = +255.
                rt.anchoredPosition = crafting.anchoredPosition + new Vector2(0f, (1f - crafting.pivot.y) * crafting.rect.height - 45f);
                // Taking the crafting panel's sibling index places the pouch panel at the same
                // depth in the draw order.
                rt.SetSiblingIndex(crafting.GetSiblingIndex());
            }
            else
            {
                // Without a crafting panel, the pouch panel hangs from the top centre of the
                // custom GUI root.
                panel = gui.CreateWoodpanel(root.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -344f), Width, Height, false);
            }
            panel.name = "u5_pouch";
            // Cleared so that the lists match exactly the rows made in this build.
            reagentNames.Clear();
            reagentCounts.Clear();

            // Makes a text anchored to the panel's top centre at the given offset, with a fixed
            // height of 26.
            Text Label(string text, Vector2 at, int size, Color colour, float w, TextAnchor align)
            {
                Text t = gui.CreateText(text, panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), at, gui.AveriaSerifBold, size, colour, true, Color.black, w, 26f, false)
                    .GetComponent<Text>();
                t.alignment = align;
                return t;
            }

            Label("Pouch", new Vector2(0f, -28f), 24, gui.ValheimOrange, 280f, TextAnchor.MiddleCenter);
            Label("Reagents", new Vector2(0f, -60f), 18, gui.ValheimOrange, 270f, TextAnchor.MiddleLeft);
            for (int r = 0; r < Bretaheim.Data.Magic.Reagents; r++)
            {
                // Rows are 24 apart starting at −86, so reagent 7 sits at −254, above the Spells
                // heading at −290.
                float y = -86f - r * 24f;
                reagentNames.Add(Label("", new Vector2(-20f, y), 16, Color.white, 230f, TextAnchor.MiddleLeft));
                reagentCounts.Add(Label("", new Vector2(105f, y), 16, Color.white, 50f, TextAnchor.MiddleRight));
            }
            Label("Spells", new Vector2(0f, -290f), 18, gui.ValheimOrange, 270f, TextAnchor.MiddleLeft);
            // RectMask2D clips the spell list to the viewport, and the Image gives it a faint dark
            // background.
            GameObject scroll = new GameObject("spells", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            RectTransform viewport = scroll.GetComponent<RectTransform>();
            viewport.SetParent(panel.transform, false);
            viewport.anchorMin = viewport.anchorMax = new Vector2(0.5f, 1f);
            viewport.pivot = new Vector2(0.5f, 1f);
            viewport.anchoredPosition = new Vector2(0f, -306f);
            viewport.sizeDelta = new Vector2(280f, 274f);
            scroll.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            GameObject list = new GameObject("list", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            spellList = list.GetComponent<RectTransform>();
            // The list stretches to the viewport's width and grows downward from its top; the
            // ContentSizeFitter sets its height.
            spellList.SetParent(viewport, false);
            spellList.anchorMin = new Vector2(0f, 1f);
            spellList.anchorMax = new Vector2(1f, 1f);
            spellList.pivot = new Vector2(0.5f, 1f);
            spellList.anchoredPosition = spellList.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = list.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childAlignment = TextAnchor.UpperCenter;
            // Width is left to each child (270 for the buttons), while height comes from each
            // child's LayoutElement.
            layout.childControlWidth = false;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            list.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            ScrollRect rect = scroll.GetComponent<ScrollRect>();
            rect.content = spellList;
            rect.viewport = viewport;
            rect.horizontal = false;
            // Clamped movement keeps the list inside the viewport, with no bounce past either end.
            rect.movementType = ScrollRect.MovementType.Clamped;
            rect.inertia = false;
            rect.scrollSensitivity = 34f;
            readiedText = gui.CreateText("", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 30f),
                gui.AveriaSerifBold, 15, Color.white, true, Color.black, 280f, 44f, false).GetComponent<Text>();
            readiedText.alignment = TextAnchor.MiddleCenter;
            // Built hidden; the Update postfix shows it when the inventory is open in Britannia.
            panel.SetActive(false);
            return true;
        }

        /// u5 pouch                      list
        /// u5 pouch ready <n>            ready this spell
        /// u5 pouch give reagent|spell <index> <n>   (devcommands)
        public static string Command(string[] args)
        {
            // args[1] selects the subcommand; with no match, the pouch is listed.
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return "u5 pouch: no player";
            }
            Pouch pouch = Of(me);
            if (args.Length >= 4 && args[1] == "give")
            {
                // Giving works only with cheats on, while ready and list do not need them.
                if (!Terminal.m_cheat)
                {
                    return "u5 pouch give needs devcommands";
                }
                int i;
                // The count defaults to 1 when omitted; for example, "give reagent 2" adds one of
                // reagent 2.
                if (!Int32.TryParse(args[3], out i) || !Int32.TryParse(args.Length > 4 ? args[4] : "1", out int n))
                {
                    return "u5 pouch give reagent|spell <index> <n>";
                }
                // A bad kind or a reagent index outside 0 to Reagents−1 gives −1; a spell index is
                // passed to AddSpell unchecked, and any negative result is reported below as
                // misuse.
                int settled = args[2] == "reagent" && i >= 0 && i < Bretaheim.Data.Magic.Reagents ? pouch.Add(UltimaItems.Map.Reagent(i), n)
                    : args[2] == "spell" ? pouch.AddSpell(i, n)
                    : -1;
                if (settled < 0)
                {
                    return "u5 pouch give reagent <0-7> <n> | spell <0-47> <n>";
                }
                Save(me, pouch);
                return String.Format("{0} given: {1}", settled, pouch);
            }
            // A number that does not parse falls through to the listing, not to the usage message.
            if (args.Length >= 3 && args[1] == "ready" && Int32.TryParse(args[2], out int s))
            {
                return Ready(me, s) ? "readied " + Spells.Table[s].Words : "u5 pouch ready <0-47>";
            }
            Ovl ovl = Plugin.U5.Ovl;
            // One line per section, joined with newlines: the reagents with their counts, the held
            // spells by index, words and count, then the readied spell.
            List<string> lines = new List<string> { "reagents: " + String.Join(", ", Enumerable.Range(0, Bretaheim.Data.Magic.Reagents).Select(r => String.Format("{0} {1}", ovl.ReagentName(r), pouch.Reagents[r]))) };
            lines.Add("spells: " + (pouch.HeldSpells().Any() ? String.Join(", ", pouch.HeldSpells().Select(x => String.Format("{0} {1} {2}", x, Spells.Table[x].Words, pouch.Spells[x]))) : "none"));
            lines.Add("readied: " + (pouch.Readied >= 0 ? String.Format("{0} {1}", pouch.Readied, Spells.Table[pouch.Readied].Words) : "none"));
            return String.Join("\n", lines);
        }
    }
}
