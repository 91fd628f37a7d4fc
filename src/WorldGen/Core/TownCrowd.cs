using System;
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    // Who of the settlement is standing in which cell right now. The crowd asks here before it walks to
    // a seat, and clears its place when it leaves: without that, two men read the same free desk and (a
    // chronicler at dinner) fight for it, and everyone strands at once when the doors open because no
    // one is at the position the schedule last said.
    //
    // Keyed by whatever the caller hands back.
    public class TownCrowd
    {
        const int N = SettlementPlan.Size;

        readonly Dictionary<(int, int), object> at = new Dictionary<(int, int), object>();
        readonly Dictionary<object, (int, int)> of = new Dictionary<object, (int, int)>();

        /// <summary>
        /// A cell held by the asker himself does not count as taken.
        /// </summary>
        public bool Taken(int z, int cell, object who) => at.TryGetValue((z, cell), out var owner) && owner != who;

        // Sitting down is not an abort: taking the seat a man already holds is not taking anything from
        // anyone, and taking a free seat moves him off the standing cell he was claiming before.
        public bool TryTake(int z, int cell, object who)
        {
            if (Taken(z, cell, who)) return false;
            // Leaving first keeps one cell per person, so the two maps always mirror each other.
            Leave(who);
            at[(z, cell)] = who;
            of[who] = (z, cell);
            return true;
        }

        // Out the door, or put to bed: either way the seat and the standing place are free again.
        public void Leave(object who)
        {
            if (!of.TryGetValue(who, out var spot)) return;
            at.Remove(spot);
            of.Remove(who);
        }

        // A cell within `reach` of the wanted one that nobody else is holding, walking outwards ring by
        // ring; -1 when the whole ring is taken, and the caller decides whether Home means Home, Inn or
        // "wherever he is".
        public int NearestFree(SettlementPlan plan, int z, int cell, object who, int reach = 3)
        {
            // Breadth-first, so the first free cell found is among the fewest steps away; the
            // wanted cell itself is never returned.
            var seen = new HashSet<int> { cell };
            var q = new Queue<int>(); q.Enqueue(cell);
            while (q.Count > 0)
            {
                var p = q.Dequeue();
                var px = p % N; var py = p / N;
                foreach (var (dx, dy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int x = px + dx, y = py + dy, next = y * N + x;
                    if (x < 0 || y < 0 || x >= N || y >= N || !seen.Add(next)) continue;
                    // Reach is measured as the larger of the x and y offsets, so the search area
                    // is a square around the wanted cell.
                    if (Math.Max(Math.Abs(x - cell % N), Math.Abs(y - cell / N)) > reach) continue;
                    if (!TownPath.Walkable(plan, z, next)) continue;
                    if (!Taken(z, next, who)) return next;
                    // Only taken cells are expanded; the search stops at the first free one.
                    q.Enqueue(next);
                }
            }
            return -1;
        }
    }
}
