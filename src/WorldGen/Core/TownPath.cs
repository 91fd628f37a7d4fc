using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    // The progress walk's notion of passable, and its way of finding one: a breadth-first search over
    // level-tagged cells. Deliberately not BretaheimArea.Path, which A* resolves with the terrain and
    // walls of the physical map; this one says yes or no from the plan alone.
    public static class TownPath
    {
        const int N = SettlementPlan.Size;

        // The fewest steps from one cell to another, every stride passable, or null when no way joins
        // the two ends, even through the squeeze cells.
        public static List<(int Level, int Cell)> Find(SettlementPlan plan, int z0, int c0, int z1, int c1)
            => Search(plan, z0, c0, z1, c1, squeeze: false) ?? Search(plan, z0, c0, z1, c1, squeeze: true);

        // The second pass also lets the way through the plan's squeeze cells, where the first one stopped.
        static List<(int, int)> Search(SettlementPlan plan, int z0, int c0, int z1, int c1, bool squeeze)
        {
            var start = (z0, c0); var goal = (z1, c1);
            // Same start and goal gives an empty path, not null, so callers can tell "already
            // there" from "no way".
            if (start == goal) return new List<(int, int)>();
            var from = new Dictionary<(int, int), (int, int)> { [start] = start };
            var queue = new Queue<(int, int)>(); queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                foreach (var c in Steps(plan, p.Item1, p.Item2))
                {
                    if (from.ContainsKey(c)) continue;
                    // The goal is accepted even when not walkable, so a path may end on a blocked
                    // cell such as a seat.
                    if (!(c == goal || Walkable(plan, c.Item1, c.Item2)
                          || squeeze && plan.Squeeze.TryGetValue(c.Item1, out var sq) && sq[c.Item2])) continue;
                    from[c] = p;
                    if (c == goal)
                    {
                        var path = new List<(int, int)>();
                        var at = c;
                        // The path holds every step after the start, up to and including the goal.
                        while (at != start) { path.Add(at); at = from[at]; }
                        path.Reverse();
                        return path;
                    }
                    queue.Enqueue(c);
                }
            }
            return null;
        }

        public static bool Walkable(SettlementPlan plan, int z, int cell)
            => cell >= 0 && cell < N * N && plan.Walk.TryGetValue(z, out var t) && t[cell];

        static IEnumerable<(int, int)> Steps(SettlementPlan plan, int z, int c)
        {
            int x = c % N, y = c / N;
            if (x > 0) yield return (z, c - 1);
            if (x < N - 1) yield return (z, c + 1);
            if (y > 0) yield return (z, c - N);
            if (y < N - 1) yield return (z, c + N);
            // A link lifts the walker to another level on the same cell index; links are one-way,
            // from the a-level to the b-level.
            foreach (var (az, ac, bz) in plan.Links)
                if (az == z && ac == c) yield return (bz, c);
        }
    }
}
