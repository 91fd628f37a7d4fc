using System.Collections.Generic;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core
{
    /// <summary>
    /// A town's banner: its ground tile, drawn at twice its size, on the tile's ground colour inside a
    /// border in the colour the tile uses most besides its ground, as RGBA pixels on a 40 by 100 surface.
    /// </summary>
    public static class BannerArt
    {
        public const int Width = 40, Height = 100;
        private const int Scale = 2;
        private const int Border = 2, IconTop = 22;

        public static byte[] Render(TileSet tiles, int tile)
        {
            var art = tiles.Pixels(tile);
            // The top-left pixel is taken as the tile's ground colour.
            int ground = art[0];
            // Assumes each tile pixel is a palette index from 0 to 15.
            var counts = new int[16];
            foreach (var index in art) counts[index]++;
            int frame = -1;
            for (int i = 0; i < 16; i++)
                if (i != ground && (frame < 0 || counts[i] > counts[frame])) frame = i;
            // Only when every pixel is ground: the border then uses 15, or 0 when the ground is
            // itself 15.
            if (frame < 0) frame = ground == 15 ? 0 : 15;
            var pixels = new byte[Width * Height * 4];
            // Centres the 32-pixel icon: (40 - 32) / 2 = 4 pixels on each side.
            int left = (Width - TileSet.Size * Scale) / 2;
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    int colour = ground;
                    bool edge = x < Border || x >= Width - Border || y < Border || y >= Height - Border;
                    // Division truncates toward zero, so for x just left of `left` sx becomes 0;
                    // the x >= left test is what keeps those pixels out.
                    int sx = (x - left) / Scale, sy = (y - IconTop) / Scale;
                    // The icon covers rows 22 to 53 and is drawn over the border wherever the two
                    // overlap.
                    if (x >= left && y >= IconTop && sx < TileSet.Size && sy < TileSet.Size)
                        colour = art[sy * TileSet.Size + sx];
                    else if (edge) colour = frame;
                    // Palette entries are 0xRRGGBB, split into the R, G and B bytes, with A always
                    // 255.
                    int rgb = TileSet.EgaPalette[colour];
                    int i = (y * Width + x) * 4;
                    pixels[i] = (byte)(rgb >> 16);
                    pixels[i + 1] = (byte)(rgb >> 8);
                    pixels[i + 2] = (byte)rgb;
                    pixels[i + 3] = 255;
                }
            return pixels;
        }
    }

    /// <summary>
    /// Bridges where the Ultima map has them: tiles 29 and 106 cross east to west, tile 107 north
    /// to south.
    /// </summary>
    public static class BridgePlanner
    {
        public const float Width = 4f;
        public const float Segment = 4f;
        /// <summary>How far the deck stands above the higher bank, and the least rise that gets a ramp.</summary>
        public const float OverBank = 0.3f;
        /// <summary>The lowest a deck may lie.</summary>
        public const float MinDeck = 1.6f;
        /// <summary>
        /// Heights at or above this count as land.
        /// </summary>
        public const float Dry = 0.05f;
        /// <summary>How far on either side of a bridge's centre the land is looked at.</summary>
        public const float Reach = 40f;
        /// <summary>A ramp's slope, in degrees.</summary>
        public const float RampSlope = 18f;

        public static IEnumerable<(int x, int y, bool eastWest)> Bridges(BritanniaShape shape)
        {
            for (int y = 0; y < WorldMap.Size; y++)
                for (int x = 0; x < WorldMap.Size; x++)
                {
                    byte tile = shape.Map[x, y];
                    if (tile == 29 || tile == 106) yield return (x, y, true);
                    else if (tile == 107) yield return (x, y, false);
                }
        }

        public static List<Placement> Plan(BritanniaShape shape, int tx, int ty, bool eastWest)
        {
            shape.TileCentre(tx, ty, out float cx, out float cz);
            int ax = eastWest ? 1 : 0, az = eastWest ? 0 : 1;

            // How far the land lies either side, along the crossing.
            float Terrain(int dir)
            {
                // Walks out in 0.5 m steps to the first dry point; if none is found within Reach,
                // the full Reach distance is returned.
                for (float step = 0f; step <= Reach; step += 0.5f)
                    if (Here(dir * step) >= Dry) return dir * step;
                return dir * Reach;
            }
            float Here(float s) => shape.Height(cx + ax * s, cz + az * s);
            float west = Terrain(-1), east = Terrain(1);
            // Example: banks at 1.0 and 1.4 give max(1.6, 1.7) = 1.7.
            float deck = System.Math.Max(MinDeck, System.Math.Max(Here(west), Here(east)) + OverBank);
            float from = west - 2f, to = east + 2f;
            // Example: a span of 10 m gives ceil(10 / 4) = 3 segments of about 3.33 m each.
            int segments = System.Math.Max(1, (int)System.Math.Ceiling((to - from) / Segment));
            float segmentLength = (to - from) / segments;
            float across = 0f;
            float yaw = eastWest ? 0f : 90f;

            var result = new List<Placement>();
            void Piece(string prefab, float s, float side, float y, float pyaw,
                float sx, float sy, float sz, float tilt = 0f)
            {
                // Maps a distance along the crossing and a sideways offset onto world x and z.
                float wx = cx + ax * s - az * side, wz = cz + az * s + ax * side;
                var p = new Placement { Prefab = prefab, X = wx, Y = y, Z = wz, Yaw = pyaw, Tilt = tilt };
                // Scale is only stored when it differs from 1.
                if (sx != 1f || sy != 1f || sz != 1f) { p.SX = sx; p.SY = sy; p.SZ = sz; }
                result.Add(p);
            }

            for (int i = 0; i < segments; i++)
            {
                float s = from + (i + 0.5f) * segmentLength;
                // The deck: one floor piece per segment.
                Piece("wood_floor", s, across, deck - 0.097f, yaw,
                    segmentLength / 2f, 1f, Width / 2f);
                // The rails: posts on either side, with a beam between them.
                foreach (float side in new[] { -1.9f, 1.9f })
                {
                    Piece("wood_pole2", s - segmentLength / 2f, side, deck + 0.55f, 0f,
                        0.5f, 0.55f, 0.5f);
                    // The last segment adds the closing posts at the far end.
                    if (i == segments - 1)
                        Piece("wood_pole2", s + segmentLength / 2f, side, deck + 0.55f, 0f,
                            0.5f, 0.55f, 0.5f);
                    Piece("wood_beam", s, side, deck + 1.05f, yaw,
                        segmentLength / 2f, 0.4f, 0.4f);
                }
                // Where the water is deep, every other segment gets two legs standing in it.
                float water = -Here(s);
                if (water > 0.3f && i % 2 == 0)
                    foreach (float side in new[] { -1.7f, 1.7f })
                    {
                        // Legs reach from just under the deck to 0.8 m below the water's depth;
                        // the y scale divides by 4, taken here as the log's length.
                        float top = deck - 0.13f, bottom = -water - 0.8f;
                        Piece("wood_pole_log_4", s, side, (top + bottom) / 2f,
                            0f, 1f, (top - bottom) / 4f, 1f);
                    }
            }
            // Ramps down to the bank at either end, where the deck stands clear of the land.
            foreach (int direction in new[] { -1, 1 })
            {
                float end = direction < 0 ? from : to;
                float rise = deck - Here(end);
                // Ends that stand less than OverBank above the land get no ramp.
                if (rise < OverBank) continue;
                // Example: a rise of 1 at 18 degrees gives a run of about 3.08 and a slope length
                // of about 3.24.
                float length = rise / (float)System.Math.Tan(System.Math.PI * RampSlope / 180d);
                float slopeLength = (float)System.Math.Sqrt(length * length + rise * rise);
                float tilt = (float)(System.Math.Atan2(rise, length) * 180d / System.Math.PI);
                float ramp = eastWest ? (direction > 0 ? 90f : 270f)
                                      : (direction > 0 ? 0f : 180f);
                Piece("wood_floor", end + direction * length / 2f,
                    across, deck - rise / 2f - 0.097f, ramp,
                    Width / 2f, 1f, slopeLength / 2f, tilt);
            }
            return result;
        }
    }
}
