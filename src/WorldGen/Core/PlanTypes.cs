/*
 * Plain data records and enums for a generated world plan: room triggers, monsters, loot-carrying
 * objects, seats, tile, water and wall kinds, and the placed pieces that make up a prop.
 */
using Bretaheim.Data;




namespace Bretaheim.WorldGen.Core;



public struct RoomTrigger

{

   public int Index, X, Y, X1, Y1, X2, Y2; // tile flat index · tile coords · rect

   /// <summary>
   /// Tile is a byte here but an int in RoomObject, so trigger tile values must fit in 0 to 255.
   /// </summary>
   public byte Tile;

}



public struct RoomMonster

{

   public int Type;

   public int X, Y;                        // monster tile

}



public struct RoomObject

{

   public Loot Loot;

   public int Tile;

   public int X, Y;                        // object tile

}



public struct Seat                          // sit on one prop

{

   public float X, Y, Z, Yaw;

   public bool Bed;                        // sit or lie on

}





public enum TileKind

{

   /// <summary>
   /// Members take ints in declaration order from Ground at zero, so inserting one shifts every
   /// later stored value.
   /// </summary>
   Ground, Wall, Window, Door, Arch, Roof, Battlement, Tree, FruitTree, Crop, Water,

   FenceEW, FenceNS, Stairs, LadderUp, LadderDown, BedHead, BedFoot,

   Table, Chair, Prop, Sign,

}



public enum WaterKind { None, Sea, River, Lava }

public enum WallBuild { Brick, Cobble, Shelf }



public struct Part                            // one piece of prop

{

   public string Prefab;

   public float X, Y, Z, Yaw;

   public float SX, SY, SZ;

   /// <summary>
   /// A default Part gets Centre, the enum's zero value.
   /// </summary>
   public PartPlace Place;

   public string Look;

   public string Item;

   public float Tilt;

   public float Spin;

   public float Roll;

}

public enum PartPlace

{

   Centre,

   Stand,

   Top,

   Pivot

}



public enum Pose { Stand, Sit, Lie }
