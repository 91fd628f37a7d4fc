/*
 * Custom behaviour for Ultima items, installed as Harmony patches. A prefix on Humanoid.UseItem
 * looks up the local player's item by its drop prefab name in UltimaItems.Map and runs its own
 * action in place of the game's for gem, sextant, watch, spyglass, carpet and keys. A postfix
 * reports when regalia are put on or taken off. The map-mode prefix refuses the large map unless
 * the viewingGem flag is raised around the call. SkyPanel draws the spyglass sky into a texture on
 * a wood panel that is built on first use and closed by its own MonoBehaviour.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen;

public static class UseItems
{
    /// <summary>
    /// Raised only for the duration of the SetMapMode calls in ViewGem and ShowMap, so
    /// SetMapMode_Prefix lets exactly those through; the finally blocks lower it even if SetMapMode
    /// throws.
    /// </summary>
    static bool viewingGem;
    /// <summary>
    /// Sceptre treats any networked object whose name starts with this as a magic field it may
    /// dispel.
    /// </summary>
    public const string FieldPrefix = "u5_field";

    public static void Install(Harmony harmony)
    {
        // UseItem is looked up by its exact parameter list, and each lookup is null-checked so a
        // missing method skips only that patch; a missing Menu.Update is skipped without a
        // warning.
        var use = AccessTools.Method(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) });
        if (use != null) harmony.Patch(use,
            prefix: new HarmonyMethod(typeof(UseItems), nameof(UseItem_Prefix)),
            postfix: new HarmonyMethod(typeof(UseItems), nameof(UseItem_Postfix)));
        else Plugin.Log.LogWarning("Use items: Humanoid.UseItem not found");

        var mapMode = AccessTools.Method(typeof(Minimap), nameof(Minimap.SetMapMode));
        if (mapMode != null) harmony.Patch(mapMode, prefix: new HarmonyMethod(typeof(UseItems), nameof(SetMapMode_Prefix)));
        else Plugin.Log.LogWarning("Use items: Minimap.SetMapMode not found");

        var menu = AccessTools.Method(typeof(Menu), nameof(Menu.Update));
        if (menu != null) harmony.Patch(menu, prefix: new HarmonyMethod(typeof(UseItems), nameof(MenuUpdate_Prefix)));
    }

    /// <summary>While the sky panel is open, the game menu does not react to its keys.</summary>
    static bool MenuUpdate_Prefix() => !SkyPanel.IsOpen;

    static Player? Me => Player.m_localPlayer;
    static DataOvl Ovl => Plugin.U5.Ovl;
    /// <summary>
    /// Fetches string number dg from the data overlay and flattens it to one line for messages.
    /// </summary>
    static string Say(int dg) => Ovl.CStr(dg).Replace('\n', ' ').Trim();

    /// <summary>The lord's words in the world: a centre message and the log.</summary>
    public static void Tell(Player p, string text)
    {
        text = text.Trim();
        p.Message(MessageHud.MessageType.Center, text);
        // Newlines become " / " so each message stays on one log line.
        Plugin.Log.LogInfo($"Use: {text.Replace("\n", " / ")}");
    }

    static bool UseItem_Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __state)
    {
        // Records whether the item was equipped before the call; the postfix compares against it
        // to see whether this use changed the equipped state.
        __state = item != null && item.m_equipped;
        // Returning true lets the game's own UseItem run. Only the local player, an item with a
        // drop prefab, an active Britannia and a name found in the item map reach the custom
        // cases.
        if (__instance is not Player p || p != Me || item?.m_dropPrefab == null || Britannia.Active == null) return true;

        var def = UltimaItems.Map.Get(item.m_dropPrefab.name);
        if (def == null) return true;
        // Falls back to the player's own inventory when the call passed none.
        inventory = inventory ?? p.GetInventory();

        switch (def.Name)
        {
            case "Gem": ViewGem(p, inventory, item); return false;
            case "Sextant": Sextant(p); return false;
            case "Pocket Watch": Watch(p); return false;
            case "Spyglass": Spyglass(p); return false;
            case "Magic Carpet":
                Tell(p, Say(ItemUse.SCarpet) + "\n" + MagicCarpet.Lay(p, inventory, item));
                return false;
            case "Skull Key":
                Tell(p, Say(ItemUse.SSkullKey) + "\nIt opens a magically sealed door: press E at one.");
                return false;
            case "Key":
                Tell(p, "Jimmy a locked door: press E at it.");
                return false;
            // Mapped items without a case here, such as the regalia, are used by the game as
            // usual.
            default: return true;
        }
    }

    /// <summary>The regalia speak once, when the lord shoulders them, and say themselves off again. The game owns the equipping.</summary>
    static void UseItem_Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __state)
    {
        // Returns when the equipped state did not change, so a use that failed to equip or unequip
        // says nothing.
        if (__instance is not Player p || p != Me || item?.m_dropPrefab == null || Britannia.Active == null || item.m_equipped == __state) return;
        var def = UltimaItems.Map.Get(item.m_dropPrefab.name);
        if (def == null) return;
        bool on = item.m_equipped;
        switch (def.Name)
        {
            case "Black Badge": Tell(p, Say(ItemUse.SBadge) + "\n" + Say(on ? ItemUse.SBadgeWorn : ItemUse.SRemoved)); break;
            case "Crown of Lord British": Tell(p, Say(ItemUse.SCrown) + "\n" + (on ? Say(ItemUse.SDonCrown) + " " + Say(ItemUse.SOfLordBritish) : Say(ItemUse.SRemoved))); break;
            case "Amulet of Lord British": Tell(p, Say(ItemUse.SAmulet) + "\n" + (on ? Say(ItemUse.SWearingAmulet) + " " + Say(ItemUse.SOfLordBritish) : Say(ItemUse.SRemoved))); break;
            // The sceptre acts only when it is put on; taking it off is silent.
            case "Sceptre of Lord British": if (on) Sceptre(p); break;
        }
    }

    /* ---------------- where the lord stands ---------------- */

    /// <summary>Whether a point lies inside a settlement's square: its site plus its blend band.</summary>
    public static bool InSettlement(Vector3 at) => Settlements.All.Any(b => Mathf.Max(Mathf.Abs(at.x - b.Origin.x), Mathf.Abs(at.z - b.Origin.z)) < b.Site.Half + b.Site.Blend);

    /// <summary>The height past which the lord is underground: the overworld's land never climbs that far.</summary>
    public static bool Underground(Vector3 at) => at.y > 1000f;

    /// <summary>The lord's tile on the 256 by 256 map.</summary>
    public static (int x, int y) Tile(Vector3 at)
    {
        // The shape at this position converts world x and z to fractional tile coordinates.
        Britannia.ShapeAt(at).ToTile(at.x, at.z, out double x, out double y);
        // Flooring before masking keeps negatives right: -1.2 floors to -2 and masks to 254, and
        // 256.5 wraps to 0.
        return ((int)Math.Floor(x) & 255, (int)Math.Floor(y) & 255);
    }

    public static (int hour, int minute) Clock() => (Calendar.Hour, Calendar.Minute);

    /* ---------------- the gem, the watch, the sextant, the spyglass ---------------- */

    /// <summary>Look upon the whole world through a gem: the gem is consumed and the large map shown.</summary>
    static void ViewGem(Player p, Inventory inv, ItemDrop.ItemData gem)
    {
        // Returns before the gem is removed, so no gem is lost when there is no minimap.
        if (Minimap.instance == null) return;
        inv.RemoveItem(gem, 1);                     // the gem is spent studying it
        Tell(p, Say(ItemUse.SViewGem));
        InventoryGui.instance?.Hide();
        viewingGem = true;
        try { Minimap.instance.SetMapMode(Minimap.MapMode.Large); }
        finally { viewingGem = false; }
    }

    /// <summary>Show the world map without consuming a gem.</summary>
    public static void ShowMap()
    {
        if (Minimap.instance == null) return;
        InventoryGui.instance?.Hide();
        viewingGem = true;
        try { Minimap.instance.SetMapMode(Minimap.MapMode.Large); }
        finally { viewingGem = false; }
    }

    static bool SetMapMode_Prefix(Minimap.MapMode mode)
    {
        // Non-large modes, an inactive Britannia and the gem-raised flag all pass through to the
        // game.
        if (Britannia.Active == null || mode != Minimap.MapMode.Large || viewingGem) return true;
        // A tap of the map key near a fire is left to the fire's own handling, without the gem message.
        if (Me != null && ZInput.GetButtonDown("Map") && Spells.NearFire(Me.transform.position)) return false;
        // Every other request for the large map is refused with this hint.
        Me?.Message(MessageHud.MessageType.Center, "Thou canst view a map only through a gem (right-click one).");
        return false;
    }

    static void Sextant(Player p)
    {
        var pos = p.transform.position;
        var (hour, _) = Clock();
        var (x, y) = Tile(pos);
        // The flag tells ItemUse.Sextant whether a reading is possible: only outside settlements,
        // above ground and outside the underworld.
        Tell(p, Say(ItemUse.SSextant) + "\n" + ItemUse.Sextant(Ovl, !InSettlement(pos) && !Underground(pos) && !Britannia.InUnderworld(pos), hour, x, y));
    }

    static void Watch(Player p)
    {
        var (hour, minute) = Clock();
        Tell(p, ItemUse.Watch(Ovl, hour, minute).Replace('\n', ' '));
    }

    /// <summary>The night sky through the glass, shown in a panel; underground or by day only a line is told.</summary>
    static void Spyglass(Player p)
    {
        var (hour, _) = Clock();
        // Underground or in the underworld is checked before the hour, so there the reply is
        // always the not-here line, even at night.
        if (Underground(p.transform.position) || Britannia.InUnderworld(p.transform.position)) { Tell(p, Say(ItemUse.SSpyglass) + "\n" + Say(ItemUse.SNotHere)); return; }
        if (!ItemUse.Night(hour)) { Tell(p, Say(ItemUse.SSpyglass) + "\n" + Say(ItemUse.SNoStars)); return; }
        // Date and ShadowlordTowns are public assignable delegates, so other code can replace
        // where the spyglass gets its date and towns.
        var (year, month, day) = Date();
        var stars = ItemUse.NightSky(Ovl, year, month, day, ShadowlordTowns());
        Plugin.Log.LogInfo($"Spyglass: the sky of {day}-{month}-{year}: {string.Join("; ", stars)}");
        InventoryGui.instance?.Hide();
        SkyPanel.Show(stars, Say(ItemUse.SLooking) + " " + Say(ItemUse.SNightSky));
    }

    /// <summary>Today's date in the game's calendar: year, month, day.</summary>
    public static System.Func<(int, int, int)> Date = () => { var t = Calendar.Now; return (t.Year, t.Month, t.Day); };
    /// <summary>The towns of the three Shadowlords: 255 for one that is doomed.</summary>
    public static System.Func<int[]> ShadowlordTowns = () => Enumerable.Range(0, ShadowlordRoutes.Count).Select(i => Shadowlords.Doomed(i) ? 255 : Shadowlords.TownOf(i)).ToArray();

    /// <summary>The sceptre dispels the magic fields within a tile and a half of the lord.</summary>
    static void Sceptre(Player p)
    {
        int removed = 0;
        var center = p.transform.position;
        // Reach is the configured tile size times 1.5, compared with straight-line world distance:
        // a value of 8 gives 12.
        float reach = Plugin.TileMetres.Value * 1.5f;
        foreach (var zn in UnityEngine.Object.FindObjectsByType<ZNetView>(UnityEngine.FindObjectsSortMode.None))
        {
            if (zn == null || zn.GetZDO() == null || !zn.gameObject.name.StartsWith(FieldPrefix)) continue;
            if (Vector3.Distance(zn.transform.position, center) > reach) continue;
            // ZNetScene.Destroy removes the shared network object only for its owner, so ownership
            // is claimed first.
            zn.ClaimOwnership();
            ZNetScene.instance.Destroy(zn.gameObject);
            removed++;
        }
        // The closing line says whether at least one field was dissolved.
        Tell(p, Say(ItemUse.SSceptre) + "\n" + Say(ItemUse.SWieldingSceptre) + " " + Say(ItemUse.SOfLordBritish) + "\n" + Say(removed > 0 ? ItemUse.SFieldDissolved : ItemUse.SNoEffect));
    }
}

