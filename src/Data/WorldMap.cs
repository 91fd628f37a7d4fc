/*
 * Builds a 256x256 byte grid of tile numbers, either from 16x16 chunks placed by a separate chunk
 * map or from data that stores all 256 chunks in grid order. Both paths fill the same layout, and
 * reads wrap at the edges.
 */
namespace Bretaheim.Data
{
    // The 256x256 world tile map, from BRIT.DAT's 16x16 chunks or from
    // UNDER.DAT, as plain tile numbers; the names are TileNames' job.
    public class WorldMap
    {
        public const int Size = 256;
        public const int ChunkSize = 16;
        // Stands in for empty chunks and chunks past the end of the file.
        public const byte TileDeepWater = 1;

        private readonly byte[] tiles = new byte[Size * Size];
        private WorldMap() { }

        public static WorldMap FromBrit(byte[] britDat, byte[] chunkMap)
        {
            if (chunkMap.Length != Size) throw new System.ArgumentException("chunk map must be 256 bytes");
            // Only whole 256-byte chunks in britDat count; a trailing partial chunk is ignored.
            int blocks = britDat.Length / (ChunkSize * ChunkSize);
            var m = new WorldMap();
            for (int j = 0; j < ChunkSize; j++)
                for (int i = 0; i < ChunkSize; i++)
                {
                    int chunk = chunkMap[j * ChunkSize + i];
                    for (int jj = 0; jj < ChunkSize; jj++)
                        for (int ii = 0; ii < ChunkSize; ii++)
                        {
                            // Chunk number 255, or any number past the file's chunks, yields deep
                            // water; for example, grid cell i 2, j 1 holding chunk 7 copies
                            // britDat[1859] at jj 4, ii 3 into tiles[5155], which is x 35, y 20.
                            byte t = chunk == 255 || chunk >= blocks
                                ? TileDeepWater
                                : britDat[chunk * ChunkSize * ChunkSize + jj * ChunkSize + ii];
                            m.tiles[(j * ChunkSize + jj) * Size + i * ChunkSize + ii] = t;
                        }
                }
            return m;
        }

        public static WorldMap FromUnder(byte[] underDat)
        {
            if (underDat.Length != Size * Size) throw new U5FormatException($"UNDER.DAT has {underDat.Length} bytes, expected {Size * Size}");
            var m = new WorldMap();
            for (int j = 0; j < ChunkSize; j++)
                for (int i = 0; i < ChunkSize; i++)
                {
                    // Here the chunk number is simply the grid position, so block 17 is cell (1,
                    // 1).
                    int block = j * ChunkSize + i;
                    for (int jj = 0; jj < ChunkSize; jj++)
                        for (int ii = 0; ii < ChunkSize; ii++)
                            m.tiles[(j * ChunkSize + jj) * Size + i * ChunkSize + ii] = underDat[block * ChunkSize * ChunkSize + jj * ChunkSize + ii];
                }
            return m;
        }

        // 0..255, wrapped (the whole map is circular).
        public byte this[int x, int y] => tiles[(Wrap(y) * Size) + Wrap(x)];
        /// <summary>
        /// Each access returns a fresh copy, so writing to it leaves the map unchanged.
        /// </summary>
        public byte[] Tiles => (byte[])tiles.Clone();
        private static int Wrap(int v) => v & (Size - 1);
    }
}
