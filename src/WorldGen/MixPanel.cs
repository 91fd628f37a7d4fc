/*
 * Runs the spell-mixing panel for the local player. Open first checks that the pouch holds at
 * least one reagent, builds the UI once, shows it and blocks game input. Circle, spell and reagent
 * clicks change shared statics (the circle shown, the chosen spell index and a byte of reagent
 * marks), and each click calls Refresh, which redraws every label from those values and the pouch
 * counts. Mix spends the marked reagents, adds the spell only when Magic.Mixes accepts the marks,
 * saves the pouch, and on a wrong mix closes the panel and calls Treasure.Spring. A Harmony prefix
 * on Menu.Update hands Escape to the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Bretaheim.Data;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The spell builder. A panel with eight circles, their spells, and the reagents: tick the
    /// reagents, mix, and if the combination is the spell's own recipe the spell is kept — if it
    /// is not, the reagents are spent and something springs on the mixer instead.
    /// </summary>
    public static class MixPanel
    {
        private static GameObject panel;
        private static Text title, info, countText;
        /// <summary>
        /// Filled once by Build in layout order; each list's index is the circle number minus one,
        /// the spell's place within its circle, or the reagent number.
        /// </summary>
        private static readonly List<GameObject> spellButtons = new List<GameObject>();
        private static readonly List<GameObject> circleButtons = new List<GameObject>();
        private static readonly List<GameObject> reagentButtons = new List<GameObject>();

        /// <summary>
        /// circle runs 1 to 8; spell is a Spells.Table index, or -1 before one is chosen; count is
        /// how many to mix at once.
        /// </summary>
        private static int circle = 1, spell = -1, count = 1;
        /// <summary>
        /// One bit per reagent, reagent r at 0x80 &gt;&gt; r, the same layout as Spell.Recipe,
        /// which ChooseSpell copies straight in.
        /// </summary>
        private static byte marks;

        /// <summary>
        /// Text-table indices read through S; the call sites note what each says.
        /// </summary>
        private const int SNoReagents = 36760;
        private const int SForWhat = 36780;
        private const int SMixing = 36848;
        private const int SDone = 36860;
        private const int SNothingToMix = 36868;
        private const int SInsufficient = 36734;
        private const int SHowMuch = 36722;

        /// <summary>
        /// Also false before the first Build, while panel is still null.
        /// </summary>
        public static bool IsOpen => panel != null && panel.activeSelf;

        public static void Install(Harmony harmony)
        {
            // If the method is not found, nothing is patched and Escape goes to the menu as usual.
            MethodInfo menuUpdate = AccessTools.Method(typeof(Menu), "Update");
            if (menuUpdate != null)
                harmony.Patch(menuUpdate, prefix: new HarmonyMethod(typeof(MixPanel), nameof(MenuUpdate_Prefix)));
        }

        /// <summary>Escape closes the panel. While the panel is open the menu does not run, so Escape is not taken for it as well.</summary>
        private static bool MenuUpdate_Prefix()
        {
            // Returning true lets Menu.Update run normally; returning false skips it for as long
            // as the panel is open.
            if (!IsOpen) return true;
            // An Escape on the very frame Open ran is ignored, so the panel is not closed on the
            // frame it appears.
            if (ZInput.GetKeyDown(KeyCode.Escape) && Time.frameCount != openedFrame) Close();
            return false;
        }
        private static int openedFrame;

        private static DataOvl Ovl => Plugin.U5.Ovl;
        private static string S(int dg) => Ovl.CStr(dg).Replace("\n", " ").Trim();

        /// <summary>
        /// Reagent numbers outside 0 to 7 count as none held.
        /// </summary>
        private static int Held(Player me, int reagent) => reagent >= 0 && reagent < 8 ? PouchPanel.Of(me).Reagents[reagent] : 0;

        // ----- Shown -----

        public static void Open(Player me)
        {
            // With all eight counts at zero the player gets a message and no panel is built.
            if (Enumerable.Range(0, 8).All(r => Held(me, r) == 0))
            {
                me.Message(MessageHud.MessageType.Center, S(SNoReagents));   // “no reagents”
                return;
            }
            // Build fails while the GUI root is missing; Open then does nothing further.
            if (!Build()) return;
            panel.SetActive(true);
            openedFrame = Time.frameCount;
            // Paired with BlockInput(false) in Close.
            GUIManager.BlockInput(true);
            info.text = S(SForWhat);   // “for what”
            Refresh();
        }

        public static void Close()
        {
            // The guard keeps BlockInput(false) from running when the panel is not showing.
            if (!IsOpen) return;
            panel.SetActive(false);
            GUIManager.BlockInput(false);
        }

        private static Player Me => Player.m_localPlayer;

        private static void Refresh()
        {
            Player me = Me;
            if (me == null || panel == null) return;

            Spell[] table = Spells.Table;
            for (int i = 0; i < circleButtons.Count; i++)
                circleButtons[i].GetComponentInChildren<Text>().text =
                    (i + 1 == circle ? "<color=orange>" : "") + Roman(i + 1) + (i + 1 == circle ? "</color>" : "");

            for (int i = 0; i < spellButtons.Count; i++)
            {
                // Spells are grouped six to a circle: circle 3, button 4 gives (3 − 1) × 6 + 4 =
                // 16.
                Spell s = table[(circle - 1) * 6 + i];
                // Spells the pouch cannot make even once are drawn grey.
                bool Mixable = Magic.MostToMix(s.Recipe, r => Held(me, r)) > 0;
                string text = s.Words;
                if (s.Index == spell) text = "<color=orange>" + text + "</color>";
                else if (!Mixable) text = "<color=#9a9a9a>" + text + "</color>";
                spellButtons[i].GetComponentInChildren<Text>().text = text;
            }

            for (int i = 0; i < reagentButtons.Count; i++)
            {
                // Reagent 0 tests 0x80 and reagent 7 tests 0x01.
                bool Marked = (marks & (0x80 >> i)) != 0;
                reagentButtons[i].GetComponentInChildren<Text>().text =
                    (Marked ? "<color=orange>[x] " : "[  ] ") + Ovl.ReagentName(i) + " (" + Held(me, i) + ")" +
                    (Marked ? "</color>" : "");
            }

            int most = Magic.MostToMix(marks, r => Held(me, r));
            // Keeps count between 1 and what the marked reagents allow: with most = 5, a count of
            // 99 becomes 5; with most = 0 it stays 1.
            count = Mathf.Clamp(count, 1, Math.Max(1, most));
            countText.text = S(SHowMuch) + " " + count;   // “how many”

            title.text = spell >= 0 ? "Mix " + table[spell].Words : "Mix";
        }

        private static void ChooseSpell(int s)
        {
            spell = s;
            // Choosing a spell pre-marks its own recipe, so mixing at once comes out right;
            // toggling any mark afterwards changes the outcome Magic.Mixes decides.
            marks = Spells.Table[s].Recipe;
            count = 1;
            IEnumerable<string> reagents = Spells.Table[s].Reagents.Select(r => Ovl.ReagentName(r));
            info.text = Spells.Table[s].Words + ": " + string.Join(", ", reagents) + ". " + Mixed(s);
            Refresh();
        }

        private static string Mixed(int s)
        {
            Player me = Me;
            // The count already mixed, read from the pouch, or 0 with no local player.
            int have = me != null ? PouchPanel.Of(me).SpellCount(s) : 0;
            return have > 0 ? $"(Thou hast {have} mixed.)" : "";
        }

        /// <summary>Mixes the chosen spell from the marked reagents, beside a fire; the marks decide whether it comes out right (<see cref="Magic.Mixes"/>).</summary>
        private static void Mix()
        {
            Player me = Me;
            if (me == null) return;
            if (spell < 0) { info.text = S(SForWhat); return; }   // “for what is the spell to be mixed?”
            if (marks == 0) { info.text = S(SNothingToMix); return; }   // “select reagents”

            // The reagent check comes before the fire check, so a shortfall is reported even away
            // from a fire.
            if (Magic.MostToMix(marks, r => Held(me, r)) < count) { info.text = S(SInsufficient); return; }  // “not enough reagents”
            // Away from a fire the panel just closes; nothing has been spent yet.
            if (!Spells.NearFire(me.transform.position)) { Close(); return; }   // only beside a fire

            Pouch pouch = PouchPanel.Of(me);
            // Reagents are taken before the outcome is known, so a wrong mix spends them too,
            // count of each marked reagent.
            foreach (int r in Magic.ReagentsOf(marks)) pouch.TakeReagent(r, count);

            Spell wanted = Spells.Table[spell];
            bool right = Magic.Mixes(wanted, marks);
            if (right) pouch.AddSpell(spell, count);
            // Saved on both outcomes, since the reagents are gone either way.
            PouchPanel.Save(me, pouch);

            // A wrong mix closes the panel before the springing, so the player is not left behind
            // an open panel.
            if (!right)
            {
                // Wrong marks — something else comes of it.
                Plugin.Log.LogInfo($"{me.GetPlayerName()} mixes {wanted.Words} wrongly (0x{marks:x2}, not 0x{wanted.Recipe:x2})");
                Close();
                me.Message(MessageHud.MessageType.Center, S(SMixing));   // “Thou art mixing.”
                Treasure.Spring(me, me.transform.position, false);
                return;
            }

            SpellStatus.Fx("vfx_bowl_AddItem", me.transform.position, 3f);
            info.text = S(SMixing) + " " + S(SDone) + " " + Mixed(spell);   // “mixing … done.”
            Plugin.Log.LogInfo($"{me.GetPlayerName()} mixes {count} {wanted.Words}");
            // Redraws the reagent counts and greyed spells now that the pouch has changed.
            Refresh();
        }

        /// <summary>A spell chosen at the keyboard, mixed the given number of times at once.</summary>
        public static bool Choose(int s, int n)
        {
            // Out-of-range spell numbers are refused; n below 1 becomes 1.
            if (!IsOpen || s < 0 || s >= Spells.Table.Length) return false;
            ChooseSpell(s);
            // Set after ChooseSpell's Refresh, so it is not clamped; Mix reports too few reagents
            // when n is more than the pouch allows.
            count = Math.Max(1, n);
            Mix();
            return true;
        }

        // ----- The panel, built on demand -----

        private static string Roman(int n) => new[] { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII" }[n];

        private static bool Build()
        {
            // Built once; later calls to Open reuse the same objects and lists.
            if (panel != null) return true;
            GameObject root = GUIManager.CustomGUIFront;
            if (root == null) return false;
            GUIManager gui = GUIManager.Instance;

            panel = gui.CreateWoodpanel(root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0f, -40f), 760f, 560f, false);

            title = gui.CreateText("Mix", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -30f), gui.AveriaSerifBold, 26, gui.ValheimOrange, true, Color.black, 700f, 40f, false)
                .GetComponent<Text>();
            title.alignment = TextAnchor.MiddleCenter;

            // The circles — one row of eight
            for (int c = 1; c <= 8; c++)
            {
                // A fresh copy per pass, so each button's lambda keeps its own circle number
                // rather than the loop variable.
                int cc = c;
                GameObject b = gui.CreateButton(Roman(c), panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2((c - 4.5f) * 82f, -80f), 76f, 32f);
                b.GetComponent<Button>().onClick.AddListener(() => { circle = cc; Refresh(); });
                circleButtons.Add(b);
            }

            // Their six spells — two rows of three
            for (int i = 0; i < 6; i++)
            {
                int ii = i;
                GameObject b = gui.CreateButton("", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2((i % 3 - 1) * 232f, -130f - (i / 3) * 42f), 222f, 36f);
                b.GetComponent<Button>().onClick.AddListener(() => ChooseSpell((circle - 1) * 6 + ii));
                spellButtons.Add(b);
            }

            // The eight marks, tickable, and how many of each the pouch happens to hold
            for (int i = 0; i < 8; i++)
            {
                int rr = i;
                GameObject b = gui.CreateButton("", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2((i % 2 - 0.5f) * 340f, -240f - (i / 2) * 40f), 330f, 34f);
                // XOR toggles just this reagent's bit, leaving the other marks as they are.
                b.GetComponent<Button>().onClick.AddListener(() => { marks ^= (byte)(0x80 >> rr); Refresh(); });
                reagentButtons.Add(b);
            }

            info = gui.CreateText("", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 150f), gui.AveriaSerifBold, 17, Color.white, true, Color.black, 700f, 60f, false)
                .GetComponent<Text>();
            info.alignment = TextAnchor.MiddleCenter;

            // How many — and the mix
            countText = gui.CreateText("", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(-170f, 90f), gui.AveriaSerifBold, 18, gui.ValheimOrange, true, Color.black, 180f, 34f, false)
                .GetComponent<Text>();
            countText.alignment = TextAnchor.MiddleRight;
            gui.CreateButton("−", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-50f, 90f), 40f, 34f)
                .GetComponent<Button>().onClick.AddListener(() => { count--; Refresh(); });
            gui.CreateButton("+", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 90f), 40f, 34f)
                .GetComponent<Button>().onClick.AddListener(() => { count++; Refresh(); });
            gui.CreateButton("All", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(60f, 90f), 60f, 34f)
                .GetComponent<Button>().onClick.AddListener(() => { count = 99; Refresh(); });   // Refresh() clamps it to what will fit

            gui.CreateButton("Mix", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-90f, 35f), 160f, 38f)
                .GetComponent<Button>().onClick.AddListener(Mix);
            gui.CreateButton("Close", panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(90f, 35f), 160f, 38f)
                .GetComponent<Button>().onClick.AddListener(Close);

            // Built hidden; Open shows it.
            panel.SetActive(false);
            return true;
        }
    }
}
