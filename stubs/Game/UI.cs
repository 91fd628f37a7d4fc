// Stand-in for the game's screens and input (Terminal and its console commands, Hud, Menu, InventoryGui and its
// grid, StoreGui, SkillsDialog, DamageText, MessageHud, Chat, TextInput, EnemyHud, Localization, ZInput, Utils,
// AudioMan): console commands are registered and run by name with their output kept in lines; messages,
// texts and requests are kept in fields; a key is down only in the frame after the host presses it, a button (Map
// is M, Use is E) when its key is. The store lists its trader's items and buys the one selected for its price in
// coins; its sell button sells an item for its value.
// The console's say says the rest of its line aloud in the chat; the menu, in the host's scene, runs each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public ConsoleEvent Action { get; }
    }

    public static bool m_cheat;
    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer = new List<string>();

    /// <summary>
    /// Registers the game's own commands (here: devcommands, which switches the cheats on and off, and say, which says
    /// the rest of the line aloud in the chat).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("devcommands", "toggle cheats", args => args.Context.AddString("Dev commands: " + (m_cheat = !m_cheat)));
        new ConsoleCommand("say", "chat message", args => Chat.instance?.SendText(Talker.Type.Normal, string.Join(" ", args.Args.Skip(1))));
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs the command named by the first word, with the words as its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0].ToLowerInvariant(), out var c))
        {
            c.Action(new ConsoleEventArgs { Args = words, Context = this });
        }
        else
        {
            AddString("Unknown command " + text);
        }
    }
}

/// <summary>The console: a terminal toggled with F5.</summary>
public class Console : Terminal
{
    public static Console instance;
    private bool visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    public TMP_Text m_healthText;
    public TMP_Text m_eitrText;
    public Animator m_eitrAnimator;
    public RectTransform m_eitrBarRoot;
    public GuiBar m_eitrBarSlow;
    public GuiBar m_eitrBarFast;

    private void Awake() => instance = this;

    public void SetEitrBarSize(float size) => m_eitrBarRoot.sizeDelta = new Vector2(size, m_eitrBarRoot.sizeDelta.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHealth(Player player) => m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEitr(Player player, float dt) { }
}

public class GuiBar : MonoBehaviour
{
    private float value;
    public void SetValue(float v) => value = v;
}

public class UITooltip : MonoBehaviour
{
    private string topic = "", text = "";
    private RectTransform anchor;

    public void Set(string topic, string text, RectTransform anchor = null)
    {
        this.topic = topic;
        this.text = text;
        this.anchor = anchor;
    }
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

/// <summary>One slot of an inventory grid on screen.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    public float m_elementSpace = 70f;
    public RectTransform m_gridRoot;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        int count = inventory.GetWidth() * inventory.GetHeight();
        while (m_elements.Count < count)
        {
            var pos = new Vector2i(m_elements.Count % inventory.GetWidth(), m_elements.Count / inventory.GetWidth());
            var go = new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(m_gridRoot, false);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(pos.x * m_elementSpace, -pos.y * m_elementSpace);
            var element = go.AddComponent<InventoryElement>();
            element.Position = pos;
            m_elements.Add(element);
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public RectTransform m_player;
    public RectTransform m_crafting;
    private bool visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.visible;
    public void Hide() => visible = false;
    public void SetInventorySize(int rows) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) => visible = true;

    /// <summary>While shown, the player's grid follows the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (visible && Player.m_localPlayer != null)
        {
            m_playerGrid?.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player) { }
}

/// <summary>The trader's window: its items listed, one selected; buying takes the price in coins, selling pays an item's value.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public Button m_buyButton;
    public Button m_sellButton;
    public ItemDrop m_coinPrefab;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private readonly List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();

    /// <summary>The buttons buy and sell when clicked, as the game's scene has them.</summary>
    private void Awake()
    {
        instance = this;
        m_buyButton?.onClick.AddListener(BuySelectedItem);
        m_sellButton?.onClick.AddListener(OnSellItem);
    }

    public static bool IsVisible() => instance != null && instance.m_trader != null;

    public void Hide()
    {
        m_trader = null;
        m_selectedItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        FillList();
    }