/// <summary>The spyglass window: the game's wooden panel with a caption and a drawn sky of stars, red lines marking a Shadowlord.</summary>
public static class SkyPanel
{
    /// <summary>
    /// Size is the texture's width and height in pixels; Scale enlarges it on screen, so the view
    /// is 576 units square.
    /// </summary>
    const int Size = 192, Scale = 3;
    static GameObject? panel;
    static UnityEngine.UI.RawImage? image;
    static UnityEngine.UI.Text? caption;
    static readonly System.Random random = new();

    /// <summary>
    /// False before the first Build and after Close.
    /// </summary>
    public static bool IsOpen => panel != null && panel.activeSelf;

    public static void Show(List<Bretaheim.Data.ItemUse.Star> stars, string words)
    {
        // Does nothing when the panel cannot be built.
        if (!Build()) return;
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[Size * Size];
        // Every pixel starts opaque black.
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 255);
        var dim = new Color32(170, 170, 200, 255);
        var lit = new Color32(255, 255, 255, 255);
        var red = new Color32(220, 40, 40, 255);
        // Rows are counted from the top, while texture rows start at the bottom, so y is flipped:
        // y 0 lands in row 191. Points outside the texture are dropped.
        void Plot(int y, int x, Color32 q) { if (x >= 0 && x < Size && y >= 0 && y < Size) px[(Size - 1 - y) * Size + x] = q; }
        // Draws a red vertical stroke in column lx covering ya to yb inclusive, in either order.
        void Line(int ya, int yb, int lx) { for (int y = Mathf.Min(ya, yb); y <= Mathf.Max(ya, yb); y++) Plot(y, lx, red); }
        // Eighty dim background specks at random; the upper bounds are exclusive, so y runs 9 to
        // 172 and x 9 to 182.
        for (int i = 0; i < 80; i++) Plot(random.Next(9, 173), random.Next(9, 183), dim);
        foreach (var s in stars)
        {
            // Each star cell is 8 pixels: Row 2, Column 3 puts the 3 by 3 block at rows 23 to 25,
            // columns 31 to 33, with single pixels at columns 30 and 34 on row 24.
            int y0 = s.Row * 8, x0 = s.Column * 8;
            Plot(y0 + 8, x0 + 6, lit);
            // The column guards keep the block and its right pixel off the right edge.
            for (int y = 0; y < 3; y++) for (int x = 0; x < 3; x++) if (x0 + x < 177) Plot(y0 + y + 7, x0 + x + 7, lit);
            if (x0 < 174) Plot(y0 + 8, x0 + 10, lit);
            if (s.Shadowlord)
            {
                // The red mark starts one cell left of the star: strokes in columns l+5 to l+12,
                // each dropped where the guard on l puts it near an edge.
                int l = (s.Column - 1) * 8, m = y0;
                if (l > 2) { Line(m + 12, m + 10, l + 5); Line(m + 12, m + 10, l + 6); Line(m + 12, m + 8, l + 7); }
                if (l < 176) Line(m + 12, m + 8, l + 8);
                if (l < 175) Line(m + 10, m + 6, l + 9);
                if (l < 174) Line(m + 10, m + 6, l + 10);
                if (l < 173) Line(m + 8, m + 5, l + 11);
                if (l < 172) Line(m + 7, m + 5, l + 12);
            }
        }
        tex.SetPixels32(px);
        // Uploads the pixels without mipmaps.
        tex.Apply(false);
        // Each Show makes a new texture, so the previous one is destroyed before being replaced.
        if (image!.texture != null) UnityEngine.Object.Destroy(image.texture);
        image.texture = tex;
        caption!.text = words;
        panel!.SetActive(true);
        // Game input stays blocked while the panel is open; Close releases it.
        Jotunn.Managers.GUIManager.BlockInput(true);
    }

    public static void Close()
    {
        // The IsOpen guard keeps a second Close from releasing the input block again.
        if (!IsOpen) return;
        panel!.SetActive(false);
        Jotunn.Managers.GUIManager.BlockInput(false);
    }

    static bool Build()
    {
        // Built once; later calls reuse the same panel, caption and image.
        if (panel != null) return true;
        var root = Jotunn.Managers.GUIManager.CustomGUIFront;
        // Without Jotunn's front canvas nothing is built and Show draws nothing.
        if (root == null) return false;
        var gui = Jotunn.Managers.GUIManager.Instance;
        const int field = Size * Scale;
        // The panel is 60 units wider and 110 taller than the sky view, leaving room for the
        // caption at the top.
        panel = gui.CreateWoodpanel(root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, field + 60, field + 110, false);
        caption = gui.CreateText("", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -30),
            gui.AveriaSerifBold, 22, gui.ValheimOrange, true, Color.black, field, 40, false).GetComponent<UnityEngine.UI.Text>();
        caption.alignment = TextAnchor.MiddleCenter;
        var view = new GameObject("sky", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
        view.transform.SetParent(panel.transform, false);
        var rt = (RectTransform)view.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(field, field);
        rt.anchoredPosition = new Vector2(0, -20);
        image = view.GetComponent<UnityEngine.UI.RawImage>();
        // The panel starts hidden; the Watch component runs its Update only while the panel is
        // active.
        panel.AddComponent<Watch>();
        panel.SetActive(false);
        return true;
    }

    class Watch : MonoBehaviour
    {
        float openedAt;
        /// <summary>
        /// OnEnable runs on every SetActive(true), so the timer restarts with each opening.
        /// </summary>
        void OnEnable() => openedAt = Time.time;
        void Update()
        {
            // Input in the first 0.3 seconds after opening is ignored.
            if (Time.time - openedAt < 0.3f) return;
            // The game's own key closes a window, or the use again
            if (ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetKeyDown(KeyCode.E, true) || ZInput.GetKeyDown(KeyCode.Space, true) || ZInput.GetKeyDown(KeyCode.Return, true)
                || ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1) || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) Close();
        }
    }
}
