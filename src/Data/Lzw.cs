/*
 * Decodes LZW data whose codes are packed least significant bit first and widen from 9 to 12 bits.
 * DecompressFile takes a 32-bit expected length from the first four bytes, decodes the rest, and
 * throws U5FormatException when the input is under 4 bytes or the decoded size differs.
 */
using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    public static class Lzw
    {
        private const int Clear = 0x100, End = 0x101;

        public static byte[] DecompressFile(byte[] raw)
        {
            if (raw.Length < 4) throw new U5FormatException("LZW file too short");
            int length = BitConverter.ToInt32(raw, 0);
            var data = Decompress(raw, 4);
            if (data.Length != length)
                throw new U5FormatException($"LZW length mismatch: got {data.Length} expected {length}");
            return data;
        }

        public static byte[] Decompress(byte[] data, int start = 0)
        {
            int bits = 9;
            var dictionary = new List<byte[]>(4096);
            ResetDictionary(dictionary);
            var output = new List<byte>(data.Length * 3);
            uint bag = 0;
            int held = 0, reading = start, previous = -1;
            while (true)
            {
                // Bytes are shifted into bag above the bits already held, and decoding ends
                // quietly once too few bits remain.
                while (held < bits && reading < data.Length) { bag |= (uint)data[reading] << held; held += 8; reading++; }
                if (held < bits) break;
                int code = (int)(bag & ((1 << bits) - 1));
                bag >>= bits; held -= bits;

                // Clearing also resets previous, so the code after a clear adds no entry.
                if (code == Clear) { ResetDictionary(dictionary); bits = 9; previous = -1; continue; }
                if (code == End) break;
                byte[] entry;
                // A code equal to the dictionary size means the previous string plus its own first
                // byte. Any other unknown code ends decoding.
                if (code < dictionary.Count) entry = dictionary[code];
                else if (code == dictionary.Count && previous >= 0) entry = Append(dictionary[previous], dictionary[previous][0]);
                else break;
                output.AddRange(entry);
                if (previous >= 0)
                {
                    dictionary.Add(Append(dictionary[previous], entry[0]));
                    // The width grows when the dictionary fills its current code space, so
                    // reaching 512 entries switches to 10 bits. The width stops growing at 12.
                    if (dictionary.Count == 1 << bits && bits < 12) bits++;
                }
                previous = code;
            }
            return output.ToArray();
        }

        private static void ResetDictionary(List<byte[]> dict)
        {
            dict.Clear();
            for (int i = 0; i < 256; i++) dict.Add(new[] { (byte)i });
            // Two empty entries hold the places of the clear and end codes, so the first learned
            // string gets code 258.
            dict.Add(Array.Empty<byte>());
            dict.Add(Array.Empty<byte>());
        }

        private static byte[] Append(byte[] a, byte b)
        {
            var r = new byte[a.Length + 1];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            r[a.Length] = b;
            return r;
        }
    }

    public class U5FormatException : Exception
    {
        public U5FormatException(string message) : base(message) { }
    }
}
