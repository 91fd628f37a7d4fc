using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// The conversation's view of the game world. Per-player state lives in
    /// the player's custom data, so it travels with the player.
    /// </summary>
    public class PlayerTalkWorld : ITalkWorld
    {
        private const string CharityKey = "u5_charity_at";

        private readonly ITalker npc;
        private readonly System.Random random = new System.Random();

        public PlayerTalkWorld(ITalker npc)
        {
            this.npc = npc;
        }

        private static Player Me => Player.m_localPlayer;

        public string AvatarName => Me?.GetPlayerName() ?? "Avatar";

        /// <summary>
        /// Only players within 32 units of the villager count as party.
        /// </summary>
        public IEnumerable<string> PartyNames =>
            Player.GetAllPlayers()
                  .Where(p => p != null && Vector3.Distance(p.transform.position,
                                                            this.npc.transform.position) < 32)
                  .Select(p => p.GetPlayerName());

        // One key per villager, stored on the player.
        private string MetKey =>
            $"u5_met_{this.npc.Location}_{this.npc.Slot}";

        public bool Met
        {
            get => Me != null && Me.m_customData.ContainsKey(this.MetKey);
            set
            {
                // Met can only be set, never cleared, by this setter.
                if (Me != null && value) Me.m_customData[this.MetKey] = "1";
            }
        }

        // A new value is written back as a change over what the player's
        // deeds already give, so changes made elsewhere are kept.
        public int Karma
        {
            get => Me != null ? KarmaDeeds.Of(Me) : Bretaheim.Data.Karma.Start;
            set
            {
                if (Me == null) return;
                int now = Bretaheim.Data.Karma.Get(Me.m_customData);
                // The stored value counts deeds too, so the conversation's change is added as the
                // difference between the new value and what the deeds give now. Example: stored
                // 40, deeds give 45, conversation sets 48: 40 + 48 - 45 = 43 is written.
                value = now + value - KarmaDeeds.Of(Me);
                Bretaheim.Data.Karma.Set(Me.m_customData, value);
                // Only a real change is logged; the logged value is clamped, while the stored one
                // is whatever Set keeps.
                if (value != now)
                    Plugin.Log.LogInfo($"Karma {now} -> {Bretaheim.Data.Karma.Clamp(value)} (conversation)");
            }
        }

        public int Gold => Me?.GetInventory().CountItems("$item_coins") ?? 0;

        public void TakeGold(int amount)
        {
            if (Me == null) return;
            Me.GetInventory().RemoveItem("$item_coins", amount);

            // Gold given to a beggar counts as charity, at most once per
            // interval of game time scaled by the length of the day.
            Bretaheim.Data.Location loc = Plugin.U5.Location(this.npc.Location);
            // Slot 0 and an unknown location give no villager, so nothing counts as charity;
            // without a network instance there is no game time to measure the interval by.
            if (!Bretaheim.Data.Karma.IsBeggar(loc != null && this.npc.Slot > 0
                    ? Plugin.U5.NpcsOf(loc)[this.npc.Slot] : null)
                || ZNet.instance == null)
                return;
            double now = ZNet.instance.GetTimeSeconds();
            // A missing or unreadable saved time reads as -1, meaning no charity given yet. The
            // invariant culture keeps the decimal point readable on any system locale.
            double last = Me.m_customData.TryGetValue(CharityKey, out string saved)
                       && double.TryParse(saved, System.Globalization.NumberStyles.Float,
                                          System.Globalization.CultureInfo.InvariantCulture, out double s)
                ? s : -1;
            // The game's day length scales the interval; 1800 seconds is used when the environment
            // is not up yet. Dividing by 1440 gives the seconds per game minute, 1.25 for a
            // 1800-second day.
            double daySec = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800L;
            // Gold is read after the coins were taken, so the remaining purse is passed.
            int due = Bretaheim.Data.Karma.ForCharity(now, last,
                          Bretaheim.Data.Karma.CharityInterval(daySec / Core.UltimaDate.MinutesPerDay), Gold);
            if (due == 0) return;
            // The time is saved only when charity counts, so a refused gift does not restart the
            // interval.
            Me.m_customData[CharityKey] = now.ToString(System.Globalization.CultureInfo.InvariantCulture);
            KarmaDeeds.Change(Me, due, "charity");
        }

        public void Give(int item)
        {
            if (Me == null) return;
            // The gift is handed over as a loot table.
            string key = Treasure.Give(Me.GetInventory(),
                Bretaheim.Data.LootTables.Gift(item), Me.transform.position);
            // An empty key means the loot table gave nothing, so only a warning is logged.
            if (key.Length > 0)
                Me.Message(MessageHud.MessageType.TopLeft, key);
            else
                Plugin.Log.LogWarning($"Talk: gift {item:x2} is no item");
        }

        public bool Join() => false;

        public void Alarm()
        {
            Me?.Message(MessageHud.MessageType.Center, "The guards are called!");
        }

        // A fair coin toss.
        public bool Coin() => this.random.Next(2) == 0;
    }
}
