namespace Bretaheim.Data;

using System.Collections.Generic;
using System.Text;

/// <summary>
/// Parses a SIGNS data file.
/// <para>
/// 33 little-endian offsets, one per group of signs; the end of the data closes the last one.
/// Each sign starts with [Location][Z][X][Y] and is followed by its text, which ends at a zero
/// byte or at the next group. The high bit of each text byte is dropped.
/// </para>
/// </summary>
public static class SignsFile
{
    public const int Groups = 33;

    public static List<Sign>[] Read(byte[] data)
    {
        int[] offsets = new int[Groups + 1];
        for (int i = 0; i < Groups; i++)
        {
            // Two bytes per group, low byte first, so the header takes the first 66 bytes.
            offsets[i] = data[2 * i] | (data[2 * i + 1] << 8);
        }

        // A sentinel so the last group in file order ends at the end of the data.
        offsets[Groups] = data.Length;

        List<Sign>[] groups = new List<Sign>[Groups];
        for (int g = 0; g < Groups; g++)
        {
            groups[g] = new List<Sign>();
            // Groups need not be stored in order, so a group ends at the smallest offset above its
            // own, not at the next index. Groups that share an offset both end at the next larger
            // one.
            int end = NextOffset(offsets, g);
            int offset = offsets[g];
            // A sign needs its four header bytes and at least one byte more; a shorter tail is
            // left unread.
            while (offset + 4 < end)
            {
                Sign sign = new Sign
                {
                    Location = data[offset],
                    Z = unchecked((sbyte)data[offset + 1]),
                    X = data[offset + 2],
                    Y = data[offset + 3]
                };
                offset += 4;
                StringBuilder text = new StringBuilder();
                while (offset < end && data[offset] != 0)
                {
                    text.Append((char)(data[offset++] & 0x7F));
                }

                // Steps past the zero byte. Where the text ran to the group's end, this goes one
                // past it, and the loop condition stops there.
                offset++;
                sign.Text = text.ToString();
                groups[g].Add(sign);
            }
        }

        return groups;
    }

    private static int NextOffset(int[] offsets, int g)
    {
        int next = offsets[Groups];
        for (int i = 0; i < Groups; i++)
        {
            if (offsets[i] > offsets[g] && offsets[i] < next)
            {
                next = offsets[i];
            }
        }

        return next;
    }
}
