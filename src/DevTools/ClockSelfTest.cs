using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.WorldGen;
using Bretaheim.WorldGen.Core;
using UnityEngine;

namespace Bretaheim.DevTools
{
    /// <summary>
    /// The clock and the Shadowlords, run in a live world: the time, the itinerary, the moonstones
    /// and moons, a Shadowlord in Britain, and the Lycaeum's shard site and flame.
    /// </summary>
    public static class ClockSelfTest
    {
        /// <summary>
        /// Every line carries the same prefix, so the results can be picked out of the shared log.
        /// </summary>
        private static void Log(string s) => Plugin.Log.LogInfo("clock self-test " + s);

        /// <summary>
        /// The caller's generate coroutine has to build the ground around a point before anything
        /// is spawned or measured there.
        /// </summary>
        public static IEnumerator Run(Func<Vector3, IEnumerator> generate)
        {
            Log($"now: {Calendar.Describe()} (world time {Calendar.Seconds:0} s, day length {Calendar.DayLength:0} s, hour {TownNpc.Hour()})");
            Log("shadowlords: " + Shadowlords.Describe().Replace("\n", "; "));
            var routes = Shadowlords.Routes;
            // The itinerary repeats every eight days, so days 0 to 7 cover it in full.
            Log("itinerary: " + string.Join(" ", Enumerable.Range(0, 8).Select(d => $"day{d}=[{string.Join(",", routes.On(d))}]")));

            // the moonstones' sites
            for (int i = 0; i < 8; i++)
            {
                var site = Moongates.Site(i);
                var port = Moongates.Position(site);
                Log($"moonstone {i}: {site} at {port}, tile {Plugin.U5.Britannia[site.X, site.Y]:x2}");
            }
            // and the phases in order
            var moons = Calendar.Moons;
            // Day 1 to 28 give one moon pair per day; Trammel and Felucca are written next to each
            // other with no separator.
            Log("moons: " + string.Join(" ", Enumerable.Range(1, 28).Select(d => $"{d}:{moons.Trammel(d)}{moons.Felucca(d)}")));
            // The site is saved before the stone is carried off, so its own Format text can put it
            // back.
            var springs = Moongates.Site(7);
            // Once the key reads "carried", moonstone 7 has left its site, and the gate should
            // show that after a second.
            WorldKeys.Set("u5_moonstone" + 7, "carried");             // it is carried off
            yield return new WaitForSeconds(1.0f);
            Log($"moonstone 7 dug up: {Moongates.Site(7)} (gate up now: {Moongates.GateUpAt(7)})");
            // Restoring the key is done here, inside the test, so the world is not left with the
            // stone gone.
            WorldKeys.Set("u5_moonstone" + 7, springs.Format());      // and put back
            yield return new WaitForSeconds(1.0f);
            Log($"moonstone 7 back: {Moongates.Site(7)}");

            // the Shadowlords go where the itinerary points
            var britain = Settlements.Get(2);
            yield return generate(britain.Origin);
            // the one scheduled in Britain, or the second if none is
            int place = Shadowlords.In(2);
            // If nobody is scheduled in Britain, In returns a negative value, and Shadowlord 1 is
            // used in its place.
            int k1 = place >= 0 ? place : 1;
            var body = Shadowlords.Spawn(k1, 2, Shadowlords.SpawnPoint(britain));
            var ai = body?.GetComponent<MonsterAI>();
            Log($"Britain: {Shadowlords.Name(k1)} (scheduled here: {place == k1}) body {body?.name}, {body?.m_name}, hp {body?.GetHealth():0}/{body?.GetMaxHealth():0}, " +
                $"resident {body?.GetComponent<ResidentMonster>() != null}, view {ai?.m_viewRange}, at {body?.transform.position - britain.Origin}");
            // After five seconds a Shadowlord that does not belong here should have been removed,
            // so the log checks presence against the schedule.
            yield return new WaitForSeconds(5.0f);
            Log($"Britain after 5 s: {(body != null ? "still there" : "gone")} (should be {(place == k1 ? "there" : "gone")})");

            // those of the townsfolk her route touches
            var there = UnityEngine.Object.FindObjectsByType<TownNpc>(FindObjectsSortMode.None).Where(n => n.Location == 2).ToList();
            for (int day = 1; day <= 12; day++)
            {
                // Only air values 1 and 2 are counted for Britain; every other value skips that
                // day.
                int air = routes.In(2, day);
                if (air != 1 && air != 2) continue;
                // The rows are read fresh each day; slot 0 is left out of the count, and row 4's
                // type is handed to Affected, so the list needs at least five rows.
                var rows = Plugin.U5.NpcsOf(Plugin.U5.Location(2));
                int touched = rows.Count(n => n.Slot > 0 && n.Exists && routes.Affected(day, 2, n.Slot, n.Schedule.Times, rows[4].Type));
                Log($"Britain day {day}: {ShadowlordRoutes.Airs[air]} touches {touched} of {rows.Count(n => n.Slot > 0 && n.Exists)} townsfolk");
            }
            Log($"Britain today: {there.Count} townsfolk, swayed {there.Count(f => f.Swayed != 0)}; duties {string.Join(", ", there.GroupBy(f => f.Duty).Select(g => $"{g.Key} {g.Count()}"))}");

            // and where a call places it: into the chamber, with its shard's site
            var chamber = Shadowlords.ShardSite(0);
            var lycaeum = Settlements.Get(30);
            // If Lycaeum (settlement 30) or Faulinei's shard site is missing, the test stops here,
            // since the rest depends on both.
            if (chamber == null || lycaeum == null) { Log("the Lycaeum is not built"); yield break; }
            yield return generate(chamber.Value);
            // The spawn is placed two tiles forward of the site and 0.3 up so the body does not
            // start inside the floor.
            var called = Shadowlords.Spawn(0, 30, chamber.Value + Vector3.forward * 2 * lycaeum.Plan.Tile + Vector3.up * 0.3f, called: true);
            yield return new WaitForSeconds(3.0f);
            Log($"Lycaeum: shard site {chamber.Value - lycaeum.Origin}, {Shadowlords.Name(0)} called: {called != null}, at {called?.transform.position - chamber.Value} from the site");

            // the shard of Falsehood cast into the flame dooms Faulinei; the wrong shard does nothing
            bool wrongShard = Shadowlords.CastIntoFlame(1, chamber.Value);
            bool doom = Shadowlords.CastIntoFlame(0, chamber.Value);
            yield return new WaitForSeconds(2.0f);
            Log($"Lycaeum: the wrong shard dooms {wrongShard}; Falsehood's dooms {doom}; doomed {Shadowlords.Doomed(0)}; body gone {called == null}; Faulinei now {Shadowlords.TownOf(0)}");
            // Deleting the global key undoes the doom, so the next run begins with Faulinei alive.
            ZoneSystem.instance.RemoveGlobalKey("u5_shadowlord_doomed" + 0);       // and again, for the next run
            yield return new WaitForSeconds(1.0f);
            Log($"doom taken back: doomed {Shadowlords.Doomed(0)}");
        }
    }
}
