using System;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    // The village's own standing order: when something hostile is inside the gate, the guard is
    // expected at the door. This is the who-goes-where and how-many half.
    public static class TownAlarm
    {
        public const float HealthPerGuard = 300; // one full health pool of a creature we drew
        public const float ReinforceAfter = 300; // the whole detail standing beside the door, and it still fights
        public const float QuietFor = 5;

        // One guard for each full or part health pool of the creature, and never fewer than one. `max`
        // in case asking for more adds up to more than the village found.
        public static int GuardsNeeded(float monsterHealth, int guards)
        {
            // Example: 700 health over 300 per guard rounds up to 3 guards.
            var want = (int)Math.Ceiling(monsterHealth / HealthPerGuard);
            // The guard count is floored at one, so a village reporting zero guards still sends
            // one.
            return Math.Max(1, Math.Min(Math.Max(guards, 1), want));
        }

        // His bed, if his schedule has a bed in it; his retreat otherwise. Nobody is left with nowhere
        // to be: a man with no bed is standing somewhere anyway.
        public static (int, int) Home(SettlementPlan plan, NpcSchedule s)
        {
            // Only the first three schedule slots are checked for a bed, in order; the first bed
            // wins.
            for (int i = 0; i < 3; i++)
            {
                // Schedule positions are flattened into a cell as y*32+x on the 32-wide grid.
                var cell = s.Y[i] * SettlementPlan.Size + s.X[i];
                if (plan.Seats.TryGetValue((s.Z[i], cell), out var seat) && seat.Bed) return (s.Z[i], cell);
            }
            return (s.Z[0], s.Y[0] * SettlementPlan.Size + s.X[0]);
        }

        // Reinforcements march when the fight is bigger than the village house has answered and it shows
        // no sign of ending: too many of ours fighting at once, or ours all gone. One thing arriving and
        // killing it is what the guard is for, not a reason to bring the village with him.
        public static bool ReinforcementsDue(float fighting, int guardsStanding, int guards)
            => fighting >= ReinforceAfter || (guards > 0 && guardsStanding == 0);

        // The walkable ground-level cell nearest the point that lies on the two outermost rings of the
        // map: what the village house is asked for when the thing gets past its own walls.
        // Deterministic: the way back in is the way the enemy got out, which is the sensible route for
        // the guard as well.
        public static int EdgeNear(SettlementPlan plan, float x, float z)
        {
            var best = -1; var bestD = float.MaxValue;
            // Walks all 1024 cells in index order; on equal distance the lower cell index wins,
            // which keeps the answer stable.
            for (int cell = 0; cell < 1024; cell++)
            {
                var cx = cell % SettlementPlan.Size; var cz = cell / SettlementPlan.Size;
                if (!TownPath.Walkable(plan, 0, cell)) continue;
                // Keeps only cells whose distance to the nearest map border is 0 or 1.
                if (Math.Min(Math.Min(cx, cz), Math.Min(31 - cx, 31 - cz)) > 1) continue;
                var (px, _, pz) = plan.TilePos(0, cell);
                var d = (px - x) * (px - x) + (pz - z) * (pz - z);
                if (d < bestD) { bestD = d; best = cell; }
            }
            // -1 when no ground-level edge cell is walkable.
            return best;
        }
    }
}
