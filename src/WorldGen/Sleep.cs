/*
 * Changes sleeping through Harmony patches on Game.UpdateSleeping, Game.Start and
 * Player.SetSleeping. On the server, the UpdateSleeping prefix starts a camp sleep for the fewest
 * hours stored on the characters' ZDOs, and the postfix lets everyone sleep eight hours by day.
 * When sleep begins, the postfix rolls for an ambush that stops the time skip and sends WakeRpc to
 * every client. On each client, Wake gets the local player out of bed and marks the ambush, and
 * the SetSleeping prefix decides whether waking goes the vanilla way. wasSleeping is server state;
 * ambushed and asleepAt are local-player state.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    /// <summary>
    /// Sleeping: the whole camp sleeps for the shortest of its members' chosen hours,
    /// everyone may nap by day, a camp may be ambushed, and waking early skips the
    /// vanilla wake-up.
    /// </summary>
    public static class Sleep
    {
        private const string WakeRpc = "U5_Wake";
        private const float DayHours = 8f;
        private const float AmbushChance = 0.25f;
        /// <summary>
        /// Radius passed to Camp.Near when picking beds for an ambush.
        /// </summary>
        private const float CampNear = 6f;
        private const float AmbushFrom = 10f;
        private const float AmbushTo = 18f;
        /// <summary>
        /// Inclusive hour range, from TownNpc.Hour, for a vanilla morning wake.
        /// </summary>
        private const int MorningFrom = 5;
        private const int MorningTo = 11;
        private const float GoodNight = 6f;
        /// <summary>
        /// Message ids looked up through Plugin.U5.Ovl.CStr on lying down and on an ambush.
        /// </summary>
        private const int SZzz = 16852;
        private const int SAmbushed = 16864;
        private const string HoursKey = "u5_sleep_hours";

        private static readonly System.Random random = new System.Random();
        /// <summary>
        /// Previous sleeping state, so the ambush roll happens only when sleep begins.
        /// </summary>
        private static bool wasSleeping;
        private static bool ambushed;
        /// <summary>
        /// Time sleep began; -1 means none recorded, which counts as zero hours slept.
        /// </summary>
        private static double asleepAt = -1;

        public static void Install(Harmony harmony)
        {
            // Each patch is applied only if its method is found; a missing one is skipped without
            // error.
            var update = AccessTools.Method(typeof(Game), "UpdateSleeping");
            if (update != null)
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(Sleep), nameof(UpdateSleeping_Prefix)),
                    postfix: new HarmonyMethod(typeof(Sleep), nameof(UpdateSleeping_Postfix)));

            var start = AccessTools.Method(typeof(Game), "Start");
            if (start != null)
                harmony.Patch(start,
                    postfix: new HarmonyMethod(typeof(Sleep), nameof(GameStart_Postfix)));

            var set = AccessTools.Method(typeof(Player), "SetSleeping");
            if (set != null)
                harmony.Patch(set, prefix: new HarmonyMethod(typeof(Sleep), nameof(SetSleeping_Prefix)));
        }

        private static void GameStart_Postfix()
        {
            ZRoutedRpc.instance?.Register(WakeRpc, new Action<long>(_ => Wake()));
        }

        /// <summary>How long the camp is to sleep.</summary>
        public static void SetHours(Player p, int hours)
        {
            // Stored on the player's ZDO so the server can read it.
            p?.GetComponent<ZNetView>()?.GetZDO()?.Set(HoursKey, hours);
        }

        public static void LieDown(Player p, Transform spot, GameObject bed)
        {
            // Only a LeanTo keeps previously set hours; any other bed resets them to 0, so it
            // never meets the camp rule.
            if (bed == null || bed.GetComponent<LeanTo>() == null)
                SetHours(p, 0);
            p.AttachStart(spot, bed, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
            p.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(SZzz).Trim());
        }

        /// <summary>
        /// Once everybody lies in bed with a chosen number of hours, the camp sleeps
        /// for the shortest of them.
        /// </summary>
        private static bool UpdateSleeping_Prefix(Game __instance)
        {
            // Only the server runs the camp rule; elsewhere vanilla runs unchanged.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Britannia.Active == null || EnvMan.instance == null)
                return true;

            Traverse game = Traverse.Create(__instance);
            bool anySleeping = game.Field("m_sleeping").GetValue<bool>();
            if (anySleeping || EnvMan.instance.IsTimeSkipping())
                return true;
            var all = ZNet.instance.GetAllCharacterZDOS();
            if (all.Count == 0)
                return true;
            // Every character must be in bed with hours above zero; otherwise vanilla handles the
            // sleep.
            if (!System.Linq.Enumerable.All(all, z => z.GetBool(ZDOVars.s_inBed, false) && z.GetInt(HoursKey, 0) > 0))
                return true;
            // A ten-second cooldown after the last sleep, in line with the day-sleep check in the
            // postfix.
            if (ZNet.instance.GetTimeSeconds() - game.Field("m_lastSleepTime").GetValue<double>() < 10.0)
                return true;

            // Beds set to 8, 4 and 6 hours make the camp sleep 4.
            int hours = System.Linq.Enumerable.Min(all, z => z.GetInt(HoursKey, 0));

            Pass(EnvMan.instance, hours);
            game.Field("m_sleeping").SetValue(true);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "SleepStart");
            Plugin.Log.LogInfo("The camp sleeps " + hours + " hour" + (hours == 1 ? "" : "s"));
            // Returning false skips vanilla UpdateSleeping for this call.
            return false;
        }

        private static void Pass(EnvMan env, float hours)
        {
            double now = ZNet.instance.GetTimeSeconds();
            // Game hours become seconds of the day cycle: with 1800 s per day, 4 hours adds 300 s.
            double until = now + env.m_dayLengthSec * hours / 24.0;
            var t = Traverse.Create(env);
            t.Field("m_skipTime").SetValue(true);
            t.Field("m_skipToTime").SetValue(until);
            // The skip speed is the span divided by 12: 300 s gives 25.
            t.Field("m_timeSkipSpeed").SetValue((until - now) / 12.0);
        }

        /// <summary>
        /// Lets everybody sleep by day for eight hours, and rolls for an ambush once,
        /// at the start of each sleep.
        /// </summary>
        private static void UpdateSleeping_Postfix(Game __instance)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Britannia.Active == null || EnvMan.instance == null)
                return;
            Traverse game = Traverse.Create(__instance);
            bool anySleeping = game.Field("m_sleeping").GetValue<bool>();
            EnvMan env = EnvMan.instance;
            // Outside afternoon and night, with everyone trying to sleep and the ten-second
            // cooldown passed.
            if (!anySleeping && !env.IsTimeSkipping()
                && !EnvMan.IsAfternoon() && !EnvMan.IsNight()
                && game.Method("EverybodyIsTryingToSleep").GetValue<bool>()
                && ZNet.instance.GetTimeSeconds() - game.Field("m_lastSleepTime").GetValue<double>() >= 10.0)
            {
                Pass(env, DayHours);
                game.Field("m_sleeping").SetValue(true);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "SleepStart");
                // Marked so the ambush roll below happens in this same call.
                anySleeping = true;
                Plugin.Log.LogInfo("Everyone sleeps by day: eight hours pass");
            }

            if (anySleeping && !wasSleeping)
                Ambush(env);
            wasSleeping = anySleeping;
        }

        /// <summary>
        /// Sometimes the sleeping camp is attacked: the skip ends, everyone is woken
        /// and an encounter is spawned near the first bed.
        /// </summary>
        private static void Ambush(EnvMan env)
        {
            var beds = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(ZNet.instance.GetAllCharacterZDOS(), z => z.GetBool(ZDOVars.s_inBed, false) && Camp.Near(z.GetPosition(), CampNear)));
            // No camp beds, or a roll at or above 0.25, means no ambush.
            if (beds.Count == 0 || random.NextDouble() >= AmbushChance)
                return;

            Vector3 point = beds[0].GetPosition();
            // Stopping the skip and sending WakeRpc to all (target 0) ends the sleep for everyone.
            Traverse.Create(env).Field("m_skipTime").SetValue(false);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, WakeRpc);
            string who = UltimaSpawner.Encounter(point, "the camp", random, AmbushFrom, AmbushTo);
            // Encounter returns null when nothing could be spawned.
            Plugin.Log.LogInfo("The camp is ambushed: " + (who ?? "nothing could come"));
        }

        /// <summary>
        /// Only a morning wake after a good night's rest, with no ambush, takes the
        /// vanilla path; any other wake is done here directly.
        /// </summary>
        private static bool SetSleeping_Prefix(Player __instance, bool sleep)
        {
            // Only the local player's sleep is handled, and only while a Britannia world is
            // active.
            if (Britannia.Active == null || __instance != Player.m_localPlayer || ZNet.instance == null || EnvMan.instance == null)
                return true;
            bool now = __instance.IsSleeping();

            // Falling asleep records the time and clears the ambush flag, then runs vanilla.
            if (sleep && !now)
            {
                asleepAt = ZNet.instance.GetTimeSeconds();
                ambushed = false;
                return true;
            }
            // Sleeping while already asleep, or waking while awake, is left to vanilla.
            if (sleep || !now)
                return true;

            // Hours slept in game time: with 1800 s per day, 450 s asleep is 6 hours.
            double hours = asleepAt < 0 ? 0 : (ZNet.instance.GetTimeSeconds() - asleepAt) / EnvMan.instance.m_dayLengthSec * 24.0;
            int clock = TownNpc.Hour();
            // Vanilla waking requires no ambush, at least six hours of sleep, and an hour from 5
            // to 11.
            bool cheap = !ambushed && hours >= GoodNight && clock >= MorningFrom && clock <= MorningTo;
            asleepAt = -1;
            if (cheap)
                return true;

            // Any other wake clears sleeping and stamps the wake-up time directly, skipping the
            // vanilla wake-up.
            Traverse.Create(__instance).Field("m_sleeping").SetValue(false);
            Traverse.Create(__instance).Field("m_wakeupTime").SetValue(ZNet.instance.GetTimeSeconds());
            ambushed = false;
            return false;
        }

        /// <summary>
        /// Gets the local player out of bed when the camp is ambushed.
        /// </summary>
        private static void Wake()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !me.InBed())
                return;
            // Marks the ambush so the next SetSleeping(false) takes the direct path instead of
            // vanilla.
            ambushed = true;
            me.AttachStop();
            me.Message(MessageHud.MessageType.Center, Plugin.U5.Ovl.CStr(SAmbushed).Trim());
        }
    }
}
