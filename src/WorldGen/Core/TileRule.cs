using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    // One tile's worth of instructions: what the tile is, what it is made of, what stands on it, and
    // anything stranger hanging off it.
    public class TileRule
    {
        public TileKind Kind;
        public Paint Paint;
        public string Prefab;
        public Part[] Parts;
        public string[] Choices;
        public float? WallSide;     // which face of the wall plane 'part' stands on: -1 west, 0 mid, +1 east
        public bool Merlons = true; // off for the inner half of a two-tile town wall: one row of merlons per wall
        public bool Secret;
        public bool Tune;
        public bool Trapdoor;
        public bool Grate;
        public bool Portcullis;
        public float Yaw;
        public WallBuild Build;
        public bool Narrow;
        public bool Gate;
        public string Lock;
        public int Candles;
        public string SignPost;
        public bool River;
        public bool Drawbridge;
        public bool Grave;
        public bool Viewport;

        // Walls are barriers, and so are the openings in them.
        public bool IsBarrier => Kind == TileKind.Wall || Kind == TileKind.Window || Kind == TileKind.Door || Kind == TileKind.Arch || Kind == TileKind.Battlement;

        // Trees, crops, water and open ground are outdoors.
        public bool IsOutdoor => Kind == TileKind.Tree || Kind == TileKind.FruitTree || Kind == TileKind.Crop
            || Kind == TileKind.Water || (Kind == TileKind.Ground && (Paint == Paint.None || Paint == Paint.Dirt || Paint == Paint.Cultivated));
        public bool IsOpening => Kind == TileKind.Window || Kind == TileKind.Door || Kind == TileKind.Arch;
    }

    // A town's own palette, read from Data/settlements/*.json. The building code reaches for these
    // instead of naming stone blocks; each field is a piece whose prefab and colour live in the json.
    public class TownStyle
    {
        public string Brick, BrickSmall, Sill, Arch, Floor, Door, Gate, Merlon, Slab, DoubleDoor;
        public int SlabLength = 4;
    }

    // A roof's pieces; it is built of triangles when it has corner pieces.
    public class RoofSet
    {
        public string Slope, OCorner, ICorner, Top, Corner, Corner2;
        public bool Triangles => Corner != null;
        public float Rise = 1f;
    }

    // A town's fence pieces: the fence itself and its posts and beams, in single and four-long sizes.
    public class CobbleStyle
    {
        public string Fence;
        public string Post, Post4, Beam, Beam4;
    }

    // A display of arms or shields on a wall: a stand under each part, at the heights the data says,
    // across whatever run of cells the wall gives it (`reach`).
    public class ArmouryDisplay
    {
        public string Stand;
        public float[] Rows = new float[0];
        public int Reach = 3;
        public readonly List<(string ItemStand, int[] Cells, string[] Pieces)> Families
            = new List<(string, int[], string[])>();
    }

    // A scatter of bushes and flower beds on a settlement's own tiles, from Data/settlements/*.json.
    public class Garden
    {
        public int[] Locations = new int[0];
        public string[] Bushes = new string[0];
        public int MaxTiles, BushesPerTile;
        public string[] Flowers = new string[0];
        public int FlowersPerTile;
    }
}
