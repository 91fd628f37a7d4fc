using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    using Sign = Bretaheim.Data.Sign;   // not the game's Sign component
    /// <summary>Lays a settlement out for building: every floor of its map read through the town tile rules
    /// (town_tiles.json) into pieces in metres about the site's centre, the ground's paint and water, the
    /// walk grids and the ways between storeys, the seats, the jail cells and the inn's rooms.
    /// Pure arithmetic: the game side spawns what it says.</summary>
    public class SettlementPlanner
    {
        private const int N = SettlementPlan.Size;
        /// <summary>North, east, south, west; tile y runs south, so north is world +Z and yaw 0.</summary>
        private static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 };
        private const byte Nothing = 255;
        private const string SignPrefab = "sign", Post = "wood_pole2", Candle = "Candle_resin", Plot = "u5_grave_plot";

        private readonly U5Data data;
        private readonly TownTiles tiles;
        private readonly PieceGeometry geo;

        public SettlementPlanner(U5Data data, TownTiles tiles, PieceGeometry geo)
        {
            this.data = data;
            this.tiles = tiles;
            this.geo = geo;
        }

        /// <summary>A location's every floor, its signs and its inn; the spawn where the initial game stands in it.</summary>
        public SettlementPlan Plan(Location loc, string kind, VBiome biome)
        {
            var floors = new SortedDictionary<int, byte[]>();
            for (int z = loc.MinZ; z <= loc.MaxZ; z++) floors[z] = data.Maps.Floor(loc, z);
            var signs = data.Signs == null ? new List<Sign>() : data.Signs.SelectMany(g => g).Where(s => s.Location == loc.Number).ToList();
            var plan = new SettlementPlan { Location = loc, Kind = kind };
            var l = new Layout(this, plan, loc.Number, floors, signs, StyleOf(loc.Name, kind, biome), true);
            l.Run();
            // The rooms the innkeepers let: each inn's bed, and the room round it.
            foreach (var npc in data.NpcsOf(loc).Where(n => n.Exists && n.IsShopkeeper && n.Trade == ShopTrade.Inn))
            {
                var (bx, by) = data.Shops.InnBed(data.Shops.Of(loc, npc));
                if (bx < N && by < N) l.InnRoom(by * N + bx);
            }
            var g = data.InitialGame;
            if (g != null && g.Location == loc.Number)
            {
                plan.SpawnX = plan.LocalX(g.PartyX);
                plan.SpawnZ = plan.LocalZ(g.PartyY);
                plan.HasSpawn = true;
            }
            return plan;
        }

        /// <summary>One 32x32 level on its own, as a ground floor (255 = nothing there); roofs only when asked.</summary>
        public SettlementPlan PlanMap(byte[] map, string kind, VBiome biome, bool roofs)
        {
            var plan = new SettlementPlan { Kind = kind };
            var floors = new SortedDictionary<int, byte[]> { [0] = map };
            new Layout(this, plan, 0, floors, new List<Sign>(), StyleOf(null, kind, biome), roofs).Run();
            return plan;
        }

        /// <summary>The walls and roof a settlement is built in: by its name, else its kind, else its biome, else "default".</summary>
        private (TownStyle walls, string roof) StyleOf(string name, string kind, VBiome biome)
        {
            (string walls, string roof) s = (null, null);
            foreach (var key in new[] { name, kind, biome.ToString(), "default" })
                if (key != null && tiles.Settlements.TryGetValue(key, out s)) break;
            var style = s.walls != null && tiles.Styles.TryGetValue(s.walls, out var ts) ? ts : tiles.Styles.Values.FirstOrDefault() ?? new TownStyle();
            return (style, s.roof ?? tiles.Roofs.Keys.FirstOrDefault());
        }

        // ---------------------------------------------------------------
        //  Ladders and stairs, built from vanilla pieces
        // ---------------------------------------------------------------

        /// <summary>A ladder's parts in its own x-y plane: two rails and the rungs between. Up stands on its floor and reaches
        /// through the storey above; down hangs from its floor through the hole to the one below. Both stand a metre proud.</summary>
        public static IEnumerable<(string model, float x, float y, float sx, float sy, float sz)> LadderParts(bool up, float height)
        {
            float bottom = up ? 0f : -height, top = up ? height + 1f : 1f;
            // wood_pole2 is two metres long about its middle
            foreach (float x in new[] { -0.3f, 0.3f })
                yield return ("wood_pole2", x, (bottom + top) / 2f, 0.6f, (top - bottom) / 2f, 0.6f);
            // wood_beam_1 lies along x, a metre long
            for (float y = bottom + 0.35f; y < top - 0.2f; y += 0.35f)
                yield return ("wood_beam_1", 0f, y, 0.6f, 0.4f, 0.4f);
        }

        /// <summary>How far round the stairs turn from foot to top: a full turn, and a quarter more for each way the top may face.</summary>
        public static IEnumerable<int> StairTurns { get { return new[] { 360, 450, 540, 630 }; } }

        public static string StairsPrefab(int turn) { return "u5_stairs_" + turn; }

        private const float StairRadius = 1.2f, StairStep = 30f;

        /// <summary>The stairs' look: a newel and a plank for each step, winding up one storey from the foot at +z.</summary>
        public static IEnumerable<(string name, float x, float y, float z, float ry, float sx, float sy, float sz)> StairParts(int turn)
        {
            // The newel goes first: it alone keeps its colliders.
            yield return ("wood_pole2", 0f, 2f, 0f, 0f, 1f, 2f, 1f);
            int steps = Math.Max(1, (int)(turn / StairStep));
            for (int i = 0; i < steps; i++)
            {
                float a = turn * (i + 0.5f) / steps;
                double r = a * Math.PI / 180.0;
                float mid = StairRadius / 2f;
                // wood_floor_1x1 is a metre square; each step is a plank from the newel out
                yield return ("wood_floor_1x1", (float)(mid * Math.Sin(r)), 4f * (i + 1) / steps - 0.1f, (float)(mid * Math.Cos(r)), a, 0.5f, 1f, StairRadius);
            }
        }

        /// <summary>The surface walked on: a helical ribbon from the newel to the steps' ends, rising one storey (4 m)
        /// over the turn, faces up.</summary>
        public static (float[] verts, int[] tris) StairRamp(int turn)
        {
            int n = Math.Max(2, turn / 10);
            var v = new float[(n + 1) * 6];
            var t = new int[n * 6];
            for (int i = 0; i <= n; i++)
            {
                double r = turn * (double)i / n * Math.PI / 180.0;
                float y = 4f * i / n, s = (float)Math.Sin(r), c = (float)Math.Cos(r);
                // inner then outer edge
                v[i * 6] = 0.1f * s; v[i * 6 + 1] = y; v[i * 6 + 2] = 0.1f * c;
                v[i * 6 + 3] = StairRadius * s; v[i * 6 + 4] = y; v[i * 6 + 5] = StairRadius * c;
            }
            for (int i = 0; i < n; i++)
            {
                int a = 2 * i, b = a + 1, c = a + 2, d = a + 3;
                // inner, outer, next inner; outer, next outer, next inner: both wind clockwise seen from above
                t[i * 6] = a; t[i * 6 + 1] = b; t[i * 6 + 2] = c;
                t[i * 6 + 3] = b; t[i * 6 + 4] = d; t[i * 6 + 5] = c;
            }
            return (v, t);
        }

        // ---------------------------------------------------------------
        //  Placing pieces
        // ---------------------------------------------------------------

        /// <summary>Puts pieces into a plan where their measured boxes say they stand, not where their pivots happen to be.</summary>
        public class Ctx
        {
            public readonly SettlementPlan Plan;
            private readonly PieceGeometry geo;

            public Ctx(SettlementPlan plan, PieceGeometry geo)
            {
                Plan = plan;
                this.geo = geo;
            }

            public bool Known(string prefab) { return prefab != null && geo != null && geo.Has(prefab); }

            /// <summary>The box's bottom on y, its footprint centred on (x, z); the index of the piece, -1 for no prefab.</summary>
            public int Stand(string prefab, float x, float y, float z, float yaw, float sx = 1f, float sy = 1f, float sz = 1f)
            { return Put(prefab, x, y, z, yaw, sx, sy, sz, 0f); }

            /// <summary>The box's centre at the point.</summary>
            public int Centre(string prefab, float x, float y, float z, float yaw, float sx = 1f, float sy = 1f, float sz = 1f)
            { return Put(prefab, x, y, z, yaw, sx, sy, sz, 0.5f); }

            /// <summary>The box's top at y.</summary>
            public int Top(string prefab, float x, float y, float z, float yaw, float sx = 1f, float sy = 1f, float sz = 1f)
            { return Put(prefab, x, y, z, yaw, sx, sy, sz, 1f); }

            /// <summary>A tile's parts about (x, y, z): offsets turned by the yaw, each put by its own place, scale, look, item and turn.</summary>
            public void Parts(Part[] parts, float x, float y, float z, float yaw)
            {
                foreach (var p in parts)
                {
                    Turn(p.X, p.Z, yaw, out float ox, out float oz);
                    float? at = p.Place == PartPlace.Stand ? 0f : p.Place == PartPlace.Top ? 1f : p.Place == PartPlace.Pivot ? (float?)null : 0.5f;
                    int i = Put(p.Prefab, x + ox, y + p.Y, z + oz, yaw + p.Yaw, p.SX, p.SY, p.SZ, at);
                    if (i < 0) continue;
                    var q = Plan.Pieces[i];
                    q.Look = p.Look;
                    // An item stand shows its item; anything else holds it.
                    if (p.Item != null && p.Prefab.Contains("itemstand")) q.StandItem = p.Item;
                    else if (p.Item != null) q.Items = new[] { p.Item };
                    q.Tilt = p.Tilt; q.Spin = p.Spin; q.Roll = p.Roll;
                    Plan.Pieces[i] = q;
                }
            }

            private int Put(string prefab, float x, float y, float z, float yaw, float sx, float sy, float sz, float? at)
            {
                if (prefab == null) return -1;
                if (sx == 0f) sx = sy = sz = 1f;
                // Without a measured box (or by pivot) the pivot goes to the point.
                if (at.HasValue && geo != null && geo.TryGet(prefab, out var b))
                {
                    Turn((b.MinX + b.MaxX) / 2f * sx, (b.MinZ + b.MaxZ) / 2f * sz, yaw, out float ox, out float oz);
                    x -= ox; z -= oz;
                    y -= (b.MinY + b.SizeY * at.Value) * sy;
                }
                bool scaled = sx != 1f || sy != 1f || sz != 1f;
                Plan.Pieces.Add(new Placement { Prefab = prefab, X = x, Y = y, Z = z, Yaw = Norm(yaw),
                    SX = scaled ? sx : 0f, SY = scaled ? sy : 0f, SZ = scaled ? sz : 0f });
                return Plan.Pieces.Count - 1;
            }

            public float Height(string prefab, float otherwise)
            { return geo != null && prefab != null && geo.TryGet(prefab, out var b) && b.SizeY > 0.05f ? b.SizeY : otherwise; }

            public float Depth(string prefab, float otherwise)
            { return geo != null && prefab != null && geo.TryGet(prefab, out var b) ? b.SizeZ : otherwise; }
        }

        /// <summary>A local offset turned by a yaw clockwise from north: (0, 1) turned by 90 is (1, 0).</summary>
        private static void Turn(float lx, float lz, float yaw, out float x, out float z)
        {
            double r = yaw * Math.PI / 180.0;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            x = lx * c + lz * s;
            z = -lx * s + lz * c;
        }

        private static float Norm(float yaw) { yaw %= 360f; return yaw < 0 ? yaw + 360f : yaw; }

        // ---------------------------------------------------------------
        //  One settlement's layout
        // ---------------------------------------------------------------

        private class Layout
        {
            private readonly SettlementPlanner p;
            private readonly TownTiles tiles;
            private readonly SettlementPlan plan;
            private readonly Ctx ctx;
            private readonly int grid;
            private readonly SortedDictionary<int, byte[]> floors = new SortedDictionary<int, byte[]>();
            private readonly List<Sign> signs;
            private readonly TownStyle style;
            private readonly string roof;
            private readonly bool roofs;
            private readonly HashSet<(int, int)> done = new HashSet<(int, int)>();
            private readonly HashSet<(int, int, int)> links = new HashSet<(int, int, int)>();
            private int secrets;

            public Layout(SettlementPlanner p, SettlementPlan plan, int grid, SortedDictionary<int, byte[]> raw, List<Sign> signs,
                (TownStyle walls, string roof) style, bool roofs)
            {
                this.p = p;
                tiles = p.tiles;
                this.plan = plan;
                ctx = new Ctx(plan, p.geo);
                this.grid = grid;
                this.signs = signs;
                this.style = style.walls;
                roof = style.roof;
                this.roofs = roofs;
                // Each floor as this grid reads it: a tile another stands for, a cell set by hand.
                tiles.TileAs.TryGetValue(grid, out var reads);
                foreach (var kv in raw)
                {
                    var m = (byte[])kv.Value.Clone();
                    for (int c = 0; c < m.Length; c++)
                    {
                        if (reads != null && reads.TryGetValue(m[c], out var b)) m[c] = b;
                        if (tiles.TileAt.TryGetValue((grid, c % N, c / N, kv.Key), out var at)) m[c] = at;
                    }
                    floors[kv.Key] = m;
                }
            }

            // ---- what a cell is ----

            private bool Has(int z, int x, int y) { return floors.ContainsKey(z) && x >= 0 && y >= 0 && x < N && y < N && floors[z][y * N + x] != Nothing; }
            private TileRule Rule(int z, int c) { return tiles[floors[z][c]]; }
            /// <summary>Off the ground floor, the open ground of the map is air above or rock below: no part of the place.</summary>
            private bool Real(int z, int x, int y) { return Has(z, x, y) && (z == 0 || !Rule(z, y * N + x).IsOutdoor); }
            private bool Solid(int z, int x, int y) { return Real(z, x, y) && Solid(Rule(z, y * N + x)); }
            private static bool Solid(TileRule r) { return r.IsBarrier || r.Kind == TileKind.Sign && r.SignPost == null; }
            private bool Open(int z, int x, int y) { return Real(z, x, y) && Walkable(Rule(z, y * N + x)); }
            /// <summary>Roofed over or floored: the inside of a building, its walls included.</summary>
            private bool Covered(int z, int c)
            {
                if (!Real(z, c % N, c / N)) return false;
                var r = Rule(z, c);
                return !r.IsOutdoor && r.Kind != TileKind.Roof && r.Kind != TileKind.Water;
            }

            private static bool Walkable(TileRule r)
            {
                if (r.Narrow) return false;
                switch (r.Kind)
                {
                    case TileKind.Ground: case TileKind.Crop: case TileKind.Door: case TileKind.Arch:
                    case TileKind.Stairs: case TileKind.LadderUp: case TileKind.LadderDown:
                        return true;
                    default: return false;
                }
            }

            private int Hash(int z, int c) { return (int)(((uint)(grid * 73856093) ^ (uint)(z * 19349663) ^ (uint)(c * 83492791)) % 1000003u); }
            private string Pick(TileRule r, int z, int c) { return r.Choices != null && r.Choices.Length > 0 ? r.Choices[Hash(z, c) % r.Choices.Length] : r.Prefab; }

            /// <summary>The first way round from `first` whose neighbour is open: the side something faces. -1 for none.</summary>
            private int OpenSide(int z, int c, int first = 2)
            {
                for (int k = 0; k < 4; k++)
                {
                    int d = (first + k) % 4;
                    if (Open(z, c % N + Dx[d], c / N + Dy[d])) return d;
                }
                return -1;
            }

            private static int Dir(float yaw) { return ((int)Math.Round(Norm(yaw) / 90f)) % 4; }

            private bool[] Grid(Dictionary<int, bool[]> d, int z) { return d.TryGetValue(z, out var g) ? g : d[z] = new bool[N * N]; }

            private void Link(int z0, int c, int z1)
            {
                if (floors.ContainsKey(z1) && links.Add((z0, c, z1))) plan.Links.Add((z0, c, z1));
            }

            private void Set(int i, Func<Placement, Placement> f) { if (i >= 0) plan.Pieces[i] = f(plan.Pieces[i]); }

            // ---- the whole place ----

            public void Run()
            {
                foreach (int z in floors.Keys) plan.Walk[z] = new bool[N * N];
                foreach (int z in floors.Keys)
                {
                    var walk = plan.Walk[z];
                    for (int c = 0; c < N * N; c++)
                    {
                        int x = c % N, y = c / N;
                        if (!Real(z, x, y)) continue;
                        var r = Rule(z, c);
                        if (z == 0)
                        {
                            plan.GroundPaint[c] = r.Paint;
                            plan.Water[c] = r.Kind == TileKind.Water;
                            if (r.Kind == TileKind.Crop || r.Kind == TileKind.FruitTree) plan.Garden[c] = true;
                        }
                        if (z < 0 && (!Solid(r) || r.IsOpening)) plan.Basement[c] = true;
                        walk[c] |= Walkable(r);
                        if (r.Narrow) Grid(plan.Squeeze, z)[c] = true;
                        Cell(z, c, r);
                    }
                }
                foreach (int z in floors.Keys) Floors(z);
                foreach (var s in signs) SignAt(s);
                if (floors.ContainsKey(0)) Garden();
                if (roofs) foreach (int z in floors.Keys) if (z >= 0) Roofs(z);
                foreach (int z in floors.Keys) Jails(z);
            }

            private void Cell(int z, int c, TileRule r)
            {
                int x = c % N, y = c / N;
                float px = plan.LocalX(x), pz = plan.LocalZ(y), py = plan.LevelY(z);
                foreach (var f in tiles.Armoury.Families)
                    if (Array.IndexOf(f.Cells, (int)floors[z][c]) >= 0) Armoury(f.ItemStand, f.Pieces, z, c);
                if (r.Drawbridge)
                {
                    int i = ctx.Stand(r.Prefab ?? style.Floor, px, py, pz, r.Yaw);
                    if (tiles.DrawbridgeHinge.TryGetValue(grid, out var hinge)) Set(i, q => q with { Look = "drawbridge:" + hinge });
                    return;
                }
                switch (r.Kind)
                {
                    case TileKind.Wall: case TileKind.Window: case TileKind.Door: case TileKind.Arch: case TileKind.Battlement:
                        Wall(z, c, r);
                        break;
                    case TileKind.Sign:
                        if (r.SignPost == null) Wall(z, c, r);
                        HangSign(z, c, r.Prefab ?? SignPrefab, r.SignPost, null);
                        break;
                    case TileKind.Tree: case TileKind.FruitTree: case TileKind.Crop:
                        ctx.Stand(Pick(r, z, c), px, py, pz, r.Kind == TileKind.Crop ? r.Yaw : Hash(z, c) % 360);
                        break;
                    case TileKind.FenceEW: case TileKind.FenceNS:
                        ctx.Stand(tiles.Cobble.Fence, px, py, pz, r.Kind == TileKind.FenceEW ? 0f : 90f);
                        break;
                    case TileKind.Stairs:
                        Stairs(z, c, r);
                        break;
                    case TileKind.LadderUp: case TileKind.LadderDown:
                        Ladder(z, c, r);
                        break;
                    case TileKind.BedHead:
                        Bed(z, c, r);
                        break;
                    case TileKind.Table:
                    {
                        string table = Pick(r, z, c) ?? "piece_table";
                        ctx.Stand(table, px, py, pz, r.Yaw);
                        float top = py + ctx.Height(table, 0.8f);
                        for (int k = 0; k < r.Candles; k++)
                            ctx.Stand(Candle, px + (k - (r.Candles - 1) / 2f) * 0.4f, top, pz, 0f);
                        break;
                    }
                    case TileKind.Chair:
                        Chair(z, c, r);
                        break;
                    case TileKind.Prop:
                        if (r.WallSide.HasValue && r.Parts == null)
                        {
                            // hung on the wall on that side, facing back into the tile
                            Turn(0f, 0.85f, r.WallSide.Value, out float ox, out float oz);
                            ctx.Centre(Pick(r, z, c), px + ox, py + 1.8f, pz + oz, r.WallSide.Value + 180f);
                        }
                        else if (r.Parts == null) ctx.Stand(Pick(r, z, c), px, py, pz, r.Yaw);
                        break;
                    case TileKind.Ground:
                        if (r.Grave) ctx.Stand(Plot, px, py, pz, r.Yaw);
                        if (r.Parts == null && Pick(r, z, c) != null) ctx.Stand(Pick(r, z, c), px, py, pz, r.Yaw);
                        break;
                }
                if (r.Parts != null && r.Kind != TileKind.Sign) ctx.Parts(r.Parts, px, py, pz, r.Yaw);
            }

            // ---- walls and what is set in them ----

            private void Wall(int z, int c, TileRule r)
            {
                // Below ground the rock is the wall; only the openings in it are built.
                if (z < 0 && !r.IsOpening) return;
                int x = c % N, y = c / N;
                float px = plan.LocalX(x), pz = plan.LocalZ(y), bottom = plan.LevelY(z), top = bottom + plan.Storey;
                bool ew = Solid(z, x - 1, y) || Solid(z, x + 1, y), ns = Solid(z, x, y - 1) || Solid(z, x, y + 1);
                if (!ew && !ns) { ew = Dir(r.Yaw) % 2 == 0; ns = !ew; }
                var axes = new List<float>();
                if (ew) axes.Add(0f);
                if (ns) axes.Add(90f);
                float along = axes[0];
                switch (r.Kind)
                {
                    case TileKind.Window:
                        foreach (var a in axes) Courses(px, bottom, bottom + 1f, pz, a, 0, null);
                        ctx.Stand(style.Sill, px, bottom + 1f, pz, along);
                        if (r.Viewport) Courses(px, bottom + 1f, bottom + 2.5f, pz, along, 0, "see_through");
                        foreach (var a in axes) Courses(px, bottom + 2.5f, top, pz, a, 0, null);
                        return;
                    case TileKind.Door:
                        Door(z, c, r, px, bottom, pz, along, ew);
                        return;
                    case TileKind.Arch:
                        // the arch's crown three metres up, the wall over it
                        ctx.Top(style.Arch, px, bottom + 3f, pz, along);
                        Courses(px, bottom + 3f, top, pz, along, 0, null);
                        return;
                }
                if (r.Build == WallBuild.Shelf)
                {
                    int d = OpenSide(z, c);
                    ctx.Stand(Pick(r, z, c), px, bottom, pz, d < 0 ? r.Yaw : d * 90f);
                    return;
                }
                int secret = r.Secret ? ++secrets : 0;
                foreach (var a in axes)
                {
                    if (r.Build == WallBuild.Cobble) Timber(px, bottom, top, pz, a);
                    else Courses(px, bottom, top, pz, a, secret, r.Tune ? "tune" : null);
                    if (r.Kind == TileKind.Battlement && r.Merlons) ctx.Stand(style.Merlon, px, top, pz, a);
                }
                // Behind a false wall, the door it hides.
                if (secret != 0) Set(ctx.Stand(style.Door, px, bottom, pz, along), q => q with { Hidden = secret });
            }

            /// <summary>Bricks laid from bottom to top, the last course in the small brick where a whole one would overshoot.</summary>
            private void Courses(float x, float bottom, float top, float z, float yaw, int secret, string look)
            {
                float h = ctx.Height(style.Brick, 1f), y = bottom;
                for (; y + h <= top + 0.01f; y += h) Mark(ctx.Stand(style.Brick, x, y, z, yaw), secret, look);
                if (top - y < 0.05f) return;
                string small = style.BrickSmall ?? style.Brick;
                float hs = ctx.Height(small, 1f);
                for (; y < top - 0.05f; y += hs) Mark(ctx.Stand(small, x, y, z, yaw), secret, look);
            }

            private void Mark(int i, int secret, string look)
            {
                if (secret != 0 || look != null) Set(i, q => q with { Secret = secret, Look = look });
            }

            /// <summary>A cottage's wall: a post the height of the storey and its logs.</summary>
            private void Timber(float x, float bottom, float top, float z, float yaw)
            {
                var cob = tiles.Cobble;
                string post = cob.Post4 ?? cob.Post;
                ctx.Stand(post, x, bottom, z, 0f, 1f, (top - bottom) / ctx.Height(post, top - bottom), 1f);
                string beam = cob.Beam ?? cob.Beam4;
                for (float y = bottom + 0.5f; y < top; y += 1f) ctx.Centre(beam, x, y, z, yaw + 90f);
            }

            private void Door(int z, int c, TileRule r, float px, float bottom, float pz, float along, bool ew)
            {
                if (done.Contains((z, c))) return;
                int x = c % N, y = c / N;
                float top = bottom + plan.Storey;
                // A door beside another along the wall is one double door (or one gate) across the two.
                int mate = ew ? c + 1 : c + N;
                bool pair = (ew ? x + 1 < N : y + 1 < N) && Real(z, mate % N, mate / N) && Rule(z, mate).Kind == TileKind.Door
                    && Rule(z, mate).Gate == r.Gate && !Rule(z, mate).Secret;
                string prefab = r.Gate ? style.Gate : pair ? style.DoubleDoor ?? style.Door : style.Door;
                float cx = px, cz = pz;
                if (pair)
                {
                    done.Add((z, mate));
                    cx = (px + plan.LocalX(mate % N)) / 2f;
                    cz = (pz + plan.LocalZ(mate / N)) / 2f;
                }
                int i = ctx.Stand(prefab, cx, bottom, cz, along);
                string look = r.Portcullis ? "portcullis" : r.Lock == "magic" ? "magic_lock" : null;
                Set(i, q => q with { Lock = r.Lock, Look = look });
                float over = bottom + ctx.Height(prefab, 2.5f);
                Courses(px, over, top, pz, along, 0, null);
                if (pair) Courses(plan.LocalX(mate % N), over, top, plan.LocalZ(mate / N), along, 0, null);
            }

            // ---- signs ----

            /// <summary>A sign from the signs' file, with its words, where its record puts it.</summary>
            private void SignAt(Sign s)
            {
                if (!Has(s.Z, s.X, s.Y)) return;
                int c = s.Y * N + s.X;
                var r = Rule(s.Z, c);
                // A sign tile has its sign already: the words go on it.
                if (r.Kind == TileKind.Sign)
                {
                    for (int i = plan.Pieces.Count - 1; i >= 0; i--)
                        if (plan.Pieces[i].Prefab == (r.Prefab ?? SignPrefab) && plan.CellAt(plan.Pieces[i].X, plan.Pieces[i].Z) == c
                            && Math.Abs(plan.Pieces[i].Y - plan.LevelY(s.Z)) < plan.Storey)
                        { Set(i, q => q with { Text = s.Text }); return; }
                }
                HangSign(s.Z, c, SignPrefab, Solid(r) ? null : r.SignPost ?? Post, s.Text);
            }

            /// <summary>A sign on a post, or on the face of its wall that looks onto open ground.</summary>
            private void HangSign(int z, int c, string prefab, string post, string text)
            {
                float px = plan.LocalX(c % N), pz = plan.LocalZ(c / N), py = plan.LevelY(z);
                int d = OpenSide(z, c);
                float yaw = d < 0 ? 180f : d * 90f;
                int i;
                if (post != null)
                {
                    ctx.Stand(post, px, py, pz, 0f);
                    i = ctx.Centre(prefab, px, py + 1.6f, pz, yaw);
                }
                else
                {
                    Turn(0f, ctx.Depth(style.Brick, 0.5f) / 2f + 0.05f, yaw, out float ox, out float oz);
                    i = ctx.Centre(prefab, px + ox, py + 2f, pz + oz, yaw);
                }
                if (text != null) Set(i, q => q with { Text = text });
            }

            // ---- ways between storeys ----

            /// <summary>Ladders: the climb goes to the open ground beside the ladder's other end.</summary>
            private void Ladder(int z, int c, TileRule r)
            {
                bool up = r.Kind == TileKind.LadderUp;
                int to = up ? z + 1 : z - 1;
                float px = plan.LocalX(c % N), pz = plan.LocalZ(c / N), py = plan.LevelY(z);
                int d = OpenSide(z, c, Dir(r.Yaw));
                float yaw = d < 0 ? r.Yaw : d * 90f;
                int i = ctx.Stand(up ? "u5_ladder_up" : "u5_ladder_down", px, py, pz, yaw);
                if (floors.ContainsKey(to))
                {
                    int e = OpenSide(to, c, Dir(yaw));
                    float reach = e < 0 ? 0f : 1.2f;
                    Turn(0f, reach, e * 90f, out float ox, out float oz);
                    Set(i, q => q with { Climb = true, ClimbX = px + ox, ClimbY = plan.LevelY(to) + 0.2f, ClimbZ = pz + oz,
                        ClimbVerb = up ? "Climb up" : "Climb down" });
                    Link(z, c, to);
                    Link(to, c, z);
                }
                // a hatch beside the hole, or a grate laid over it
                if (!up && r.Trapdoor) Set(ctx.Stand(r.Prefab, px, py, pz + plan.Tile / 2f, 0f), q => q with { Tilt = -80f });
                if (!up && r.Grate) Set(ctx.Centre(r.Prefab, px, py, pz, 0f), q => q with { Tilt = 90f });
            }

            /// <summary>Stairs up a storey: the foot faces open ground here, the top open floor above, and a turn joins them.</summary>
            private void Stairs(int z, int c, TileRule r)
            {
                int foot = OpenSide(z, c, Dir(r.Yaw));
                if (foot < 0) foot = Dir(r.Yaw);
                int head = floors.ContainsKey(z + 1) ? OpenSide(z + 1, c, foot) : -1;
                if (head < 0) head = (foot + 2) % 4;
                int turn = 360 + (head - foot + 4) % 4 * 90;
                float px = plan.LocalX(c % N), pz = plan.LocalZ(c / N);
                ctx.Stand(StairsPrefab(turn), px, plan.LevelY(z), pz, foot * 90f);
                // Where a body stands at each end: the landings, 1.6 m out from the newel.
                plan.Stands[(z, c)] = (px + 1.6f * Dx[foot], plan.LevelY(z), pz - 1.6f * Dy[foot]);
                if (!floors.ContainsKey(z + 1)) return;
                plan.Stands[(z + 1, c)] = (px + 1.6f * Dx[head], plan.LevelY(z + 1), pz - 1.6f * Dy[head]);
                Grid(plan.Walk, z + 1)[c] = true;
                Link(z, c, z + 1);
                Link(z + 1, c, z);
            }

            /// <summary>Holes in a floor: under a ladder down, over stairs.</summary>
            private bool Hole(int z, int c)
            {
                return Real(z, c % N, c / N) && Rule(z, c).Kind == TileKind.LadderDown
                    || Real(z - 1, c % N, c / N) && Rule(z - 1, c).Kind == TileKind.Stairs;
            }

            /// <summary>The floor slabs: every storey above the ground, and the ground over a basement. A whole run of
            /// slab-lengths takes the long slab; what is left, a floor piece each.</summary>
            private void Floors(int z)
            {
                if (z < 0) return;
                for (int y = 0; y < N; y++)
                {
                    int run = 0;
                    for (int x = 0; x <= N; x++)
                    {
                        int c = y * N + x;
                        bool floored = x < N && !Hole(z, c) && (z > 0 ? Real(z, x, y) : plan.Basement[c] && Has(0, x, y));
                        if (floored) { run++; continue; }
                        int from = x - run, len = style.SlabLength;
                        while (run > 0)
                        {
                            if (style.Slab != null && len > 1 && run >= len)
                            {
                                ctx.Top(style.Slab, (plan.LocalX(from) + plan.LocalX(from + len - 1)) / 2f, plan.LevelY(z), plan.LocalZ(y), 0f);
                                from += len; run -= len;
                            }
                            else
                            {
                                ctx.Top(style.Floor ?? style.Slab, plan.LocalX(from), plan.LevelY(z), plan.LocalZ(y), 0f);
                                from++; run--;
                            }
                        }
                    }
                }
            }

            // ---- furniture with a seat ----

            private void Bed(int z, int c, TileRule r)
            {
                int x = c % N, y = c / N, d = -1;
                for (int k = 0; k < 4 && d < 0; k++)
                    if (Real(z, x + Dx[k], y + Dy[k]) && Rule(z, (y + Dy[k]) * N + x + Dx[k]).Kind == TileKind.BedFoot) d = k;
                float yaw = d < 0 ? r.Yaw : d * 90f;
                string bed = Pick(r, z, c) ?? "bed";
                float px = plan.LocalX(x), pz = plan.LocalZ(y), py = plan.LevelY(z);
                ctx.Stand(bed, px, py, pz, yaw);
                var seat = new Seat { X = px, Y = py + ctx.Height(bed, 0.5f), Z = pz, Yaw = yaw, Bed = true };
                plan.Seats[(z, c)] = seat;
                if (d >= 0) plan.Seats[(z, c + Dy[d] * N + Dx[d])] = seat;
            }

            private void Chair(int z, int c, TileRule r)
            {
                int x = c % N, y = c / N;
                float yaw = r.Yaw;
                // A chair at a table faces it.
                for (int k = 0; k < 4; k++)
                    if (Real(z, x + Dx[k], y + Dy[k]) && Rule(z, (y + Dy[k]) * N + x + Dx[k]).Kind == TileKind.Table) { yaw = k * 90f; break; }
                string chair = Pick(r, z, c) ?? "piece_chair";
                float? at = null;
                if (tiles.ChairAt.TryGetValue((grid, x, z * N + y), out var given)) { chair = given.prefab ?? chair; at = given.seat; }
                float px = plan.LocalX(x), pz = plan.LocalZ(y), py = plan.LevelY(z);
                ctx.Stand(chair, px, py, pz, yaw);
                plan.Seats[(z, c)] = new Seat { X = px, Y = py + (at ?? ctx.Height(chair, 1f) * 0.45f), Z = pz, Yaw = yaw };
            }

            /// <summary>A display of arms: the stand, and an item stand at each of its heights, hung with the family's pieces in turn.</summary>
            private void Armoury(string itemStand, string[] pieces, int z, int c)
            {
                var a = tiles.Armoury;
                int d = OpenSide(z, c);
                float yaw = d < 0 ? 0f : d * 90f, px = plan.LocalX(c % N), pz = plan.LocalZ(c / N), py = plan.LevelY(z);
                ctx.Stand(a.Stand, px, py, pz, yaw);
                for (int k = 0; k < a.Rows.Length && pieces.Length > 0; k++)
                {
                    string item = pieces[(Hash(z, c) + k) % pieces.Length];
                    Set(ctx.Centre(itemStand, px, py + a.Rows[k], pz, yaw), q => q with { StandItem = item, Look = "bare_stand" });
                }
            }

            // ---- the yard and the roofs ----

            /// <summary>Bushes and flower beds on some of the open grass of the settlements the garden names.</summary>
            private void Garden()
            {
                var g = tiles.Garden;
                if (Array.IndexOf(g.Locations, grid) < 0) return;
                var grass = Enumerable.Range(0, N * N)
                    .Where(c => Has(0, c % N, c / N) && plan.Walk[0][c] && Rule(0, c).Kind == TileKind.Ground && Rule(0, c).Paint == Paint.None
                        && Rule(0, c).Prefab == null && Rule(0, c).Parts == null)
                    .OrderBy(c => Hash(1, c)).Take(g.MaxTiles);
                foreach (int c in grass)
                {
                    plan.Garden[c] = true;
                    float px = plan.LocalX(c % N), pz = plan.LocalZ(c / N);
                    void Scatter(string[] names, int count, int salt)
                    {
                        for (int k = 0; k < count && names.Length > 0; k++)
                        {
                            int h = Hash(salt + k, c);
                            ctx.Stand(names[h % names.Length], px + (h % 7 - 3) * 0.25f, 0f, pz + (h / 7 % 7 - 3) * 0.25f, h % 360);
                        }
                    }
                    Scatter(g.Bushes, g.BushesPerTile, 10);
                    Scatter(g.Flowers, g.FlowersPerTile, 50);
                }
            }

            /// <summary>Roofs over each storey's covered cells that nothing is built over, in the cottage roof where a
            /// cottage's timber walls hold it up: slopes down to the eaves, corners, and the top between.</summary>
            private void Roofs(int z)
            {
                // Under a roof: the rooms, and the walls round them.
                var inside = new bool[N * N];
                for (int c = 0; c < N * N; c++)
                    if (!inside[c] && !Solid(z, c % N, c / N) && Room(z, c).cells is List<int> room)
                        foreach (int r in room) inside[r] = true;
                var over = new bool[N * N];
                for (int c = 0; c < N * N; c++)
                {
                    int x = c % N, y = c / N;
                    bool walled = Solid(z, x, y) && Enumerable.Range(0, 9).Any(k =>
                        x + k % 3 - 1 >= 0 && y + k / 3 - 1 >= 0 && x + k % 3 - 1 < N && y + k / 3 - 1 < N && inside[(y + k / 3 - 1) * N + x + k % 3 - 1]);
                    over[c] = (inside[c] || walled) && !Covered(z + 1, c) && !Hole(z + 1, c);
                }
                var seen = new bool[N * N];
                for (int c0 = 0; c0 < N * N; c0++)
                {
                    if (!over[c0] || seen[c0]) continue;
                    var part = new List<int>();
                    var q = new Queue<int>();
                    q.Enqueue(c0); seen[c0] = true;
                    while (q.Count > 0)
                    {
                        int c = q.Dequeue();
                        part.Add(c);
                        for (int k = 0; k < 4; k++)
                        {
                            int x = c % N + Dx[k], y = c / N + Dy[k];
                            if (x < 0 || y < 0 || x >= N || y >= N || seen[y * N + x] || !over[y * N + x]) continue;
                            seen[y * N + x] = true;
                            q.Enqueue(y * N + x);
                        }
                    }
                    bool cottage = part.Any(c => Solid(z, c % N, c / N) && Rule(z, c).Build == WallBuild.Cobble);
                    if (!tiles.Roofs.TryGetValue(cottage ? tiles.CottageRoof : roof, out var set)
                        && !tiles.Roofs.TryGetValue(roof ?? "", out set)) continue;
                    foreach (int c in part) RoofPiece(set, over, z + 1, c);
                }
            }

            private void RoofPiece(RoofSet set, bool[] over, int level, int c)
            {
                int x = c % N, y = c / N;
                bool Under(int k) { int u = x + Dx[k], v = y + Dy[k]; return u >= 0 && v >= 0 && u < N && v < N && over[v * N + u]; }
                float px = plan.LocalX(x), pz = plan.LocalZ(y), py = plan.LevelY(level);
                var open = Enumerable.Range(0, 4).Where(k => !Under(k)).ToList();
                if (open.Count == 0)
                {
                    // Under the top, or an inner corner where a diagonal is open.
                    for (int k = 0; k < 4; k++)
                    {
                        int u = x + Dx[k] + Dx[(k + 1) % 4], v = y + Dy[k] + Dy[(k + 1) % 4];
                        if (u >= 0 && v >= 0 && u < N && v < N && !over[v * N + u] && set.ICorner != null)
                        { ctx.Stand(set.ICorner, px, py, pz, k * 90f); return; }
                    }
                    ctx.Stand(set.Top ?? set.Slope, px, py + set.Rise, pz, 0f);
                    return;
                }
                // two open sides side by side: an outer corner, the triangle's corner where the set has one
                for (int k = 0; k < 4; k++)
                    if (open.Count == 2 && open.Contains(k) && open.Contains((k + 1) % 4))
                    { ctx.Stand(set.Triangles ? set.Corner : set.OCorner ?? set.Slope, px, py, pz, k * 90f); return; }
                ctx.Stand(open.Count >= 3 && set.Triangles ? set.Corner2 ?? set.Slope : set.Slope, px, py, pz, open[0] * 90f);
            }

            // ---- rooms: the inn's and the jail's ----

            /// <summary>The room round a cell: everything inside reached without crossing a wall or an opening, with the
            /// openings round it; null when it runs out into the open.</summary>
            private (List<int> cells, List<int> openings) Room(int z, int start)
            {
                var cells = new List<int>();
                var openings = new HashSet<int>();
                var seen = new HashSet<int> { start };
                var q = new Queue<int>();
                q.Enqueue(start);
                while (q.Count > 0)
                {
                    int c = q.Dequeue(), x = c % N, y = c / N;
                    if (!Covered(z, c)) return (null, null);
                    cells.Add(c);
                    for (int k = 0; k < 4; k++)
                    {
                        int u = x + Dx[k], v = y + Dy[k];
                        if (u < 0 || v < 0 || u >= N || v >= N) return (null, null);
                        int n = v * N + u;
                        if (Solid(z, u, v)) { if (Rule(z, n).IsOpening) openings.Add(n); continue; }
                        if (seen.Add(n)) q.Enqueue(n);
                    }
                }
                return (cells, openings.ToList());
            }

            /// <summary>The inn's room round its bed, on each storey where the bed is.</summary>
            public void InnRoom(int bed)
            {
                foreach (int z in floors.Keys)
                {
                    if (!plan.Seats.TryGetValue((z, bed), out var seat) || !seat.Bed) continue;
                    var rooms = Grid(plan.InnRooms, z);
                    var (cells, _) = Room(z, bed);
                    foreach (int c in cells ?? new List<int> { bed }) rooms[c] = true;
                }
            }

            /// <summary>Jail cells: rooms shut in by locked doors alone, without a window.</summary>
            private void Jails(int z)
            {
                var seen = new HashSet<int>();
                for (int door = 0; door < N * N; door++)
                {
                    if (!Real(z, door % N, door / N) || Rule(z, door).Kind != TileKind.Door || Rule(z, door).Lock == null) continue;
                    for (int k = 0; k < 4; k++)
                    {
                        int u = door % N + Dx[k], v = door / N + Dy[k];
                        if (!Real(z, u, v) || Solid(z, u, v) || seen.Contains(v * N + u)) continue;
                        var (cells, openings) = Room(z, v * N + u);
                        if (cells == null) continue;
                        seen.UnionWith(cells);
                        if (openings.All(o => Rule(z, o).Kind == TileKind.Door && Rule(z, o).Lock != null))
                            foreach (int c in cells) Grid(plan.Cells, z)[c] = true;
                    }
                }
            }
        }
    }
}
