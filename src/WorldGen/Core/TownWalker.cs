using System;
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core {

// One townsman's body through one town: which floor they walk and where, the schedule behind
// them, and a little wandering of their own. The wander uses its own seeded `rng`, so it plays
// out the same way on every machine.
// `X`/`Z` move continuously (cell centres are where a body stops), `Y` is the floor's deck.
public class TownWalker {
    public const float Speed = 1.6f;     // a body's walking pace, metres a second
    public const float Hurry = 4f;       // the fastest pace
    // a long walk's pace covers the path in this many seconds, kept between Speed and Hurry
    public const float TripTime = 50f;
    const int N = SettlementPlan.Size;                    // cells per grid side
    private readonly SettlementPlan plan;
    private readonly NpcSchedule schedule;
    private readonly TownCrowd crowd;
    public System.Func<int, int, bool> Confine;              // may a body step onto (floor, cell)?
    public int Floor { get; private set; }
    public float X { get; private set; }
    public float Y { get; private set; }
    public float Z { get; private set; }
    // which way they're facing
    public float HeadingX { get; private set; }
    public float HeadingZ { get; private set; } = 1f;
    public bool Moving { get { return path != null && path.Count > 0; } }
    public float Pace { get { return pace; } }
    private uint rng;
    private List<(int floor, int cell)> path;
    private int goalPlace = -1;
    private float pace = Speed;
    private float wanderIn;
    int chaseFloor, chaseCell = -1;  // where this body is being sent - -1 when it isn't
    public TownWalker(SettlementPlan plan, NpcSchedule schedule, int floor, float x, float z, int seed, TownCrowd crowd = null) {
        this.plan = plan;
        this.schedule = schedule;
        this.crowd = crowd;
        Floor = floor;
        X = x;
        Z = z;
        Y = plan.LevelY(floor);
        // The seed is multiplied and 1 added so the xorshift state is rarely zero; a zero state
        // would stay zero forever. A seed whose product is exactly -1 would still give zero.
        rng = (uint)(seed * unchecked((int)0x9E3779B1) + 1);
        // The first wander comes 4 to 10 seconds in; a negative seed makes this shorter, even at
        // once.
        wanderIn = 4 + seed % 7;
    }

    public int Cell {
        get { return plan.CellAt(X, Z); }
    }

    // How a body stands at the end of a walk, and where they rest on a seat or bed.
    public Pose Pose { get; private set; }
    public float RestX { get; private set; }   // the seat's position
    public float RestY { get; private set; }
    public float RestZ { get; private set; }
    public float RestYaw { get; private set; } // the seat's yaw
    bool settled = false;                 // came to rest

    // Leave the schedule and make for (floor, cell) at a hurry, by a path that stays within Confine.
    public bool Chasing { get { return chaseCell >= 0; } }
    public void Chase(int floor, int cell) {
        // Repeating the same chase while already walking keeps the current path instead of
        // restarting it.
        if (Chasing && floor == chaseFloor && cell == chaseCell && Moving) return;   // on his way already
        Leave();
        chaseFloor = floor; chaseCell = cell;
        path = TownPath.Find(plan, Floor, Cell, floor, cell);
        // A path leaving Confine is dropped, so the body stands still but Arrived turns true at
        // once.
        if (path != null && !Within(path)) path = null;
        pace = Hurry;
    }
    public bool Arrived { get { return Chasing && !Moving; } }
    public void Follow(float x, float z) { path = null; X = x; Z = z; }
    public void Halt() { path = null; }
    // Back to the schedule
    public void StopChase() {
        if (!Chasing) return;
        // Resetting goalPlace makes the next Tick treat the hour's place as new and walk back to
        // it.
        chaseCell = -1; goalPlace = -1;      // so the next hour's post is a walk, not a no-op
        path = null;
    }

    // the whole way stays where Confine allows
    bool Within(List<(int floor, int cell)> way) {
        return Confine == null || way.TrueForAll(st => Confine(st.floor, st.cell));
    }

    // Head for the post this hour's slot wants, wander a little around it while there, then walk
    // whatever path is left. `hour` is 0..23 of the in-game day.
    public void Tick(float dt, int hour) {
        // While chasing, the schedule and the wander are both ignored.
        if (Chasing) { Walk(dt); return; }
        int place = schedule.PlaceAt(hour);
        int post = schedule.Y[place] * N + schedule.X[place];
        int ai = schedule.Ai[place];

        if (place != goalPlace) {                        // the schedule moved them: set off
            goalPlace = place;
            Head(schedule.Z[place], post);
        } else if (!Moving && (ai == 1 || ai == 2)) {
            if ((wanderIn -= dt) <= 0f) {                // stand there a while, then take a few steps
                wanderIn = 6 + Next() % 10;
                int reach = ai == 1 ? 3 : 6;
                // The wander target is within reach cells of the post on each axis, clamped to the
                // grid; reach 3 gives offsets -3..3.
                int csx = Clamp(post % N + (int)(Next() % (2 * reach + 1)) - reach);
                int csy = Clamp(post / N + (int)(Next() % (2 * reach + 1)) - reach);
                int cell = csy * N + csx;
                int z = schedule.Z[place];
                if (Floor == z && TownPath.Walkable(plan, z, cell) && !(crowd?.Taken(z, cell, this) ?? false)) {
                    List<(int floor, int cell)> way = TownPath.Find(plan, Floor, Cell, z, cell);
                    // The whole detour must stay on the post's floor and within the same square
                    // around the post, so a wander never strays through other rooms.
                    if (way != null && Within(way) && way.TrueForAll(
                        st => st.floor == z && Math.Max(Math.Abs(st.cell % N - post % N),
                                                        Math.Abs(st.cell / N - post / N)) <= reach)) {
                        Leave();
                        path = way;
                        pace = Speed;
                    }
                }
            }
        }
        Walk(dt);
        // Settles once per stop; Leave clears settled before the next walk.
        if (!Moving && !settled) Settle();
    }

    // Come to rest: take a seat if the tile has one, else face the open side or the longest
    // walkable run.
    void Settle() {
        int cell = Cell;
        int cx = cell % N, cy = cell / N;
        // someone already holds this tile: walk to the nearest free one
        if (crowd != null && !crowd.TryTake(Floor, cell, this)) {
            // Looks for a free tile within 3 cells; if none or no way there, the body settles
            // where it stands, sharing the tile.
            int into = crowd.NearestFree(plan, Floor, cell, this, 3);
            var way = into >= 0 ? TownPath.Find(plan, Floor, cell, Floor, into) : null;
            if (way != null && Within(way)) { path = way; pace = Speed; return; }   // off to his own seat
        }
        settled = true;
        // a seat or bed on this tile
        if (plan.Seats.TryGetValue((Floor, cell), out var seat)) {
            Pose = seat.Bed ? Pose.Lie : Pose.Sit;
            RestX = seat.X; RestY = seat.Y; RestZ = seat.Z; RestYaw = seat.Yaw;
            HeadingX = (float)Math.Sin(seat.Yaw * Math.PI / 180);
            HeadingZ = (float)Math.Cos(seat.Yaw * Math.PI / 180);
            return;
        }
        plan.Squeeze.TryGetValue(Floor, out var squeeze);
        var dirs = new[] { (1, 0), (-1, 0), (0, -1), (0, 1) };
        int best = -1, bestRun = 0;
        for (int d = 0; d < 4; d++) {
            int x = cx + dirs[d].Item1, y = cy + dirs[d].Item2;
            if (x < 0 || y < 0 || x >= N || y >= N) continue;
            // An open neighbour from Squeeze wins outright; otherwise the direction with the
            // longest walkable run, up to 6 cells, is chosen.
            if (squeeze != null && squeeze[y * N + x]) { best = d; break; }
            int run = 0;
            while (run < 6 && x >= 0 && y >= 0 && x < N && y < N
                   && TownPath.Walkable(plan, Floor, y * N + x)) { run++; x += dirs[d].Item1; y += dirs[d].Item2; }
            if (run > bestRun) { bestRun = run; best = d; }
        }
        // Boxed in on all sides: the heading is left as it was.
        if (best < 0) return;
        HeadingX = dirs[best].Item1;
        HeadingZ = -dirs[best].Item2;   // tile -y is world +Z
    }

    // the cell this body is facing
    public int Facing {
        get { return plan.CellAt(X + HeadingX * plan.Tile, Z + HeadingZ * plan.Tile); }
    }

    void Leave() {
        settled = false;                          // about to move: stand up until he settles again
        Pose = Pose.Stand;
        crowd?.Leave(this);                      // free his tile
    }

    void Head(int z, int cell) {
        Leave();
        path = TownPath.Find(plan, Floor, Cell, z, cell);
        if (path != null && !Within(path)) path = null;
        if (path == null) Place(z, cell);          // no way there: put him at the post
        // Pace is the path length over TripTime, held between Speed and Hurry: 40 tiles of 2
        // metres in 50 seconds gives 1.6.
        pace = path == null ? Speed : Math.Max(Speed, Math.Min(Hurry, path.Count * plan.Tile / TripTime));
    }

    void Walk(float dt) {
        float left = pace * dt;
        while (Moving && left > 0) {
            var (z, cell) = path[0];
            // A floor change teleports to the step and costs no distance this tick.
            if (z != Floor) {           // the next tile's on another level: up or down the stair
                Place(z, cell);
                path.RemoveAt(0);
                continue;
            }
            var (tx, _, tz) = plan.TilePos(z, cell);
            float dx = tx - X, dz = tz - Z;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            if (d <= left) {
                X = tx; Z = tz; left -= d;
                path.RemoveAt(0);
            } else {
                X += dx / d * left; Z += dz / d * left;
                left = 0;
            }
            // The heading is kept when the step is already reached, avoiding a divide by near
            // zero.
            if (d > 0.001f) { HeadingX = dx / d; HeadingZ = dz / d; }
        }
    }

    void Place(int z, int cell) {
        var (x, y, fz) = plan.TilePos(z, cell);
        Floor = z; X = x; Y = y; Z = fz;
    }

    static int Clamp(int v) { return Math.Max(0, Math.Min(N - 1, v)); }

    uint Next() {   // xorshift32 - deterministic, needs no state beyond the seed
        rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5;
        return rng;
    }
}
}
