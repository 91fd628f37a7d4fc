using System;
using System.Collections.Generic;
using System.Text;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// Sorts a raw dungeon tile byte into the class that decides how it is built and whether it can
    /// be walked; any byte not listed falls through to Floor.
    /// </summary>
    public static class DungeonTiles
    {
        public static DTile Class(byte t)
        {
            // Exact cases are tried before the ranges in default, so a listed byte inside a range
            // keeps its listed class (0x6A and 0x6B are Planks though 0x60 to 0x6F is Water).
            switch (t)
            {
                case 0x0B: case 0x0C: case 0x0D: case 0x0F: case 0x42: case 0x4B:
                case 0x4D: case 0x4E: case 0x4F: case 0x5A: case 0xFE: case 0xFF:
                    return DTile.Solid;
                case 0x8F: return DTile.Lava;
                case 0x1D: case 0x40: case 0x48: case 0x49: case 0x6A: case 0x6B:
                    return DTile.Planks;
                case 0x01: case 0x02: case 0x03: case 0xD4:
                    return DTile.Water;
                case 0x97: case 0x98: case 0x99: case 0xB8: case 0xB9: case 0xBA: case 0xBB:
                    return DTile.Door;
                case 0xC8: case 0xC9:
                    return DTile.Ladder;
                case 0x04: case 0x05: case 0x06: case 0x07: case 0x08: case 0x09:
                case 0x0A: case 0x1E: case 0x1F:
                    return DTile.Earth;
                default:
                    // The ranges are tested in order, but none overlap, so the order among them
                    // does not change the result.
                    if (t >= 0x50 && t <= 0x57) return DTile.Solid;
                    if (t >= 0x70 && t <= 0x7F) return DTile.Solid;
                    if (t >= 0x60 && t <= 0x6F) return DTile.Water;
                    if (t >= 0xE4 && t <= 0xE7) return DTile.Water;
                    if (t >= 0x20 && t <= 0x37) return DTile.Earth;
                    return DTile.Floor;
            }
        }

        /// <summary>
        /// Every class but Solid counts as open, so water, lava and doors all let a door read as
        /// set across a passage.
        /// </summary>
        public static bool Open(DTile c) { return c != DTile.Solid; }

        /// <summary>
        /// Only three door bytes carry a lock; every other door, and every non-door, gets null.
        /// </summary>
        public static string Lock(byte t)
        {
            if (t == 0xB9 || t == 0xBB) return "key";
            if (t == 0x99) return "magic";
            return null;
        }

        public static char Glyph(DTile c)
        {
            switch (c)
            {
                case DTile.Solid: return '#';
                case DTile.Floor: return '.';
                case DTile.Earth: return ',';
                case DTile.Planks: return '=';
                case DTile.Water: return '~';
                case DTile.Lava: return '^';
                case DTile.Door: return '+';
                case DTile.Ladder: return 'H';
                default: return '?';
            }
        }
    }

    /// <summary>One level of a dungeon laid out as a plan: what tile sits where, what to walk, what to touch.</summary>
    public class DungeonLevelPlan
    {
        /// <summary>
        /// A cell is 11 by 11 tiles and a level 8 by 8 cells, so a level is 88 tiles on a side and
        /// the cell middle is local tile 5.
        /// </summary>
        public const int CellTiles = 11;
        public const int Cells = 8;
        public const int Tiles = CellTiles * Cells;
        public const int Centre = CellTiles / 2;
        public const float Tile = 2f;
        public const float Height = 6f;
        public const float Slab = 2f;
        /// <summary>Blocks between storeys.</summary>
        public const float Spacing = 8f;

        /// <summary>
        /// Cells are stored row-major, index = cy * 8 + cx; cellTiles follows the same index and
        /// stays null until SetTiles fills it.
        /// </summary>
        private readonly byte[] cells = new byte[Cells * Cells];
        private readonly byte[][] cellTiles = new byte[Cells * Cells][];
        public readonly List<DFeature> Features = new List<DFeature>();
        /// <summary>
        /// Holes are keyed by tile position reduced into 0..87, which FloorHole and CeilingHole
        /// also do, so a lookup past the edge wraps like TileAt.
        /// </summary>
        private readonly HashSet<(int U, int V)> floorHoles = new HashSet<(int, int)>();
        private readonly HashSet<(int U, int V)> ceilingHoles = new HashSet<(int, int)>();

        public readonly int Dungeon;
        public readonly int Level;
        public readonly DungeonStyle Style;

        public DungeonLevelPlan(int dungeon, int level, DungeonStyle style)
        {
            Dungeon = dungeon;
            Level = level;
            Style = style;
        }

        /// <summary>Which cell. High nibble is what it is; low nibble is which room map, or which hallway shape.</summary>
        public byte Cell(int cx, int cy) { return cells[((cy & 7) * Cells) + (cx & 7)]; }

        /// <summary>
        /// Takes the raw 0..63 index with no wrapping.
        /// </summary>
        public byte CellByIndex(int i) { return cells[i]; }

        public byte[] CellTileMap(int i) { return cellTiles[i]; }

        /// <summary>Map coordinates are global tiles: cell coordinate times eleven plus the local one. So a tile belongs to a cell by flooring.</summary>
        public static int FloorDiv(int a, int b) { return a < 0 ? -((-a + b - 1) / b) : a / b; }
        /// <summary>
        /// Stays non-negative for negative a: Mod(-1, 8) is 7 where -1 % 8 is -1.
        /// </summary>
        public static int Mod(int a, int b) { return ((a % b) + b) % b; }

        /// <summary>
        /// Returns the wrapped cell index and the tile inside it. For u = -1: cx = -1, lx = 10, and
        /// the cell column is 7, so the level wraps round.
        /// </summary>
        public static int CellOf(int u, int v, out int lx, out int ly)
        {
            int cx = FloorDiv(u, CellTiles), cy = FloorDiv(v, CellTiles);
            lx = u - cx * CellTiles;
            ly = v - cy * CellTiles;
            // lx and ly come from the unwrapped cx and cy, so they are always 0..10 even when the
            // cell index wraps.
            return Mod(cy, Cells) * Cells + Mod(cx, Cells);
        }

        /// <summary>What stands on a global tile. Past the map the cells wrap round.</summary>
        public byte TileAt(int u, int v)
        {
            int lx, ly;
            int cell = CellOf(u, v, out lx, out ly);
            // Throws if the cell's tiles were never set.
            return cellTiles[cell][ly * CellTiles + lx];
        }

        public DTile ClassAt(int u, int v) { return DungeonTiles.Class(TileAt(u, v)); }

        /// <summary>World position of a global tile's centre, in dungeon-local block coordinates. The dungeon scene's origin sits at tile (44, 44).</summary>
        public static (float X, float Z) Local(double u, double v)
        {
            // Each tile is 2 blocks and V grows south while Z grows north, so Z is negated. Tile
            // (44, 44) gives (1, -1), the centre of the tile at the origin.
            return ((float)((u + 0.5 - 44) * Tile), (float)((44 - v - 0.5) * Tile));
        }

        /// <summary>The other way round, for placing something in a cell: which tile does this block world position fall on.</summary>
        public static (double U, double V) TileAtLocal(float x, float z) { return (x / Tile + 44.0 - 0.5, 44.0 - z / Tile - 0.5); }

        /// <summary>Every cell is eleven squares, so its middle is (cell % 8) * 11 + 5.</summary>
        public static (int U, int V) CellCentre(int cell) { return (cell % Cells * CellTiles + Centre, cell / Cells * CellTiles + Centre); }

        public bool FloorHole(int u, int v) { return floorHoles.Contains((Mod(u, Tiles), Mod(v, Tiles))); }
        public bool CeilingHole(int u, int v) { return ceilingHoles.Contains((Mod(u, Tiles), Mod(v, Tiles))); }

        /// <summary>
        /// Copies the first 64 bytes only; the source must hold at least that many.
        /// </summary>
        internal void Set(byte[] levelCells)
        {
            Buffer.BlockCopy(levelCells, 0, cells, 0, Cells * Cells);
        }

        internal void SetTiles(int cell, byte[] tiles) { cellTiles[cell] = tiles; }

        /// <summary>
        /// Stored as given, without Mod, so callers must pass coordinates already in 0..87 or
        /// FloorHole will not find them.
        /// </summary>
        internal void HoleBelow(int u, int v) { floorHoles.Add((u, v)); }
        internal void HoleAbove(int u, int v) { ceilingHoles.Add((u, v)); }

        public string Draw()
        {
            var s = new StringBuilder();
            // Prints one character per tile, 88 by 88, with a floor hole shown as 'o' over
            // whatever the tile is.
            for (int v = 0; v < Tiles; v++)
            {
                for (int u = 0; u < Tiles; u++) s.Append(FloorHole(u, v) ? 'o' : DungeonTiles.Glyph(ClassAt(u, v)));
                s.Append('\n');
            }
            return s.ToString();
        }
    }

    /// <summary>Turns a dungeon's eight stored levels into levels of 11x11-tile cells: every hallway laid out from its
    /// neighbours, every room drawn from its combat map, and everything that is an object on a tile rather than a tile
    /// recorded as a feature.</summary>
    public class DungeonPlanner
    {
        private readonly U5Data data;
        private readonly TownTiles tiles;
        private readonly PieceGeometry geo;

        /// <summary>
        /// Indexed by a hallway cell's high nibble shifted down; 0 means the middle tile is left as
        /// floor.
        /// </summary>
        private static readonly byte[] CentreTiles = { 0, 200, 201, 200, 220, 216, 0, 0 };
        /// <summary>North, east, south, west.</summary>
        public static readonly int[] Dx = { 0, 1, 0, -1 };
        public static readonly int[] Dy = { -1, 0, 1, 0 };
        /// <summary>
        /// Yaw[d] matches Dx and Dy at the same index, so direction 1, east, faces 90 degrees.
        /// </summary>
        public static readonly float[] Yaw = { 0f, 90f, 180f, 270f };

        /// <param name="tiles">Lets the planner place the things a tile is (bed, chest, brazier, statue…). Without them
        /// a level draws without furniture.</param>
        /// <param name="geo">Real extents, so such a piece stands on its tile rather than on its pivot.</param>
        public DungeonPlanner(U5Data data, TownTiles tiles = null, PieceGeometry geo = null)
        { this.data = data; this.tiles = tiles; this.geo = geo; }

        /// <summary>The floor plans as stored, before anything has changed them.</summary>
        public byte[] InitialCells(int dungeon)
        {
            // All eight levels side by side, 64 bytes each, level l starting at l * 64.
            var c = new byte[DungeonInfo.Levels * 64];
            for (int l = 0; l < DungeonInfo.Levels; l++)
                for (int y = 0; y < DungeonLevelPlan.Cells; y++)
                    for (int x = 0; x < DungeonLevelPlan.Cells; x++) c[(l * 64) + (y * DungeonLevelPlan.Cells) + x] = data.Dungeons.Cell(dungeon, l, x, y).Raw;
            return c;
        }

        public CombatMap Room(int dungeon, int room) { return data.DungeonRooms[DungeonInfo.RoomIndex(dungeon, room)]; }

        /// <param name="cells">All eight levels; only this one is counted.</param>
        /// <param name="changed">Level, cell, and map position, to the tile a script has put there since.</param>
        public DungeonLevelPlan Level(int dungeon, int level, byte[] cells, IReadOnlyDictionary<(int Level, int Cell, int X, int Y), byte> changed = null)
        {
            var style = DungeonInfo.Style(dungeon);
            var plan = new DungeonLevelPlan(dungeon, level, style);
            // Only this level's 64 bytes are copied, so neighbour lookups wrap within the level
            // and never read another one.
            var levelCells = new byte[64];
            Buffer.BlockCopy(cells, level * 64, levelCells, 0, 64);
            plan.Set(levelCells);

            byte wall = DungeonInfo.WallTile(style), floor = DungeonInfo.FloorTile(style);

            for (int cell = 0; cell < 64; cell++)
            {
                int cx = cell % DungeonLevelPlan.Cells, cy = cell / DungeonLevelPlan.Cells;
                byte c = levelCells[cell];
                int hi = c & 0xF0;

                byte[] t;
                // High nibble 0xF0 or 0xA0 is a room: its tiles come from the room's map, and a
                // script's change for the same level, cell and position wins over it.
                if (hi == 0xF0 || hi == 0xA0)
                {
                    var room = Room(dungeon, c & 0x0F);
                    t = new byte[DungeonLevelPlan.CellTiles * DungeonLevelPlan.CellTiles];
                    for (int y = 0; y < DungeonLevelPlan.CellTiles; y++)
                        for (int x = 0; x < DungeonLevelPlan.CellTiles; x++)
                        {
                            byte o;
                            t[y * DungeonLevelPlan.CellTiles + x] = changed != null && changed.TryGetValue((level, cell, x, y), out o) ? o : room.Tiles[y, x];
                        }
                }
                else if (!IsWall(hi))
                {
                    int doorLine;
                    t = Hallway(c, d => (byte)(plan.Cell(cx + Dx[d], cy + Dy[d]) & 0xF0), wall, floor, out doorLine);
                }
                else
                {
                    t = new byte[DungeonLevelPlan.CellTiles * DungeonLevelPlan.CellTiles];
                    // A wall cell is solid all through.
                    for (int i = 0; i < t.Length; i++) t[i] = 0xFF;
                }
                plan.SetTiles(cell, t);
            }

            // Runs only after every cell's tiles are set, because RoomFeatures reads the finished
            // tile maps.
            for (int cell = 0; cell < 64; cell++) Features(plan, cell, cells);
            return plan;
        }

        /// <summary>
        /// These three high nibbles are the ones a hallway treats as a wall.
        /// </summary>
        private static bool IsWall(int hi) { return hi == 0xB0 || hi == 0xC0 || hi == 0xD0; }

        /// <summary>A hallway cell's tiles: a floor walled in, opened towards each neighbour that is not a wall.</summary>
        /// <param name="doorLine">Which line the door covers: 0 when the wall is to the north, 3 when it is to the west, -1 for none.</param>
        public static byte[] Hallway(byte own, Func<int, byte> neighbourHi, byte wall, byte floor, out int doorLine)
        {
            var t = new byte[DungeonLevelPlan.CellTiles * DungeonLevelPlan.CellTiles];
            // Starts with floor everywhere, then rings rows and columns 1 and 9 with wall; rows
            // and columns 0 and 10 stay floor until WallSide seals them.
            for (int i = 0; i < t.Length; i++) t[i] = floor;

            // The cell's own eleven by eleven is surrounded by a wall, with an opening wherever the neighbour goes.
            for (int i = 0; i < DungeonLevelPlan.CellTiles; i++)
            {
                t[1 * DungeonLevelPlan.CellTiles + i] = wall;
                t[9 * DungeonLevelPlan.CellTiles + i] = wall;
                t[i * DungeonLevelPlan.CellTiles + 1] = wall;
                t[i * DungeonLevelPlan.CellTiles + 9] = wall;
            }
            // Indices 0, 10, 110 and 120 are the four corner tiles of the 11 by 11 grid.
            t[0] = t[10] = t[110] = t[120] = 0xFF; // the corners are not part of the cell

            int ownHi = own & 0xF0;
            // Only high nibbles 0x10 to 0x70 can put a tile in the middle, index 60, which is (5,
            // 5).
            if (ownHi > 0 && ownHi < 0x80 && CentreTiles[ownHi >> 4] != 0) t[60] = CentreTiles[ownHi >> 4];

            for (int d = 0; d < 4; d++)
            {
                byte n = neighbourHi(d);
                // A neighbour below 0xA0 opens tiles 2 to 8 of the shared side, nearly the full
                // width; a room, wall or door neighbour does not.
                if (n < 0xA0) Opening(t, d, 2, 7, floor);
                // A wall neighbour seals the outer edge; any other neighbour opens at least tiles
                // 3 to 7 on that side.
                if (IsWall(n)) WallSide(t, d, ownHi, wall); else Opening(t, d, 3, 5, floor);
            }

            // A door cell puts its door across the middle, facing the wall beside it.
            doorLine = -1;
            // A door cell takes the north wall first and the west one only if north is not a wall.
            if (ownHi == 0xE0)
            {
                if (IsWall(neighbourHi(0))) doorLine = 0; else if (IsWall(neighbourHi(3))) doorLine = 3;
                // The indices are written as x * 11 + 5, so the line runs down column 5 on the
                // north case and along row 5 on the west case. 0xB8 sits in the middle with wall
                // either side.
                if (doorLine == 0) for (int x = 2; x <= 8; x++) t[x * 11 + 5] = (x == 5) ? (byte)0xB8 : wall;
                if (doorLine == 3) for (int y = 2; y <= 8; y++) t[5 * 11 + y] = (y == 5) ? (byte)0xB8 : wall;
            }
            return t;
        }

        /// <summary>
        /// from and count pick the run along the side; the row or column is fixed at 1 or 9, just
        /// inside the edge.
        /// </summary>
        private static void Opening(byte[] t, int dir, int from, int count, byte floor)
        {
            for (int i = 0; i < count; i++)
            {
                int v = from + i;
                switch (dir)
                {
                    case 0: t[1 * 11 + v] = floor; break;
                    case 1: t[v * 11 + 9] = floor; break;
                    case 2: t[9 * 11 + v] = floor; break;
                    default: t[v * 11 + 1] = floor; break;
                }
            }
        }

        /// <summary>Where there is no passage the gap is a wall the width of the cell.</summary>
        private static void WallSide(byte[] t, int dir, int ownHi, byte wall)
        {
            // Fills the outermost row or column, 0 or 10, with solid, outside the cell's own wall
            // ring.
            for (int i = 0; i < DungeonLevelPlan.CellTiles; i++)
            {
                switch (dir)
                {
                    case 0: t[0 * 11 + i] = 0xFF; break;
                    case 1: t[i * 11 + 10] = 0xFF; break;
                    case 2: t[10 * 11 + i] = 0xFF; break;
                    default: t[i * 11 + 0] = 0xFF; break;
                }
            }
            // Where the door is, a hallway keeps its own piece of wall around it rather than the neighbour's bare side.
            if (dir == 0 && ownHi == 0xE0) { t[8 * 11 + 5] = wall; t[2 * 11 + 5] = wall; }
            if (dir == 3 && ownHi == 0xE0) { t[5 * 11 + 8] = wall; t[5 * 11 + 2] = wall; }
        }

        /// <summary>The features on one cell: ladders, chests, fountains, pits, traps, fields, secret passages and doors
        /// from its type; from a room, what its own map holds.</summary>
        private void Features(DungeonLevelPlan plan, int i, byte[] allCells)
        {
            // cx and cy are taken before the switch because the secret and door cases read the
            // neighbours through them.
            var cx = i % DungeonLevelPlan.Cells;
            var cy = i / DungeonLevelPlan.Cells;
            byte c = plan.CellByIndex(i);
            int hi = c & 0xF0;
            var (cu, cv) = DungeonLevelPlan.CellCentre(i);

            // A hole overhead leaves the ceiling open; away from a ladder it takes a grapple.
            if (hi < 0x90 && (c & 8) != 0)
            {
                plan.HoleAbove(cu, cv);
                // Ladder-up cells, 0x10 and 0x30, already reach the hole above, so no grapple is
                // added.
                if (hi != 0x10 && hi != 0x30)
                    Add(DFeatureKind.Grapple, cu, cv, c);
            }

            switch (hi)
            {
                case 0x10: // ladder up
                    Add(DFeatureKind.LadderUp, cu, cv, c); plan.HoleAbove(cu, cv); break;
                case 0x20: // ladder down
                    Add(DFeatureKind.LadderDown, cu, cv, c); plan.HoleBelow(cu, cv); break;
                case 0x30: // ladder both ways
                    Add(DFeatureKind.LadderUp, cu, cv, c); plan.HoleAbove(cu, cv);
                    // The downward ladder sits one tile south of the upward one so the two holes
                    // do not share a tile.
                    Add(DFeatureKind.LadderDown, cu, cv + 1, c); plan.HoleBelow(cu, cv + 1);
                    break;
                case 0x40:
                case 0x70:
                    Add(DFeatureKind.Chest, cu, cv, c); break;
                case 0x50:
                    Add(DFeatureKind.Fountain, cu, cv, c); Props(plan, NewCtx(), i, 0xD8, cu, cv); break;
                case 0x60:
                    // Only 0x60 and 0x68 in this group are pits with a hole below; every other low
                    // nibble is a trap.
                    if (c == 0x60 || c == 0x68)
                    { Add(DFeatureKind.Pit, cu, cv, c); plan.HoleBelow(cu, cv); }
                    else Add(DFeatureKind.Trap, cu, cv, c);
                    break;
                case 0x80:
                    Add(DFeatureKind.Field, cu, cv, c); break;
                case 0xD0:
                    // One secret passage for each neighbour that is not a wall, set 7 tiles out
                    // from the centre, just past the cell's edge on that side.
                    for (int d = 0; d < 4; d++)
                        if (!IsWall(plan.Cell(cx + Dx[d], cy + Dy[d]) & 0xF0))
                            Add(DFeatureKind.Secret, cu + Dx[d] * 7, cv + Dy[d] * 7, c, Yaw[d]);
                    break;
                case 0xE0:
                {
                    int doorLine;
                    // Only doorLine is used here; the tiles are thrown away, so wall and floor are
                    // passed as 0.
                    Hallway(c, d => (byte)(plan.Cell(cx + Dx[d], cy + Dy[d]) & 0xF0), 0, 0, out doorLine);
                    // Door line 0 (north) gets yaw 90, line 3 (west) gets 0, matching which way
                    // the door crosses.
                    if (doorLine >= 0) Add(DFeatureKind.Door, cu, cv, 0xB8, doorLine == 0 ? 90 : 0);
                    break;
                }
                case 0xA0:
                case 0xF0:
                    RoomFeatures(plan, i);
                    break;
            }

            void Add(DFeatureKind k, int u, int v, byte value, float yaw = 0f, string lockKind = null)
            {
                plan.Features.Add(new DFeature { Kind = k, U = u, V = v, Cell = i, Value = value, Yaw = yaw, Lock = lockKind });
            }
        }

        /// <summary>What is on a room cell's own eleven-by-eleven map: fields marked on its monster slots, ladders,
        /// doors with their locks, and every tile that is an object.</summary>
        private void RoomFeatures(DungeonLevelPlan plan, int i)
        {
            // room holds the tiles Level produced, script changes included, and not the stored
            // combat map.
            var room = plan.CellTileMap(i);
            // Global tile of the cell's top-left corner, not its centre as in Features.
            int cu = (i % DungeonLevelPlan.Cells) * DungeonLevelPlan.CellTiles, cv = (i / DungeonLevelPlan.Cells) * DungeonLevelPlan.CellTiles;
            var ctx = NewCtx();

            // A monster slot holding a field tile is a field on the map.
            var cmap = Room(plan.Dungeon, plan.CellByIndex(i) & 0x0F);
            for (int s = 0; s < 16; s++)
                if ((cmap.MonsterTiles[s] & 0xFC) == 0xE8)
                    plan.Features.Add(new DFeature { Kind = DFeatureKind.Field, U = cu + cmap.MonsterX[s], V = cv + cmap.MonsterY[s], Cell = i, Value = cmap.MonsterTiles[s] });

            for (int y = 0; y < DungeonLevelPlan.CellTiles; y++)
                for (int x = 0; x < DungeonLevelPlan.CellTiles; x++)
                {
                    byte tile = room[y * DungeonLevelPlan.CellTiles + x];
                    int u = cu + x, v = cv + y;
                    var cls = DungeonTiles.Class(tile);
                    if (tile == 0xC8)
                    { plan.Features.Add(new DFeature { Kind = DFeatureKind.LadderUp, U = u, V = v, Cell = i, Value = tile }); plan.HoleAbove(u, v); }
                    else if (tile == 0xC9 || tile == 0x86)
                    { plan.Features.Add(new DFeature { Kind = DFeatureKind.LadderDown, U = u, V = v, Cell = i, Value = tile }); plan.HoleBelow(u, v); }
                    else if (cls == DTile.Door)
                    {
                        // A door is turned 90 degrees when both tiles beside it east and west are
                        // open; a tile off the cell counts as closed.
                        bool across = Open(room, x - 1, y) && Open(room, x + 1, y);
                        plan.Features.Add(new DFeature { Kind = DFeatureKind.Door, U = u, V = v, Cell = i, Value = tile, Yaw = across ? 90 : 0, Lock = DungeonTiles.Lock(tile) });
                    }
                    else if (cls != DTile.Solid) Props(plan, ctx, i, tile, u, v);
                }
        }

        private SettlementPlanner.Ctx NewCtx()
        {
            // Null unless both tiles and geo were given, and Props then does nothing. Each call
            // gets a new, empty SettlementPlan that collects the pieces.
            return tiles == null || geo == null ? null : new SettlementPlanner.Ctx(new SettlementPlan(), geo);
        }

        /// <summary>The piece for a tile that is an object, placed through the settlement planner so that whatever comes with it is placed too.</summary>
        private void Props(DungeonLevelPlan plan, SettlementPlanner.Ctx ctx, int i, byte tile, int u, int v)
        {
            if (ctx == null) return;
            var rule = tiles[tile];
            // Pieces added after this count are the ones this tile made, and each becomes a
            // feature below.
            int before = ctx.Plan.Pieces.Count;
            var (x, z) = DungeonLevelPlan.Local(u, v);
            switch (rule.Kind)
            {
                case TileKind.Prop:
                    if (rule.WallSide.HasValue)
                    {
                        double r = rule.WallSide.Value * Math.PI / 180.0;
                        // Pushed 0.85 blocks from the tile centre towards the wall side and hung
                        // at height 1.8, facing back into the tile.
                        float ox = x + (float)Math.Sin(r) * 0.85f, oz = z + (float)Math.Cos(r) * 0.85f;
                        if (rule.Prefab != null && ctx.Known(rule.Prefab))
                            ctx.Centre(rule.Prefab, ox, 1.8f, oz, rule.WallSide.Value + 180f);
                    }
                    else if (rule.Parts != null)
                        ctx.Parts(rule.Parts, x, 0f, z, rule.Yaw);
                    else if (rule.Prefab != null && ctx.Known(rule.Prefab))
                        ctx.Stand(rule.Prefab, x, 0f, z, rule.Yaw);
                    break;
                case TileKind.Table:
                    ctx.Stand("piece_table", x, 0f, z, 0f);
                    break;
                case TileKind.Chair:
                    ctx.Stand("piece_chair", x, 0f, z, rule.Yaw);
                    break;
                case TileKind.BedHead:
                    ctx.Stand("bed", x, 0f, z, rule.Yaw);
                    break;
            }
            // A tile may produce several pieces, one feature each, all on the same tile.
            for (int k = before; k < ctx.Plan.Pieces.Count; k++)
                plan.Features.Add(new DFeature { Kind = DFeatureKind.Prop, U = u, V = v, Cell = i, Value = tile, Piece = ctx.Plan.Pieces[k] });
        }

        private static bool Open(byte[] t, int x, int y)
        {
            return x >= 0 && y >= 0 && x < DungeonLevelPlan.CellTiles && y < DungeonLevelPlan.CellTiles && DungeonTiles.Open(DungeonTiles.Class(t[y * DungeonLevelPlan.CellTiles + x]));
        }

        public string Describe(int dungeon, int level, byte[] cells = null)
        {
            // Without given cells the plan uses the stored floors before any change.
            cells = cells ?? InitialCells(dungeon);
            var plan = Level(dungeon, level, cells);
            var s = new StringBuilder($"{data.Location(DungeonInfo.Location(dungeon)).Name} level {level} ({plan.Style}, room set {DungeonInfo.RoomSet(dungeon)})\n");
            s.Append(plan.Draw());
            var count = new Dictionary<DFeatureKind, int>();
            foreach (var f in plan.Features) count[f.Kind] = count.TryGetValue(f.Kind, out var n) ? n + 1 : 1;
            foreach (var kv in count) s.Append($"{kv.Key} {kv.Value}  ");
            s.Append('\n');
            for (int i = 0; i < 64; i++)
            {
                byte c = plan.CellByIndex(i);
                int hi = c & 0xF0;
                if (hi != 0xF0 && hi != 0xA0) continue;
                var room = c & 0x0F;
                var monsters = new List<RoomMonster>();
                var objects = new List<RoomObject>();
                // Uses a fixed seed, 1, so the room contents listed are the same every time.
                DungeonInfo.RoomContents(data.Ovl, Room(dungeon, room), level, new Random(1), monsters, objects);
                s.Append($"room {room} at ({i % DungeonLevelPlan.Cells},{i / DungeonLevelPlan.Cells}){(DungeonInfo.Persistent(data.Ovl, dungeon, room) ? " (fills again)" : "")}: ");
                foreach (var m in monsters) s.Append($"{data.Ovl.CreatureName(m.Type)}@{m.X},{m.Y} ");
                foreach (var o in objects) s.Append($"[{o.Loot}]@{o.X},{o.Y} ");
                int trigs = DungeonInfo.Triggers(Room(dungeon, room)).Count;
                if (trigs > 0) s.Append($"{trigs} triggers");
                s.Append('\n');
            }
            return s.ToString();
        }
    }
}