    /// <summary>Lists the trader's items; the selection stays if it is still listed, else the first is selected.</summary>
    private void FillList()
    {
        m_itemList.Clear();
        m_itemList.AddRange(m_trader.m_items);
        if (!m_itemList.Contains(m_selectedItem))
        {
            m_selectedItem = m_itemList.FirstOrDefault();
        }
    }

    public void SelectItem(int index, bool center) => m_selectedItem = index >= 0 && index < m_itemList.Count ? m_itemList[index] : null;

    /// <summary>Buys the selected item if the player can pay for it and has room: the coins go, the item comes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuySelectedItem()
    {
        var player = Player.m_localPlayer;
        var item = m_selectedItem;
        if (item == null || player == null || !CanAfford(item) || !player.GetInventory().CanAddItem(item.m_prefab.gameObject, item.m_stack))
        {
            return;
        }

        player.GetInventory().AddItem(item.m_prefab.gameObject, item.m_stack);
        player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, item.m_price);
        m_trader.OnBought(item);
        FillList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAfford(Trader.TradeItem item) => Player.m_localPlayer != null &&
        Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) >= item.m_price;

    /// <summary>The sell button: the sellable item goes for its value in coins.</summary>
    private void OnSellItem()
    {
        var item = GetSellableItem();
        if (item == null)
        {
            return;
        }

        var inventory = Player.m_localPlayer.GetInventory();
        inventory.RemoveItem(item);
        inventory.AddItem(m_coinPrefab.gameObject, item.m_shared.m_value * item.m_stack);
        m_trader.OnSold();
        FillList();
    }

    /// <summary>The first item the player carries, not worn, that has a value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData GetSellableItem() =>
        Player.m_localPlayer?.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_value > 0 && !i.m_equipped);
}

public class SkillsDialog : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public RectTransform m_listRoot;
    public float m_spacing = 80f;
    public RectTransform m_tooltipAnchor;
    public TMP_Text m_totalSkillText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player) { }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) { }
}

public class EnemyHud : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestShow(Character c, bool isVisible) => isVisible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyRemote = false, bool localize = true) =>
        m_messages.Add(text);

    public void MessageAll(MessageType type, string text) => ShowMessage(type, text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private readonly Dictionary<GameObject, string> npcTexts = new Dictionary<GameObject, string>();

    private void Awake() => instance = this;

    public bool HasFocus() => false;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large) =>
        npcTexts[talker] = text;

    public void ClearNpcText(GameObject talker) => npcTexts.Remove(talker);

    /// <summary>Says the text aloud, where the game's chat sends it (the chat's window is not stood in for).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text) { }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver receiver;
    private string topic = "";

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.receiver != null;

    public void RequestText(TextReceiver sender, string topic, int charLimit)
    {
        receiver = sender;
        this.topic = topic;
    }

    public void Hide() => receiver = null;

    /// <summary>Hands the typed text to whoever asked for it.</summary>
    private void setText(string text)
    {
        receiver?.SetText(text);
        receiver = null;
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>The text (no $tokens are translated here), followed by its words.</summary>
    public string Localize(string text, params string[] words) => words.Length == 0 ? text : text + " " + string.Join(" ", words);
}

/// <summary>Keys and buttons (none are held here); the game's buttons are its keys (Map is M, Use is E).</summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> buttons = new Dictionary<string, KeyCode> { ["Map"] = KeyCode.M, ["Use"] = KeyCode.E };

    public static Vector3 pointerPosition => Vector3.zero;
    public static bool IsGamepadActive() => false;
    private static readonly Dictionary<KeyCode, int> pressed = new Dictionary<KeyCode, int>();

    /// <summary>The key goes down in the next frame (the host's keyboard).</summary>
    public static void Press(KeyCode key) => pressed[key] = Time.frameCount + 1;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
    public static bool GetButtonDown(string name) => buttons.TryGetValue(name, out var key) && GetKeyDown(key);
    public static bool GetMouseButtonDown(int button) => false;
    public static float GetMouseScrollWheel() => 0f;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName)
            {
                return child;
            }

            var found = FindChild(child, aName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    public static Camera GetMainCamera() => GameCamera.instance?.GetComponent<Camera>();
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;

    private void Awake() => instance = this;
}
