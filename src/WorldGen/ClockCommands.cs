/*
 * Handles the time, date, moons, gates, dusk, dawn and midnight chat commands, and returns false
 * for any other word or for no word at all. The date lines come from Calendar and the moonstone
 * lines from Moongates. The skips work by moving the game's network time forward.
 */
using System;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.WorldGen
{
    // Chat commands about the time of day: the date, the moonstones, and skipping to dusk, dawn or
    // midnight.
    public static class ClockCommands
    {
        public static bool Run(string[] args, Action<string> print)
        {
            if (args.Length == 0) return false;
            switch (args[0])
            {
                case "time":
                case "date":
                    print(Calendar.Describe());
                    if (Britannia.Active != null) print(Shadowlords.Describe());
                    return true;
                case "moons":
                case "gates":
                    print(Calendar.Describe());
                    if (Britannia.Active != null)
                    {
                        var me = Player.m_localPlayer;
                        // Lists moonstones 0 to 7. Coordinates are shown only when a position
                        // exists, and the distance only when the local player exists as well.
                        for (var n = 0; n < 8; n++)
                        {
                            var site = Moongates.Site(n);
                            var at = Moongates.Position(site);
                            var away = at != null && me != null ? $", {Vector3.Distance(at.Value, me.transform.position):0} m away" : "";
                            print($"moonstone {n}: {site}{(at != null ? $" at ({at.Value.x:0}, {at.Value.z:0})" : "")}{away}");
                        }
                    }
                    return true;
                case "dusk": return Skip(20, print);
                case "dawn": return Skip(5, print);
                case "midnight": return Skip(0, print);
                default: return false;
            }
        }

        // The seconds to the hour, rounded up and one more, so the skip lands past it.
        private static bool Skip(int hour, Action<string> print)
        {
            if (!Calendar.Running) { print("no world is loaded"); return true; }
            // If the hour is 100.3 s away, this gives 102 s.
            var seconds = Math.Ceiling(Calendar.SecondsUntil(hour)) + 1;
            // Without cheats, or when not running as the server, the skip is only described, along
            // with the skiptime command to type.
            if (!Terminal.m_cheat || !ZNet.instance.IsServer())
            {
                print($"{hour}:00 is {seconds:0} s away: type \"skiptime {seconds:0}\" (devcommands; an admin on a dedicated server)");
                return true;
            }
            // Calendar derives its date from network time, so the jump moves the date with it.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
            print($"skipped {seconds:0} s: {Calendar.Describe()}");
            return true;
        }
    }
}
