using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    /// <summary>
    /// Eating in Britannia: a ration at six, noon and six; at every new hour without one, starving.
    /// The hour last handled is stored as a string under <see cref="Key"/>.
    /// </summary>
    public static class Rations
    {
        public const string Key = "u5_rations_hour";

        /// <summary>True once for each hour (hours since day zero): the hour is stored, so the same hour is not new again.</summary>
        public static bool NewHour(IDictionary<string, string> data, long hour)
        {
            if (data.TryGetValue(Key, out string s) && long.TryParse(s, out long last) && last == hour) return false;
            data[Key] = hour.ToString();
            return true;
        }

        /// <summary>The hit points an hour of starving takes: 1 to 3.</summary>
        public static int StarvingDamage(Random rnd) => rnd.Next(1, 4);

        public static bool Mealtime(int hour) => hour == 6 || hour == 12 || hour == 18;
    }
}
