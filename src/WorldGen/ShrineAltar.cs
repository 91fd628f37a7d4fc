/*
 * Runs the dialogue at one shrine altar, whose shrine index is read from the network object's
 * stored "u5_shrine" value. Interact hands off to Begin, which resets the visit and picks one of
 * three paths: reading the Codex, yelling the word of power at a ruined shrine, or meditating.
 * Typed answers come back through SetText, which consumes the pending Step and either opens the
 * next text box (virtue, then three mantras, or an offering) or finishes in Meditated or Offer.
 * ShrineRules judges each outcome, and the quest and done counters live in the player's custom
 * data. LateUpdate keeps a nearby fireplace dark while the shrine is ruined.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The altar in the middle of a virtue shrine: one per shrine. Meditation,
    /// offerings, restoring a ruined shrine and reading the Codex all run through
    /// a chain of text boxes.
    /// </summary>
    public class ShrineAltar : MonoBehaviour, Hoverable, Interactable, TextReceiver, ITalker
    {
        private ZNetView nview;

        // TextReceiver is a chain of text boxes here, not a single reply - each
        // box's answer opens the next.
        private enum Step { None, Word, Virtue, Mantra, Offer }
        /// <summary>
        /// The text box whose answer is awaited; Take resets it to None before the answer is
        /// handled, so an extra SetText with no open box does nothing.
        /// </summary>
        private Step step;
        /// <summary>
        /// Set by Begin for a ruined shrine, so Meditated checks restoration instead of the
        /// meditation rules.
        /// </summary>
        private bool restoring;
        /// <summary>
        /// Next Time.time at which LateUpdate refreshes the ruined flag and looks for the fire, so
        /// that work runs at most every two seconds.
        /// </summary>
        private float checkAt;
        private bool ruined;
        private Fireplace altarFire;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // Missing view or ZDO gives -1, which Interact and LateUpdate treat as no shrine.
            shrine = nview?.GetZDO()?.GetInt("u5_shrine", -1) ?? -1;
        }

        private int shrine = -1;
        private string virtue = "";
        private readonly List<string> mantras = new List<string>();
        /// <summary>
        /// Falls back to the ZDO while shrine is still negative, so an index stored after Awake is
        /// still picked up.
        /// </summary>
        private int Index => shrine >= 0 ? shrine : (nview?.GetZDO()?.GetInt("u5_shrine", -1) ?? -1);

        private static ShrineData D => Shrines.Data;
        private bool IsCodex => Index == Shrines.Codex;

        public string GetHoverName()
        {
            int s = Index;
            if (D == null || s < 0) return "Shrine";
            // A ruined shrine reads "A ruined shrine of " plus its virtue name; an intact one
            // reads "The Shrine of " plus the name.
            return s == Shrines.Codex ? "The Shrine of the Codex" : (Shrines.IsRuined(s) ? "A ruined shrine of " : "The Shrine of ") + D.Virtues[s];
        }

        public float GetHoverOffset() => 0f;

        /// <summary>
        /// The action word follows the same three cases as Begin: Read for the Codex, Yell for a
        /// ruined shrine, and Meditate otherwise.
        /// </summary>
        public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsCodex ? "Read" : Shrines.IsRuined(Index) ? "Yell" : "Meditate"));

        public int Location => 0;
        public int Slot => 0;
        public TlkScript Script => null;

        public void EndTalk() { }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key is ignored, and only the local player can start the dialogue.
            if (hold || user != Player.m_localPlayer || D == null || Index < 0)
                return false;
            // user equals Player.m_localPlayer here, so the cast holds.
            Begin((Player)user, Index);
            return true;
        }

        public void Begin(Player me, int i)
        {
            // Clears the per-visit state so mantras or a virtue from an earlier visit cannot count
            // toward this one.
            shrine = i;
            mantras.Clear();
            virtue = "";
            restoring = false;

            if (i == Shrines.Codex)
            {
                ReadCodex(me);
                return;
            }

            if (Shrines.IsRuined(i))
            {
                // The only thing a ruined shrine still understands is its word of power.
                restoring = true;
                Ask(Step.Word, "Yell:");
            }
            else
            {
                // Meditate opens the first text box; Leave closes with nothing further.
                Say(D.Msg(ShrineData.SApproach) + D.Msg(ShrineData.SKneel), ("Meditate", () => Ask(Step.Virtue, D.Msg(ShrineData.SMeditate))), ("Leave", () => { }));
            }
        }

        /// <summary>Open a text box: TextInput needs a frame to open in.</summary>
        private void Ask(Step s, string prompt)
        {
            // Step must be set before the box opens, because SetText dispatches on it.
            step = s;
            // Prompts are flattened for the text box: "Yell:" becomes "Yell".
            StartCoroutine(AskNextFrame(prompt.Replace("\n", " ").Replace(":", "").Trim()));
        }

        private IEnumerator AskNextFrame(string prompt)
        {
            yield return null;
            TextInput.instance?.RequestText(this, prompt, 15);
        }

        // TextReceiver members.

        public string GetText() => "";

        public void SetText(string text)
        {
            Player me = Player.m_localPlayer;
            if (me == null || D == null) return;
            text = (text ?? "").Trim();

            // A case that wants another answer calls Ask, which sets step again; any case that
            // returns without calling Ask ends the chain.
            switch (Take(ref step))
            {
                case Step.Word:
                    // Case-insensitive substring match, so a longer shout that contains the word
                    // still counts; a miss ends the chain.
                    if (text.IndexOf(D.Words[shrine], System.StringComparison.OrdinalIgnoreCase) < 0) me.Message(MessageHud.MessageType.Center, "No effect!");
                    else
                    {
                        me.Message(MessageHud.MessageType.Center, D.Ovl(ShrineData.SWordUttered).Trim());
                        Quake();
                        // Restoration then goes through the same virtue and mantra steps as
                        // meditation, with restoring still true.
                        Ask(Step.Virtue, "Upon what virtue dost thou meditate?");
                    }
                    break;
                case Step.Virtue:
                    // An empty answer quietly ends the dialogue, because step is already None.
                    if (text.Length == 0) break;
                    virtue = text;
                    Ask(Step.Mantra, D.Ovl(ShrineData.SMantra));
                    break;
                case Step.Mantra:
                    if (text.Length == 0) break;
                    mantras.Add(text);
                    // Asks again until three mantras are collected, then judges them.
                    if (mantras.Count < 3) Ask(Step.Mantra, D.Ovl(ShrineData.SMantra));
                    else Meditated(me);
                    break;
                case Step.Offer:
                    Offer(me, text);
                    break;
            }
        }

        private static Step Take(ref Step s) { Step v = s; s = Step.None; return v; }

        private void Meditated(Player me)
        {
            string[] heard = mantras.ToArray();

            if (restoring)
            {
                if (ShrineRules.Restores(D, shrine, virtue, heard))
                {
                    Shrines.Restore(shrine);
                    Quake();
                    Say(D.Ovl(ShrineData.SRestored), ("Bye", () => { }));
                    Plugin.Log.LogInfo("Shrines: " + me.GetPlayerName() + " restored the shrine of " + D.Virtues[shrine]);
                }
                // A failed restoration says nothing and ends the visit.
                return;
            }

            if (!ShrineRules.Focused(D, shrine, virtue, heard))
            {
                Say(D.Msg(ShrineData.SUnfocused), ("Bye", () => { }));
                return;
            }

            Dictionary<string, string> data = me.m_customData;
            // Missing or unparseable counters count as 0.
            int quests = Get(data, "u5_shrine_quests");
            int done = Get(data, "u5_shrine_done");

            // Meditate may change quests through ref, which is written back at once; done is only
            // read here.
            ShrineOutcome outcome = ShrineRules.Meditate(shrine, ref quests, done);
            data["u5_shrine_quests"] = quests.ToString();
            Plugin.Log.LogInfo("Shrines: " + me.GetPlayerName() + " at " + D.Virtues[shrine] + ": " + outcome);

            switch (outcome)
            {
                case ShrineOutcome.Ordained:
                    Say(D.Msg(ShrineData.SOrdained) + D.Msg(ShrineData.SQuest) + D.Quest(shrine) + "\"" + D.Msg(ShrineData.SReturn), ("Bye", () => { }));
                    break;
                case ShrineOutcome.Offering:
                    Ask(Step.Offer, D.Msg(ShrineData.SOffer).Trim() + " (0-9)");
                    break;
                case ShrineOutcome.WellDone:
                    int karma = Karma.Get(data);
                    Bretaheim.Data.Avatar stats = AvatarStats.Mine;
                    // Reward updates karma through ref and changes stats, which are saved before
                    // the karma change is reported.
                    var (wealth, health, reputation) = ShrineRules.Reward(D, shrine, ref karma, stats);
                    stats.Save(data);
                    // The reported change is the updated local karma minus a fresh read of the
                    // stored value.
                    KarmaDeeds.Change(me, karma - Karma.Get(data), "the shrine");
                    Quake();
                    // Each granted reward flag adds its own line to the message.
                    Say(D.Msg(ShrineData.SWellDone) + (wealth ? D.Ovl(ShrineData.SStrength) : "") + (health ? D.Ovl(ShrineData.SDexterity) : "") + (reputation ? D.Ovl(ShrineData.SIntelligence) : ""), ("Bye", () => { }));
                    break;
            }
        }

        private void Offer(Player me, string text)
        {
            // 0 walks away; an offering that cannot be paid asks again.
            if (text.Length == 0 || !char.IsDigit(text[0]) || text[0] == '0')
            {
                me.Message(MessageHud.MessageType.Center, "0 gp");
                return;
            }
            int amount = text[0] - '0';
            int gold = me.GetInventory().CountItems("$item_coins");
            Dictionary<string, string> data = me.m_customData;
            int karma = Karma.Get(data);
            if (!ShrineRules.Offer(amount, gold, ref karma))
            {
                me.Message(MessageHud.MessageType.Center, D.Msg(ShrineData.SNoGold));
                // An unaffordable offering reopens the same box.
                Ask(Step.Offer, D.Msg(ShrineData.SOffer).Trim() + " (0-9)");
                return;
            }
            me.GetInventory().RemoveItem("$item_coins", amount * 100);
            KarmaDeeds.Change(me, karma - Karma.Get(data), "an offering of " + (amount * 100) + " gp");
            Say(D.Ovl(ShrineData.SAlakazam) + "!", ("Bye", () => { }));
        }

        private void ReadCodex(Player me)
        {
            Dictionary<string, string> data = me.m_customData;
            int quests = Get(data, "u5_shrine_quests");
            int done = Get(data, "u5_shrine_done");

            if (!ShrineRules.MayPass(quests))
            {
                Say("\"" + D.Ovl(ShrineData.SNotOnQuest) + D.Ovl(ShrineData.SPassageDenied), ("Bye", () => { }));
                return;
            }

            // k is the virtue read, or negative when there is none; all reports that all eight are
            // done, and the updated done counter is stored.
            int k = ShrineRules.ReadCodex(quests, ref done, out bool all);
            data["u5_shrine_done"] = done.ToString();
            string body = D.Msg(ShrineData.SCodexLies) + "\n\n\"" + D.Ovl(ShrineData.SPassSeeker) + D.Msg(ShrineData.SBookOpen) + D.Msg(ShrineData.SPage)
                + (k < 0 ? D.Msg(ShrineData.SHowDidYou) : "\"" + D.CodexWords(k) + "\"");

            Plugin.Log.LogInfo("Shrines: " + me.GetPlayerName() + " reads the Codex on " + (k < 0 ? "nothing" : D.Virtues[k]) + (all ? " (all eight)" : ""));

            if (!all)
            {
                Say(body, ("Bye", () => { }));
                return;
            }

            // Only the last virtue's reading continues into the closing pages, which start at -1.
            Say(body, ("On", () => { Quake(); FinalPage(-1); }));
        }

        /// <summary>
        /// The closing pages shown once all eight virtues have been read.
        /// </summary>
        private void FinalPage(int k)
        {
            // k = -1 is the opening page; 0 and up are FinalPages entries in runes. Each On button
            // calls k + 1 and the last page gets Bye, so three entries give four pages.
            string text = k < 0 ? D.Msg(ShrineData.SWind) + D.Ovl(ShrineData.SThouDostRead) : ShrineData.Runes(D.Msg(ShrineData.FinalPages[k]));
            if (k + 1 < ShrineData.FinalPages.Length) Say(text, ("On", () => FinalPage(k + 1)));
            else Say(text, ("Bye", () => { }));
        }

        private void Say(string text, params (string, System.Action)[] answers)
        {
            // Carriage returns are dropped and leading or trailing newlines trimmed; the panel
            // title is the hover name.
            TalkPanel.Ask(this, GetHoverName(), text.Replace("\r", "").Trim('\n'), answers);
        }

        private void Quake()
        {
            if (GameCamera.instance)
                GameCamera.instance.AddShake(transform.position, 50f, 2f, false);
        }

        /// <summary>
        /// Missing keys or non-integer values read as 0.
        /// </summary>
        private static int Get(IDictionary<string, string> d, string key)
            => d.TryGetValue(key, out string v) && int.TryParse(v, out int n) ? n : 0;

        private void LateUpdate()
        {
            // The Codex and an altar without an index have no fire to manage.
            if (IsCodex || Index < 0) return;

            if (Time.time >= checkAt)
            {
                checkAt = Time.time + 2f;
                ruined = Shrines.IsRuined(Index);
                if (!altarFire)
                    altarFire = Physics.OverlapSphere(transform.position + Vector3.up, 3f)
                        .Select(c => c.GetComponentInParent<Fireplace>())
                        .FirstOrDefault(f => f);
            }

            // Runs every frame while the shrine is ruined, so the flame is turned off again
            // whenever it comes back on.
            if (ruined && altarFire?.m_enabledObject != null && altarFire.m_enabledObject.activeSelf)
                altarFire.m_enabledObject.SetActive(false);
        }
    }
}
