using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // This world's date, counted from the starting date by the game's network time, so every client
    // that reads the same time sees the same date and moons.
    public static class Calendar
    {
        private static UltimaDate? start;

        /// <summary>
        /// With no game data loaded, this fixed starting date is used instead.
        /// </summary>
        public static UltimaDate Start => start ??= Plugin.U5?.InitialGame is { } g ? new UltimaDate(g.Year, g.Month, g.Day, g.Hour, g.Minute) : new UltimaDate(139, 4, 5, 8, 35);
        public static bool Running => ZNet.instance != null && EnvMan.instance != null;
        /// <summary>
        /// Without a network this reads 0, so the date stays at the start.
        /// </summary>
        public static double Seconds => ZNet.instance is { } ? ZNet.instance.GetTimeSeconds() : 0;
        /// <summary>
        /// A zero or negative day length would break the division, so 1800 s is used in its place.
        /// </summary>
        public static double DayLength => EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1800;
        /// <summary>
        /// With no world running, this gives the start date at noon.
        /// </summary>
        public static UltimaDate Now => Running ? UltimaCalendar.At(Start, Seconds, DayLength) : Start.WithTime(12, 0);

        public static int Hour => Now.Hour;
        public static int Minute => Now.Minute;
        public static long WorldDay => Running ? UltimaCalendar.WorldDay(Seconds, DayLength) : 0;

        private static Moons moons;
        public static Moons Moons => moons ??= Moons.Of(Plugin.U5.Ovl);

        public static double SecondsUntil(int hour) => UltimaCalendar.NextHour(Seconds, DayLength, hour) - Seconds;

        public static string Describe()
        {
            var d = Now;
            // WorldDay counts from 0, so the first day shows as day 1.
            return $"It is {d.TimeText} on {d.DateText} (day {WorldDay + 1} of this world). {Moons.Describe(d)}.";
        }
    }

    // One value for all the players: the game keeps these in the world save and sends them to every
    // client, so a key set by one player is read by the next one to walk in.
    public static class WorldKeys
    {
        public static string Get(string name) =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(name, out var v) ? v : null;

        public static void Set(string name, string value)
        {
            if (ZoneSystem.instance == null) return;
            // The key and its value are stored as one "name value" string; an empty value stores
            // the bare name.
            ZoneSystem.instance.SetGlobalKey(string.IsNullOrEmpty(value) ? name : name + " " + value);
        }
    }
}
