using System;
using System.Collections.Generic;
using System.Linq;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>One settlement laid out for building in the world: where every tile and every piece goes, and where the NPCs stand.
    /// Pure data, because the arithmetic that produces it (<see cref="SettlementPlanner"/>) must not need Unity to run.</summary>
    public class SettlementPlan
    {
        /// <summary>
        /// A settlement is 32 by 32 tiles; every per-cell array below is indexed cy * 32 + cx.
        /// </summary>
        public const int Size = 32;

        public Data.Location Location;
        public string Kind;
        public float Tile = 2.0f;
        public float Storey = 4.0f;
        public const float Slab = 1f;

        public float SpawnX;
        public float SpawnZ;
        public bool HasSpawn;

        public readonly List<Placement> Pieces = new List<Placement>();
        public readonly Paint[] GroundPaint = new Paint[Size * Size];
        public readonly bool[] Water = new bool[Size * Size];

        /// <summary>Cells under some part of a basement must not be built underneath: a house's crawl under its hall, a cellar under a street.</summary>
        public readonly bool[] Basement = new bool[Size * Size];

        /// <summary>The yard of whatever is raised on the tile.</summary>
        public readonly bool[] Garden = new bool[Size * Size];

        /// <summary>Whether any cell has a basement, and how deep one goes: a storey and its slab.</summary>
        public bool HasBasement { get { return Basement.Any(b => b); } }
        public float BasementDepth { get { return Storey + Slab; } }

        /// <summary>Standing tiles per level, keyed by level then cell. A tile not present is blocked, which is how a wall stops a character.
        /// An absent key means nothing has been marked walkable on that level, so everything is blocked.</summary>
        public readonly Dictionary<int, bool[]> Walk = new Dictionary<int, bool[]>();

        public readonly Dictionary<int, bool[]> Cells = new Dictionary<int, bool[]>();

        /// <summary>Where each inn room is, per level.</summary>
        public readonly Dictionary<int, bool[]> InnRooms = new Dictionary<int, bool[]>();

        /// <summary>Which storey a narrow passage sits on, so the wider body of a corridor is not walkable above it.</summary>
        public readonly Dictionary<int, bool[]> Squeeze = new Dictionary<int, bool[]>();

        /// <summary>Ways between storeys, one way each: from a level's cell up or down a ladder or stairs to the same cell on another level.</summary>
        public readonly List<(int Level, int Cell, int ToLevel)> Links = new List<(int, int, int)>();

        public readonly Dictionary<(int Level, int Cell), Seat> Seats = new Dictionary<(int, int), Seat>();
        public readonly Dictionary<(int Level, int Cell), (float X, float Y, float Z)> Stands = new Dictionary<(int, int), (float, float, float)>();

        /// <summary>World Y of a storey's floor, in the settlement's own space.
        /// Negative levels descend, and a storey includes its own floor slab, so one step down means dropping more than the raised height.</summary>
        public float LevelY(int z) { return z >= 0 ? Storey * z : Storey * z - Slab; }

        /// <summary>Where anything stands on a tile: its recorded stand if it has one, else the tile's centre on its storey's floor.</summary>
        public (float X, float Y, float Z) TilePos(int z, int cell)
        {
            return Stands.TryGetValue((z, cell), out var p) ? p : (LocalX(cell % Size), LevelY(z), LocalZ(cell / Size));
        }

        /// <summary>The cell under a point, clamped to the settlement. Travel works in tiles; the world it stands in is laid out in points.</summary>
        public int CellAt(float x, float z)
        {
            // Inverse of LocalX and LocalZ with rounding, clamped to 0..31 so a point outside
            // still maps to an edge cell. x = 0 gives 15.5, which rounds to 16.
            int cx = Math.Max(0, Math.Min(Size - 1, (int)Math.Round(x / Tile + (Size - 1) / 2.0)));
            int cy = Math.Max(0, Math.Min(Size - 1, (int)Math.Round((Size - 1) / 2.0 - z / Tile)));
            return cy * Size + cx;
        }

        public float HalfSize { get { return Size * Tile / 2f; } }
        public bool HasWater { get { return Water.Any(w => w); } }

        /// <summary>World position of a tile centre, in the settlement's own space, tile (15.5, 15.5) being the middle.</summary>
        public float LocalX(double tx) { return (float)((tx - (Size - 1) / 2.0) * Tile); }
        public float LocalZ(double ty) { return (float)(((Size - 1) / 2.0 - ty) * Tile); }
    }

    /// <summary>One piece of furniture or decoration on a settlement tile.</summary>
    public struct Placement
    {
        public string Prefab;
        public float X, Y, Z;
        public float Yaw;
        /// <summary>Scale of the piece; 0 when it is not scaled.</summary>
        public float SX;
        public float SY;
        public float SZ;
        public string Lock;   // "key" or "magic"
        public string Text;   // a sign's words
        public string[] Items; // what a chest or a shelf comes with
        public bool Climb;    // the piece can be climbed
        public float ClimbX, ClimbY, ClimbZ;
        public string ClimbVerb; // what climbing does
        public string Look;
        public string StandItem;
        public int Secret;
        public int Hidden;
        public float Tilt, Spin, Roll;   // the piece turned on axes other than upright
        /// <summary>
        /// Scale counts as set only when SX is non-zero; SY and SZ are not checked.
        /// </summary>
        public bool Scaled { get { return SX != 0f; } }
        public bool Turned { get { return Tilt != 0f || Spin != 0f || Roll != 0f; } }

        public override string ToString() { return $"{Prefab} ({X:0.##}, {Y:0.##}, {Z:0.##}) yaw {Yaw}"; }
    }
}
