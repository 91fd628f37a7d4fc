using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    /// <summary>
    /// Karma: 0–99, starting at 50, stored as a string under <see cref="Key"/>, with the deltas the game applies.
    /// </summary>
    public static class Karma
    {
        public const string Key = "u5_karma";
        public const int Start = 50, Max = 99;

        /// <summary>Attacking a townsperson, and murder.</summary>
        public const int AttackTownsperson = -5, Murder = -5;
        /// <summary>Opening a chest in a town.</summary>
        public const int OpenTownChest = -2;
        /// <summary>Picking crops.</summary>
        public const int PickCrops = -1;
        /// <summary>Giving to a beggar, and the bonus when the last coin is given.</summary>
        public const int Charity = 1, CharityLastCoin = 2;
        /// <summary>Freeing a prisoner.</summary>
        public const int FreePrisoner = 2;
        public const int CannonHit = -5;
        public const int Drunk = -1;
        public const int GiveUpMantra = -5;
        /// <summary>The Ankh's bonus.</summary>
        public const int AnkhBonus = 10;

        /// <summary>
        /// Only locations 1–32 count as settlements. The dungeons, 33–40, do not.
        /// </summary>
        public static bool IsSettlement(int location) => location >= 1 && location <= 32;

        /// <summary>100 game minutes, in seconds.</summary>
        public static double CharityInterval(double secondsPerUltimaMinute) => 100.0 * secondsPerUltimaMinute;

        /// <summary>No karma for a gift within the interval since the last one; giving away the last coin
        /// adds the bonus.</summary>
        public static int ForCharity(double now, double lastAt, double interval, int goldLeft)
        {
            // A negative lastAt means no earlier gift, so that gift always counts.
            if (lastAt >= 0 && now - lastAt < interval) return 0;
            // Giving away the last coin gives 1 + 2 = 3.
            return goldLeft == 0 ? Charity + CharityLastCoin : Charity;
        }

        /// <summary>Whether the NPC's type is a beggar.</summary>
        public static bool IsBeggar(SettlementNpc npc) => npc != null && (npc.Type & 0xFC) == 108;

        public static int Clamp(int k) => Math.Max(0, Math.Min(Max, k));

        /// <summary>The Ankh: +10 then clamp to 99.</summary>
        public static int WithAnkh(int karma, bool ankh) => ankh ? Clamp(karma + AnkhBonus) : Clamp(karma);

        /// <summary>The stored karma, or the start value when it is missing or unreadable.</summary>
        public static int Get(IDictionary<string, string> data)
        {
            // Values outside 0–99 are clamped when read. Text that is not a number gives 50.
            return data != null && data.TryGetValue(Key, out string s) && int.TryParse(s, out int k) ? Clamp(k) : Start;
        }

        public static void Set(IDictionary<string, string> data, int karma)
        {
            // When data is null, nothing is stored.
            if (data != null) data[Key] = Clamp(karma).ToString();
        }

        /// <summary>Returns the value after clamping.</summary>
        public static int Add(IDictionary<string, string> data, int delta)
        {
            int k = Clamp(Get(data) + delta);
            Set(data, k);
            return k;
        }
    }
}
