/*
 * Runs every NPC exchange through one static panel: scripted talks, button questions, guard
 * challenges, typed questions and shop visits. Each entry point calls Start, which closes any
 * earlier talk, builds the UI once with Jotunn's GUIManager, resets the per-talk state and blocks
 * game input. It then fills the log with Show and puts a row of choices up with SetButtons. Text
 * typed and sent with Enter goes to Say, which passes it either to a waiting typedAnswer callback
 * or to the TalkSession. Shop flows chain through button callbacks that replace the buttons and
 * usually come back to ShopButtons. Close clears the shared state, and a watcher component and a
 * Harmony prefix on Menu.Update keep the panel in charge of input while it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Math = System.Math;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// One panel for every conversation: a log of what the NPC said, the answer put back as a
    /// sentence button, and a field for the keystroke prompts.
    ///
    /// Talking never freezes the game, and walking away simply closes the panel. Bye, Escape and
    /// walking off all end the NPC's talk; a shop says its farewell in its own bubble first.
    /// </summary>
    public static class TalkPanel
    {
        /// <summary>
        /// Upper limit on kept log lines. Show drops older lines past this, then drops more until
        /// the text fits the pane.
        /// </summary>
        private const int LogLines = 16;
        /// <summary>
        /// Distance in world units beyond which the watcher closes the panel.
        /// </summary>
        private const float WalkAway = 10f;

        /// <summary>
        /// The log in display order. The last entry may still be open (see openLine) so that the
        /// next text is joined onto it.
        /// </summary>
        private static readonly List<string> lines = new List<string>();
        /// <summary>
        /// One shared source of randomness, passed to the shop text for greetings, sell prompts,
        /// farewells and rumour answers.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Created once by Build and then reused. Closing only hides it.
        /// </summary>
        static GameObject panel;
        static Text title, log, prompt;
        static InputField field;
        static ITalker npc;
        static TalkSession session;
        /// <summary>
        /// True when the last log line is a prompt still waiting for input. The next Show then
        /// joins its first piece onto that line instead of starting a new one.
        /// </summary>
        static bool openLine;
        /// <summary>
        /// The frame Start opened on. The watcher uses it to wipe a stray Enter that lands in the
        /// field.
        /// </summary>
        static int openedFrame;

        /// <summary>An answer waiting for what is typed next, taken instead of the talk script.</summary>
        static Action<string> typedAnswer;

        /// <summary>The shop being visited, kept so it can say goodbye itself.</summary>
        static ShopInfo visit;

        /// <summary>Whether anything was bought this visit, which changes the shop's farewell.</summary>
        static bool bought;

        /// <summary>How many rounds have been poured.</summary>
        static int rounds;

        /// <summary>
        /// The current choice buttons. SetButtons destroys them all before making new ones.
        /// </summary>
        static readonly List<GameObject> buttons = new List<GameObject>();

        /// <summary>
        /// Checks the active state as well as existence, since Build creates the panel hidden and
        /// Close only deactivates it.
        /// </summary>
        public static bool IsOpen => panel != null && panel.activeSelf;

        /// <summary>The talker now at the panel, so closing can let them get back to work.</summary>
        public static TownNpc With => IsOpen ? npc as TownNpc : null;

        /// <summary>
        /// Finds Menu.Update by name and patches it only when the method is found. If it is
        /// missing, nothing is patched and no error is raised.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            var hide = AccessTools.Method(typeof(Menu), "Update");
            if (hide != null)
                harmony.Patch(hide, prefix: new HarmonyMethod(typeof(TalkPanel), nameof(MenuUpdate_Prefix)));
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original, so Menu.Update does not run for
        /// as long as the panel is open.
        /// </summary>
        static bool MenuUpdate_Prefix() => !IsOpen;

        /// <summary>
        /// The close is put on the watcher rather than the buttons, since some buttons are
        /// destroyed while pressed, and a destroyed button cannot close anything.
        ///
        /// Escape is not left to Valheim's back-out, which closes the panel without saying
        /// goodbye: the watcher takes the key before that does.
        /// </summary>
        class TalkPanelWatch : MonoBehaviour
        {
            /// <summary>
            /// Runs only while the panel is active, because this component sits on the panel object
            /// itself.
            /// </summary>
            void Update()
            {
                if (ZInput.GetKeyDown(KeyCode.Escape))
                {
                    // Escape goes through the public Close, so a shop still gets its farewell
                    // bubble.
                    Close();
                    return;
                }

                // The Enter that opened the panel can land in the new field; anything typed
                // there in the first frames is cleared.
                if (Time.frameCount <= openedFrame + 2 && field.text.Length > 0) field.text = "";

                var me = Player.m_localPlayer;
                // Any of these ends the talk with a farewell: no NPC, no player, a dead player, or
                // a distance over WalkAway (for example 10.5 units).
                if (npc == null || me == null || me.IsDead() || Vector3.Distance(me.transform.position, npc.transform.position) > WalkAway)
                    Close();
            }
        }

        public static void Open(ITalker who)
        {
            // Start fails only when the GUI front does not exist yet, and then nothing is shown.
            if (!Start(who, who.GetHoverName())) return;

            // The session must be set after Start, because Start may close an earlier talk, and
            // that close sets session to null.
            session = new TalkSession(who.Script, Plugin.U5.Ovl, new PlayerTalkWorld(who));
            Show(session.TakeOutput());

            // Bye feeds "bye" to the script so the NPC's own farewell runs. If the session is
            // over, or its prompt begins with "You respond", Bye just closes.
            SetButtons(("Name", () => Say("name")), ("Job", () => Say("job")),
                ("Bye", () => { if (session != null && !session.Over && !session.Prompt.StartsWith("You respond")) Say("bye"); else Close(); }));
            Focus();
            Refresh();
        }

        /// <summary>A question answered with buttons instead of typing.</summary>
        public static void Ask(ITalker who, string heading, string question, params (string answer, Action result)[] answers)
        {
            if (!Start(who, heading)) return;
            // With no session, Refresh hides the field and prompt, and Close skips
            // AfterConversation.
            session = null;

            Show(question);
            // Each answer closes the panel without a farewell before running its result, so the
            // result is free to open the panel again.
            SetButtons(answers.Select(a => (a.answer, (Action)(() => { Close(false); a.result(); }))).ToArray());
            Refresh();
        }

        /// <summary>A guard's challenge, answered Yes or No.</summary>
        public static void OpenArrest(TownNpc guard)
        {
            if (!Start(guard, guard.GetHoverName())) return;
            session = null;

            Show(Crime.Challenge);
            // Yes clears all buttons and leaves the outcome to Crime.Answer. No leaves a single
            // Bye behind.
            SetButtons(("Yes", () => { SetButtons(); Crime.Answer(true, guard); }),
                ("No", () => { SetButtons(("Bye", () => Close())); Crime.Answer(false, guard); }));
            Refresh();
        }

        /// <summary>A question answered by typing rather than by the talk script.</summary>
        public static void AskTyped(ITalker who, string heading, string question, string promptText, Action<string> answered)
        {
            if (!Start(who, heading)) return;
            // Refresh is not called on this path, since with a null session it would hide the
            // field again.
            session = null;

            Show(question);
            SetButtons(); // they answer with what they type, not a button
            typedAnswer = answered;
            prompt.text = promptText;
            field.text = "";
            field.gameObject.SetActive(true);
            Focus();
        }

        public static void Tell(string text)
        {
            // Ignored when the panel is closed.
            if (IsOpen) Show(text);
        }

        public static void OpenShop(TownNpc who, ShopInfo shop)
        {
            // A rider is turned away before anything opens.
            if (RefuseRider(who, shop)) return;
            if (!Start(who, shop.Name)) return;
            session = null;
            var shops = Plugin.U5.Shops;
            // Reset for each visit. It changes the farewell and decides whether the tavern offers
            // rumours.
            bought = false;

            Show(shops.Greeting(shop, TownNpc.Hour(), random));
            // Set after Start, which clears it, and before ShopButtons, which reads it.
            visit = shop;
            ShopButtons();

            // Any shop that has no trader and is not a healer, inn or transport shop gets this
            // notice.
            if (who.ShopTrader() == null && shop.Trade != ShopTrade.Healer && shop.Trade != ShopTrade.Inn
                && !TransportShop(shop)) Show("(This shop opens in a later version.)");
            ShopOpened(shop);
            Refresh();
        }

        static void ShopButtons()
        {
            // Rebuilds the shop's main menu from npc and visit alone, so every sub-flow can return
            // here by calling it.
            var who = (TownNpc)npc;
            var shop = visit;
            var shops = Plugin.U5.Shops;
            var choices = new List<(string, Action)>();
            if (who.ShopTrader() != null)
                choices.Add(("Buy", () =>
                {
                    var trader = who.ShopTrader();
                    // keepTalking stops EndTalk from running, so the NPC stays engaged while the
                    // trader window is open.
                    Close(false, true);
                    StoreGui.instance?.Show(trader);
                }));
            if (shop.Trade == ShopTrade.Healer)
            {
                // The prices are read when the buttons are built, so each label matches the amount
                // charged.
                var (heal, cure) = shops.HealerPrices(shop);
                choices.Add(($"Heal ({heal} gp)", () => Heal(heal, false)));
                choices.Add(($"Cure ({cure} gp)", () => Heal(cure, true)));
            }
            if (shop.Trade == ShopTrade.Armoury) choices.Add(("Sell", Sell));
            if (shop.Trade == ShopTrade.Inn) choices.Add(($"Rest ({shops.InnPrice(shop, Intelligence)} gp)", Rest));
            TransportChoices(who, shop, choices);
            // Bye always comes last, after any transport or tavern choices.
            choices.Add(("Bye", () => Close()));
            SetButtons(choices.ToArray());
        }

        static void Rest()
        {
            var shop = visit;
            var shops = Plugin.U5.Shops;
            // The price is worked out again here with the same call the button label used.
            var price = shops.InnPrice(shop, Intelligence);
            Show(shops.InnRoom(shop, TownNpc.Hour(), price).Replace("\n", " "));
            SetButtons(("Yes", () =>
            {
                var player = Player.m_localPlayer;
                var inv = player?.GetInventory();
                // With no player or inventory the count is 0, so that case always goes to the
                // thrown-out branch.
                var coins = inv?.CountItems("$item_coins") ?? 0;
                if (player == null || coins < price)
                {
                    Show(shops.InnThrownOut(shop, TownNpc.Hour()).Replace("\n", " "));
                    SetButtons(("Bye", () => Close(false)));
                }
                else
                {
                    // A price of zero takes no coins but still rents the room.
                    if (price > 0) inv.RemoveItem("$item_coins", price);
                    Shadowlords.Cheat(player, shop.Location.Number);
                    bought = true;
                    Inns.Rent(player, shop); // lie down in a bed before morning and the night is paid for
                    // Thy character's sex, from the body model.
                    bool female = player.GetComponent<VisEquipment>()?.GetModelIndex() == 1;
                    Show(shops.InnGoodNight(shop, TownNpc.Hour(), female).Replace("\n", " "));
                    Show("(The inn's beds are thine until morning: lie down in one to sleep.)");
                    SetButtons(("Bye", () => Close(false)));
                }
            }), ("No", () => ShopButtons()));
        }

        /// <summary>
        /// Falls back to 15 when there is no local player.
        /// </summary>
        public static int Intelligence => Player.m_localPlayer != null ? AvatarStats.Mine.Intelligence : 15;

        static void Sell()
        {
            var who = (TownNpc)npc;
            var trader = who.SellTrader();
            // The smith's barrow is filled from the shop's wares.
            if (!ShopTrading.FillSell(trader, visit, Intelligence))
            {
                // When the barrow cannot be filled, the shop's no-wares line is shown and the
                // panel stays open.
                Show(Plugin.U5.Shops.NoWares(visit, TownNpc.Hour()));
                return;
            }
            // The quote is taken before closing and then shown as a 6-second bubble, since
            // Close(false, true) speaks no farewell.
            var quote = LastQuote(Plugin.U5.Shops.SellPrompt(random));
            Close(false, true);
            if (quote != null)
                Chat.instance?.SetNpcText(who.gameObject, Vector3.up * 2.1f, 20f, 6f, "", quote, false);
            StoreGui.instance?.Show(trader);
        }

        static void Heal(int price, bool cure)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var inv = player.GetInventory();
            // Not enough coins shows a quoted line and charges nothing.
            if (inv.CountItems("$item_coins") < price)
            {
                Show("\"" + Plugin.U5.Ovl.CStr(37672) + "\"");
                return;
            }
            if (price > 0) inv.RemoveItem("$item_coins", price);
            // A free service neither takes coins nor calls Cheat.
            if (price > 0 && visit != null) Shadowlords.Cheat(player, visit.Location.Number);
            // Cure removes the status effect whose stable hash is that of "Poison". Heal adds
            // exactly the missing health, for example 40 when at 60 of 100.
            if (cure) player.GetSEMan().RemoveStatusEffect(StringExtensionMethods.GetStableHashCode("Poison"), true);
            else player.Heal(player.GetMaxHealth() - player.GetHealth());
            bought = true;
            Show(cure ? "(Thou art cured.)" : "(Thou art healed.)");
        }

        static bool Start(ITalker who, string heading)
        {
            // The earlier talk is closed first so its NPC gets EndTalk and its state is cleared
            // before the new NPC is stored.
            if (IsOpen) Close(false);
            // Build fails when GUIManager.CustomGUIFront is missing. Start then returns false and
            // the caller does nothing.
            if (!Build()) return false;

            npc = who;
            visit = null;
            typedAnswer = null;
            lines.Clear();
            openLine = false;
            title.text = heading;
            panel.SetActive(true);
            openedFrame = Time.frameCount;
            // Paired with BlockInput(false) in Close.
            GUIManager.BlockInput(true);
            return true;
        }

        /// <summary>
        /// Replaces the buttons with the given choices, laid out in one row across the bottom
        /// of the panel.
        /// </summary>
        static void SetButtons(params (string label, Action action)[] choices)
        {
            // Unity's Destroy takes effect at the end of the frame, so a button that is being
            // pressed can still finish its click.
            foreach (var b in buttons) UnityEngine.Object.Destroy(b);
            buttons.Clear();

            var gui = GUIManager.Instance;
            // Width is min(150, 620/n − 10), and buttons are centred with 10 units between them.
            // With 3 choices the width is 150 and x is −160, 0 and 160. With 5 choices the width
            // is 114 and x runs from −248 to 248. With no choices no button is made.
            var width = Math.Min(150f, 620f / choices.Length - 10f);
            for (var i = 0; i < choices.Length; i++)
            {
                // The action is copied into a local so each listener keeps its own.
                var click = choices[i].action;
                var button = gui.CreateButton(choices[i].label, panel.transform,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                    new Vector2((i - (choices.Length - 1) / 2f) * (width + 10f), 35f), width, 36f);
                button.GetComponent<Button>().onClick.AddListener(() => click());
                buttons.Add(button);
            }
        }

        public static bool Press(string label)
        {
            if (!IsOpen) return false;
            // Lets other code press a button by its label, trimmed and matched without case. It
            // loops over a copy because the click may rebuild the list, and it returns false when
            // the panel is closed or no label matches.
            foreach (var b in buttons.ToArray())
                if (b != null && string.Equals(
                        b.GetComponentInChildren<Text>()?.text?.Trim(), label, StringComparison.OrdinalIgnoreCase))
                {
                    b.GetComponent<Button>().onClick.Invoke();
                    return true;
                }
            return false;
        }

        public static void Close() => Close(true);

        /// <summary>
        /// Closing says goodbye and tells the NPC the exchange is over, unless the talk carries
        /// on in a trader's window.
        /// </summary>
        static void Close(bool farewell, bool keepTalking = false)
        {
            // A hidden panel returns at once, so a second close in the same frame does nothing.
            if (panel == null || !panel.activeSelf) return;

            // The farewell bubble is only for shop visits. Other talks close silently here.
            if (farewell && visit != null && npc != null && Chat.instance != null)
            {
                var words = LastQuote(Plugin.U5.Shops.Farewell(visit, bought, TownNpc.Hour(), random));
                if (words != null) Chat.instance.SetNpcText(npc.gameObject, Vector3.up * 2.1f, 20f, 8f, "", words, false);
            }
            // Only scripted talks with a TownNpc reach AfterConversation. Button questions and
            // shops leave session null.
            if (session != null && npc is TownNpc gossip) Shadowlords.AfterConversation(gossip.Location);
            panel.SetActive(false);
            GUIManager.BlockInput(false);
            // keepTalking is used when a trader window follows, so the NPC is not released.
            if (npc != null && !keepTalking) npc.EndTalk();
            npc = null;
            session = null;
            visit = null;
            typedAnswer = null;
        }

        static void Say(string text)
        {
            // A question waiting for typed words takes them instead of the talk script.
            if (typedAnswer != null)
            {
                var answer = typedAnswer;
                // The callback is cleared before it is called, so it can install a new typedAnswer
                // (as Rumour does) without that being wiped.
                typedAnswer = null;
                field.text = "";
                field.gameObject.SetActive(false);
                prompt.text = "";
                answer(text);
                return;
            }

            // Text that arrives after the script has ended just closes the panel.
            if (session == null || session.Over) { Close(); return; }

            session.Respond(text);
            Show(session.TakeOutput());
            // If the reply ended the script, the panel closes straight away instead of refocusing.
            if (session.Over) { Close(); return; }

            field.text = "";
            Focus();
            Refresh();
        }

        static void Show(string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            // Runs of blank lines are collapsed. For example, "a\n\n\n\nb" becomes "a\n\n\nb" and
            // then "a\n\nb", leaving at most one blank line.
            text = text.Replace("\r", "");
            while (text.Contains("\n\n\n")) text = text.Replace("\n\n\n", "\n\n");

            var pieces = text.Split('\n');
            var first = 0;
            // When the last line is open, the first piece is appended to it. With an open "X" and
            // text "y\nz", the log ends "Xy" and then "z".
            if (lines.Count > 0 && openLine) lines[lines.Count - 1] = lines[lines.Count - 1] + pieces[first++];
            // The line stays open only while a session waits for input and the text did not end
            // with a newline.
            openLine = session != null && session.Waiting && !text.EndsWith("\n");
            for (var i = first; i < pieces.Length; i++) lines.Add(pieces[i]);
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0 && lines.Count > LogLines) lines.RemoveAt(lines.Count - 1);
            // Keeps the newest 16 lines.
            if (lines.Count > LogLines) lines.RemoveRange(0, lines.Count - LogLines);
            log.text = string.Join("\n", lines);

            // What is read last stays in view and the older lines go until the rest fits the
            // log's pane. Measured rather than counted, since long lines wrap onto more rows.
            while (lines.Count > 1 && log.preferredHeight > log.rectTransform.rect.height)
            {
                lines.RemoveAt(0);
                log.text = string.Join("\n", lines);
            }

            // The newest quoted words go up over the NPC in a speech bubble.
            var quote = LastQuote(text);
            if (quote != null && npc != null && Chat.instance != null)
                Chat.instance.SetNpcText(npc.gameObject, Vector3.up * 2.1f, 20f, 8f, "", quote, false);
        }

        /// <summary>
        /// The newest thing once said out loud: the last pair of quotes in the text, if
        /// there is one, cut short to suit a speech bubble.
        /// </summary>
        static string LastQuote(string text)
        {
            // A quote at index 0 cannot be the closing mark of a pair, so close <= 0 means there
            // is no quote.
            var close = text.LastIndexOf('"');
            if (close <= 0) return null;
            var open = text.LastIndexOf('"', close - 1);
            if (open < 0) return null;
            var words = text.Substring(open + 1, close - open - 1).Replace('\n', ' ').Trim();
            // Text such as He said "Hail" gives Hail. Anything over 160 characters becomes its
            // first 157 characters plus "...", which is 160 in all.
            return words.Length == 0 ? null : words.Length <= 160 ? words : words.Substring(0, 157) + "...";
        }

        static void Refresh()
        {
            var going = session != null && !session.Over;
            // The session's prompt is flattened to one line with its colons removed. The field is
            // shown only while a session is still running.
            prompt.text = going ? session.Prompt.Replace("\n", " ").Replace(":", "").Trim() : "";
            field.gameObject.SetActive(going);
        }

        static void Focus()
        {
            // Returns when the field is inactive, so calling this is harmless on button-only
            // panels.
            if (!field.gameObject.activeInHierarchy) return;
            field.Select();
            field.ActivateInputField();
        }

        static bool Build()
        {
            // The panel is built once, and later calls reuse it.
            if (panel != null) return true;

            var front = GUIManager.CustomGUIFront;
            if (front == null) return false;
            var gui = GUIManager.Instance;

            // A 680 by 520 wood panel, placed 60 units below the centre of the screen.
            panel = gui.CreateWoodpanel(front.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, -60), 680f, 520f, false);

            title = gui.CreateText("", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -30), gui.AveriaSerifBold, 26, gui.ValheimOrange, true, Color.black, 620f, 40f, false)
                .GetComponent<Text>();
            title.alignment = TextAnchor.MiddleCenter;

            // The log pane is 620 by 380 and hangs from the top. Truncate cuts off overflow, which
            // is why Show measures preferredHeight and trims lines itself.
            log = gui.CreateText("", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0, -250), gui.AveriaSerifBold, 17, Color.white, true, Color.black, 620f, 380f, false)
                .GetComponent<Text>();
            log.alignment = TextAnchor.UpperLeft;
            log.verticalOverflow = VerticalWrapMode.Truncate;
            log.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The prompt sits left of the field, under the log.
            prompt = gui.CreateText("", panel.transform, new Vector2(0, 0), new Vector2(0, 0),
                new Vector2(110f, 85f), gui.AveriaSerifBold, 17, gui.ValheimOrange, true, Color.black, 180f, 30f, false)
                .GetComponent<Text>();
            prompt.alignment = TextAnchor.MiddleRight;

            field = gui.CreateInputField(panel.transform, new Vector2(0, 0), new Vector2(0, 0),
                new Vector2(390f, 85f), InputField.ContentType.Standard, "type, then Enter", 18, 380f, 34f)
                .GetComponent<InputField>();
            // Typed answers are capped at 30 characters.
            field.characterLimit = 30;

            // Only Enter sends; leaving the field by clicking elsewhere does not.
            field.onEndEdit.AddListener(text =>
            {
                // onEndEdit also fires when focus leaves the field, so the key check is what keeps
                // a click elsewhere from sending text.
                if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) Say(text);
            });

            panel.AddComponent<TalkPanelWatch>();
            // Built hidden. Start shows it.
            panel.SetActive(false);
            return true;
        }

        // ---------------------------------------------------------- sea, road and tavern

        /// <summary>The shops whose wares are sold from this panel rather than a trader.</summary>
        static bool TransportShop(ShopInfo shop) =>
            shop.Trade == ShopTrade.Shipwright || shop.Trade == ShopTrade.Horses || shop.Trade == ShopTrade.Tavern;

        /// <summary>Whether the player's body is the female one.</summary>
        static bool Female => Player.m_localPlayer?.GetComponent<VisEquipment>()?.GetModelIndex() == 1;

        /// <summary>
        /// Returns 0 when there is no player.
        /// </summary>
        static int Gold => Player.m_localPlayer?.GetInventory().CountItems("$item_coins") ?? 0;

        /// <summary>
        /// Takes the price in coins and, unless the surcharge is off, reports the purchase to the
        /// shop's town.
        /// </summary>
        static void Pay(int price, bool surcharge = true)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // A zero price takes no coins but is still reported when the surcharge is on.
            if (price > 0) player.GetInventory().RemoveItem("$item_coins", price);
            if (surcharge && visit != null) Shadowlords.Cheat(player, visit.Location.Number);
        }

        /// <summary>
        /// No shop but the stables serves someone on horseback: the rider is told so and the
        /// talk ends.
        /// </summary>
        static bool RefuseRider(TownNpc who, ShopInfo shop)
        {
            var player = Player.m_localPlayer;
            // Returns true only when the talk was ended, which tells OpenShop to stop.
            if (player == null || shop.Trade == ShopTrade.Horses || !Horses.Riding(player)) return false;
            player.Message(MessageHud.MessageType.Center, Plugin.U5.Shops.HorseOutOfHere);
            who.EndTalk();
            return true;
        }

        /// <summary>What the shop says as soon as it opens.</summary>
        static void ShopOpened(ShopInfo shop)
        {
            var shops = Plugin.U5.Shops;
            // The shipwright's menu has its own quotes trimmed and is wrapped in one pair, so
            // LastQuote puts the whole of it in the bubble.
            if (shop.Trade == ShopTrade.Shipwright) Show("\"" + shops.ShipwrightMenu(shop, TownNpc.Hour()).Trim('"').Trim() + "\"");
            if (shop.Trade == ShopTrade.Tavern) Show(shops.TavernMenu(shop, TownNpc.Hour()));
        }

        static void TransportChoices(TownNpc who, ShopInfo shop, List<(string, Action)> choices)
        {
            var shops = Plugin.U5.Shops;
            var hour = TownNpc.Hour();
            switch (shop.Trade)
            {
                case ShopTrade.Shipwright:
                    choices.Add(($"Frigate ({shops.FrigatePrice(shop, Intelligence)} gp)", () => ShowVessel(true)));
                    choices.Add(($"Skiff ({shops.SkiffPrice(shop, Intelligence)} gp)", () => ShowVessel(false)));
                    break;
                case ShopTrade.Horses:
                    choices.Add(($"Horse ({shops.HorsePrice(shop, Intelligence)} gp)", ShowHorse));
                    break;
                case ShopTrade.Tavern:
                    // The tavern renames the Buy choice to its rations offer but keeps the trader
                    // action.
                    var buy = choices.FindIndex(c => c.Item1 == "Buy");
                    if (buy >= 0) choices[buy] = (shops.OfferName(shop, TavernOffer.Rations, hour), choices[buy].Item2);
                    // Meal goes first and drink second. With a trader, meal and drink the order is
                    // Meal, Drink, Rations, then Rumour if something was bought, then Bye.
                    if (shops.Offers(shop, TavernOffer.Meal))
                        choices.Insert(0, ($"{shops.OfferName(shop, TavernOffer.Meal, hour)} ({shops.MealPrice(shop)} gp)", Meal));
                    // With no other choices yet, Math.Min puts the drink at index 0.
                    if (shops.Offers(shop, TavernOffer.Drink)) choices.Insert(Math.Min(1, choices.Count), (shops.OfferName(shop, TavernOffer.Drink, hour), Drink));
                    if (bought && shops.Offers(shop, TavernOffer.Rumour)) choices.Add((shops.OfferName(shop, TavernOffer.Rumour, hour), Rumour));
                    break;
            }
        }

        static void YesNo(Action yes, Action no) { SetButtons(("Yes", yes), ("No", no)); }

        static void ThrownOut(string words)
        {
            Show(words);
            SetButtons(("Bye", () => Close(false)));
        }

        static void ShowVessel(bool frigate)
        {
            var shop = visit;
            var shops = Plugin.U5.Shops;
            var hour = TownNpc.Hour();
            var me = Player.m_localPlayer;
            if (me == null) return;

            // The kind of sale depends on how many vessels have already been bought at this
            // location.
            var sale = Shops.Sell(Vessels.BoughtHere(shop.Location.Number), frigate);
            // A full dock allows no purchase. Yes leads to being thrown out, and No goes back to
            // the menu.
            if (sale == VesselSale.DockFull)
            {
                Show("\"" + shops.SaleWords(shop, sale, hour).Trim('"').Trim() + "\"");
                YesNo(() => ThrownOut(shops.CheatMeOut(shop, hour)), ShopButtons);
                return;
            }
            // The price is read again here with the same call the button label used.
            var price = frigate ? shops.FrigatePrice(shop, Intelligence) : shops.SkiffPrice(shop, Intelligence);
            Show(frigate ? shops.FrigateOffer(shop, hour, price) : shops.SkiffOffer(shop, hour, price));
            YesNo(() =>
            {
                if (Gold < price) { ThrownOut(shops.CheatMeOut(shop, hour)); return; }
                // The count before the sale is kept so a failed delivery can put it back.
                var before = Vessels.BoughtHere(shop.Location.Number);
                Vessels.Sold(shop.Location.Number, sale);
                // Only paid sales deliver and charge. A skiff sold as SkiffAboard is added aboard
                // instead of delivered.
                if (Shops.Paid(sale))
                {
                    // A vessel that cannot be delivered is not sold: the count is put back and
                    // nothing is paid.
                    string lost;
                    if (sale != VesselSale.SkiffAboard && !Vessels.Deliver(me, shop, frigate, out lost))
                    {
                        Vessels.Unsold(shop.Location.Number, before);
                        Show("(" + lost + ")");
                        ShopButtons();
                        return;
                    }
                    if (sale == VesselSale.SkiffAboard) Vessels.AddSkiffAboard(me, shop.Location.Number);
                    Pay(price);
                    bought = true;
                }
                // Frigates and skiffs get the at-the-docks line. Every other kind of sale speaks
                // its own words.
                Show(sale == VesselSale.Frigate || sale == VesselSale.Skiff ? shops.SoldAtDocks(shop, hour) : shops.SaleWords(shop, sale, hour));
                Show(shops.AnythingElse(shop, hour));
                // Yes returns to the menu, and No closes with a farewell.
                YesNo(ShopButtons, () => Close());
            }, () => { Show("No"); ShopButtons(); });
        }

        static void ShowHorse()
        {
            var shop = visit;
            var shops = Plugin.U5.Shops;
            var hour = TownNpc.Hour();
            var price = shops.HorsePrice(shop, Intelligence);
            Show(shops.HorseOffer(shop, hour, price));
            YesNo(() =>
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                if (Gold < price)
                {
                    Show(shops.CannotFeedIt(shop, hour));
                    SetButtons(("Bye", () => Close()));
                    return;
                }
                // Buy runs before Pay, so when the stables cannot supply a horse nothing is
                // charged.
                if (!Horses.Buy(player, out var waits))
                {
                    Show(shops.StablesClosed);
                    SetButtons(("Bye", () => Close()));
                    return;
                }
                Pay(price);
                bought = true;
                Show($"(Thy horse waits {waits}. E to mount it.)");
                SetButtons(("Bye", () => Close()));
            }, () => { Show("No"); SetButtons(("Bye", () => Close())); });
        }

        static void TavernAnythingElse()
        {
            var shops = Plugin.U5.Shops;
            Show(shops.AnythingElseForThee);
            // Yes shows more and rebuilds the menu, which may now include Rumour once something
            // has been bought.
            YesNo(() => { Show(shops.TavernMore(visit, TownNpc.Hour())); ShopButtons(); }, () => Close());
        }

        /// <summary>Names the price and takes it, or puts out whoever cannot pay.</summary>
        static bool Serve(int price)
        {
            var shops = Plugin.U5.Shops;
            // The price is named before the coins are checked, so someone who cannot pay still
            // hears it.
            Show(shops.ThatWillBeText(price, 1, Female));
            if (Gold < price)
            {
                ThrownOut(shops.CantPayText(visit));
                return false;
            }
            Pay(price);
            Show(shops.EnjoyText);
            return true;
        }

        static void Meal()
        {
            // Nothing follows a failed Serve, since ThrownOut has already left only a Bye.
            if (!Serve(Plugin.U5.Shops.MealPrice(visit))) return;
            // A meal comes with barley, dropped at thy feet if it does not fit in the inventory.
            var player = Player.m_localPlayer;
            var barley = ObjectDB.instance?.GetItemPrefab("Barley");
            // If the barley does not fit in the inventory, it is dropped just in front of the
            // player.
            if (player != null && barley != null && !player.GetInventory().AddItem(barley, 1))
                Treasure.DropOnGround(barley, 1, player.transform.position + player.transform.forward);
            bought = true;
            TavernAnythingElse();
        }

        static void Drink()
        {
            var shops = Plugin.U5.Shops;
            // The warning appears only when exactly three rounds have been poured. Yes stops
            // drinking, and No pours anyway with the karma and drunk effects.
            if (rounds == 3)
            {
                Show(shops.EnoughText(visit, Female));
                YesNo(
                    () => { bought = true; TavernAnythingElse(); },
                    () =>
                    {
                        KarmaDeeds.Change(Player.m_localPlayer, -1, "drunk");
                        Horses.Drunk(Shops.DrunkMoves);
                        Pour();
                    });
                return;
            }
            Pour();
        }

        static void Pour()
        {
            var shops = Plugin.U5.Shops;
            // Without a wine list, a round is a flat 1 gp through Serve.
            if (!shops.HasWineList(visit))
            {
                if (!Serve(1)) return;
                rounds++;
                bought = true;
                TavernAnythingElse();
                return;
            }

            Show(shops.WineListText(Female));
            // There is one button per wine, labelled with its name and price, which is also the
            // amount charged.
            var wines = shops.WineListEntries().Select(w => ($"{w.Item1} ({w.Item2})", (Action)(() =>
                {
                    Show(shops.FineWine(Female));
                    // The wine's line is shown before the coins are checked.
                    if (Gold < w.Item2) { ThrownOut(shops.CantPayText(visit)); return; }
                    Pay(w.Item2);
                    rounds++;
                    bought = true;
                    Show(shops.EnjoyText);
                    TavernAnythingElse();
                }))).ToList();
            // None charges nothing and goes back to the anything-else question.
            wines.Add(("None", () => { Show(shops.MeagreStockText(visit, TownNpc.Hour())); TavernAnythingElse(); }));
            SetButtons(wines.ToArray());
        }

        static void Rumour()
        {
            var shops = Plugin.U5.Shops;
            var shop = visit;
            Show(shops.LoreQuestion(Female));
            SetButtons(); // they answer by typing, not by pressing a sentence
            // The typed reply is taken as keywords. An empty reply goes back to the tavern.
            typedAnswer = keywords =>
            {
                if (string.IsNullOrWhiteSpace(keywords)) { TavernAnythingElse(); return; }
                var rumour = shops.FindRumour(keywords.Trim());
                // With no match, Rumour runs again and installs a fresh callback. This works
                // because Say clears the old one before calling it.
                if (rumour == null) { Show(shops.CannotHelpText); Rumour(); return; }
                Show(shops.RumourPrice(shop, TownNpc.Hour(), rumour));
                YesNo(() =>
                {
                    if (Gold < rumour.Price) { ThrownOut(shops.OnlyPayingCustomers(shop, TownNpc.Hour(), Female)); return; }
                    // The surcharge is off here, so a rumour purchase is not passed to Cheat.
                    Pay(rumour.Price, false);
                    Show(shops.RumourAnswer(shop, TownNpc.Hour(), rumour, random));
                    TavernAnythingElse();
                }, () => { Show("No"); TavernAnythingElse(); });
            };
            prompt.text = "You respond";
            field.text = "";
            // The field is shown by hand because session is null and Refresh would hide it.
            field.gameObject.SetActive(true);
            Focus();
        }

    }
}
