using System;
using System.Runtime.CompilerServices;

namespace Bretaheim.Data
{
    /// <summary>
    /// The shrine rules: plea matching, meditation state, rewards,
    /// offerings and the codex.
    /// </summary>
    public static class ShrineRules
    {
        public const string QuestsKey = "u5_shrine_quests";
        public const string DoneKey = "u5_shrine_done";
        public const int WellDoneKarma = 3;
        public const int HumilityKarma = 3;
        public const int MaxStat = 30;

        static bool Holds(string line, string word)
        {
            return !string.IsNullOrEmpty(line)
                && line.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The stem in the virtue plea and the shrine's mantra word in each of
        /// the three mantras.
        /// </summary>
        public static bool Focused(ShrineData d, int shrine, string virtue, string[] mantras)
        {
            // The plea result is held while the mantras are still checked, so all three mantras
            // must contain the word even when the plea already failed.
            bool ok = Holds(virtue, d.Stem[shrine]);
            // Fewer than three mantras, or none, fails outright; entries past the third are
            // ignored.
            if (mantras == null || mantras.Length < 3)
            {
                return false;
            }
            for (int i = 0; i < 3; i++)
            {
                if (!Holds(mantras[i], d.MantraWords[shrine]))
                {
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// The virtue in the virtue plea and the shrine's mantra word in each
        /// of the three mantras.
        /// </summary>
        public static bool Restores(ShrineData d, int shrine, string virtue, string[] mantras)
        {
            bool ok = Holds(virtue, d.Virtues[shrine]);
            if (mantras == null || mantras.Length < 3)
            {
                return false;
            }
            for (int i = 0; i < 3; i++)
            {
                if (!Holds(mantras[i], d.MantraWords[shrine]))
                {
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>
        /// Marks the first open quest done; final is set once all eight are done.
        /// </summary>
        public static int ReadCodex(int quests, ref int done, out bool final)
        {
            final = false;
            // Only the lowest set quest bit is closed per reading; with quests 0b0110 the call
            // marks bit 1 and returns 1.
            for (int n = 0; n < 8; n++)
            {
                if ((quests & (1 << n)) != 0)
                {
                    done = done | (1 << n);
                    // Only the low eight bits count toward final, so bits above the eighth never
                    // block or grant it.
                    final = (done & 0xFF) == 0xFF;
                    return n;
                }
            }
            // No open quest leaves done and final untouched and returns -1.
            return -1;
        }

        /// <summary>Ordained, offering, or done and left.</summary>
        public static ShrineOutcome Meditate(int shrine, ref int quests, int done)
        {
            // shrine must be 0 to 7 so the bit lands inside the eight quest flags.
            int bit = 1 << shrine;
            // A shrine never completed opens its quest; completion is recorded elsewhere, so the
            // quest bit is not cleared here.
            if ((done & bit) == 0)
            {
                quests |= bit;
                return ShrineOutcome.Ordained;
            }
            if ((quests & bit) == 0)
            {
                return ShrineOutcome.Offering;
            }
            // Closing the quest bit means the next visit falls through to an offering.
            quests &= ~bit;
            return ShrineOutcome.WellDone;
        }

        /// <summary>Reward stats, capped at 30 each. Returns raised flags.</summary>
        public static (bool str, bool dex, bool intl) Reward(
            ShrineData d, int shrine, ref int karma, Avatar a)
        {
            // Karma is capped at 99 after each addition, so the humility bonus cannot push it past
            // the cap either.
            karma = Math.Min(Karma.Max, karma + WellDoneKarma);
            bool raiseStr = d.Str[shrine];
            bool raiseDex = d.Dex[shrine];
            bool raiseInt = d.Int[shrine];
            if (raiseStr) a.Strength = Math.Min(MaxStat, a.Strength + 1);
            if (raiseDex) a.Dexterity = Math.Min(MaxStat, a.Dexterity + 1);
            if (raiseInt) a.Intelligence = Math.Min(MaxStat, a.Intelligence + 1);
            // Shrine 7 gets a second karma bonus on top of the well-done one, 6 in all before the
            // cap.
            if (shrine == ShrineData.Humility)
            {
                karma = Math.Min(Karma.Max, karma + HumilityKarma);
            }
            return (raiseStr, raiseDex, raiseInt);
        }

        /// <summary>Offering of n hundreds: karma + n, false if too poor.</summary>
        public static bool Offer(int hundreds, int gold, ref int karma)
        {
            // For 3 hundreds and 250 gold the check 300 > 250 refuses the offering and leaves
            // karma unchanged; gold itself is not taken here.
            if (hundreds * 100 > gold)
            {
                return false;
            }
            karma = Math.Min(Karma.Max, karma + hundreds);
            return true;
        }

        /// <summary>Ordained gate: any open quest lets the party pass.</summary>
        public static bool MayPass(int quests) => quests != 0;
    }
}
