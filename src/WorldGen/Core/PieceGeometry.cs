/*
 * Reads a JSON object that maps each prefab name to "min" and "max" corner arrays into boxes, then
 * answers lookups by name. Parse skips any entry that lacks either array. The indexer throws for
 * an unknown name, while Has and TryGet let a caller check first. Sizes are not stored but worked
 * out from the corners on each read.
 */
using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>The measured extent of every piece the game authors, so a place sits on its ground instead of its pivot.</summary>
    public class PieceGeometry
    {
        public struct Box
        {
            public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            /// <summary>
            /// For example, MinX -1 and MaxX 1.5 give SizeX 2.5.
            /// </summary>
            public float SizeX { get { return MaxX - MinX; } }
            public float SizeY { get { return MaxY - MinY; } }
            public float SizeZ { get { return MaxZ - MinZ; } }
        }

        private readonly Dictionary<string, Box> boxes = new Dictionary<string, Box>();

        public bool Has(string prefab) { return boxes.ContainsKey(prefab); }

        public Box this[string prefab]
        {
            get
            {
                Box b;
                // The message carries the missing name so a prefab with no measurement is easy to
                // trace.
                if (!boxes.TryGetValue(prefab, out b)) throw new KeyNotFoundException("no geometry for prefab '" + prefab + "'");
                return b;
            }
        }

        public bool TryGet(string prefab, out Box box) { return boxes.TryGetValue(prefab, out box); }

        public static PieceGeometry Parse(string json)
        {
            var g = new PieceGeometry();
            foreach (var kv in Json.Obj(Json.Parse(json)))
            {
                var o = Json.Obj(kv.Value);
                var min = Json.Get(o, "min") as List<object>;
                if (min == null) continue;
                var max = Json.Get(o, "max") as List<object>;
                if (max == null) continue;
                // Each array must hold at least three elements, read in X, Y, Z order, or indexing
                // throws.
                g.boxes[kv.Key] = new Box { MinX = (float)(double)min[0], MinY = (float)(double)min[1], MinZ = (float)(double)min[2],
                                 MaxX = (float)(double)max[0], MaxY = (float)(double)max[1], MaxZ = (float)(double)max[2] };
            }
            return g;
        }
    }
}
