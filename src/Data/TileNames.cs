namespace Bretaheim.Data
{
    // LOOK2: 512 little-endian offsets, each to a name terminated by NUL,
    // with the top bit of every character masked off.
    public class TileNames
    {
        public const int Count = 512;
        private readonly string[] names = new string[Count];
        public TileNames(byte[] look2)
        {
            for (int i = 0; i < Count; i++)
            {
                // The first 1024 bytes hold the offset table.
                int off = look2[2 * i] | (look2[2 * i + 1] << 8);
                var sb = new System.Text.StringBuilder();
                // A name running to the end of the data stops there without a NUL.
                while (off < look2.Length && look2[off] != 0)
                    sb.Append((char)(look2[off++] & 0x7F));
                names[i] = sb.ToString();
            }
        }
        public string this[int tile] => names[tile];
    }
}
