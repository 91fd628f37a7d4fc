/*
 * Splits a TLK file into one parsed script per dialog number and turns TLK byte strings into
 * display text. TlkFile reads an entry count and an index of number and offset pairs. It cuts each
 * entry from its offset to the next one and hands it to TlkScript.Parse. TlkText.Render walks a
 * string byte by byte, skipping op arguments, expanding word bytes through a caller-supplied
 * lookup and tracking whether a space is owed before the next letter.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bretaheim.Data
{
    public class TlkFile
    {
        public IEnumerable<int> Npcs => scripts.Keys;
        public int Count => scripts.Count;
        /// <summary>
        /// A dialog number the file lacks gives null rather than an exception.
        /// </summary>
        public TlkScript this[int dialogNumber] => scripts.TryGetValue(dialogNumber, out var s) ? s : null;

        private readonly Dictionary<int, TlkScript> scripts = new();

        public TlkFile(byte[] data)
        {
            // The header is a little-endian 16-bit count, followed by 4 bytes per entry: the
            // dialog number, then the entry's offset, each little-endian.
            var n = data[0] | data[1] << 8;
            var idx = new int[n];
            var off = new int[n + 1];
            for (var i = 0; i < n; i++)
            {
                idx[i] = data[2 + 4 * i] | data[3 + 4 * i] << 8;
                off[i] = data[4 + 4 * i] | data[5 + 4 * i] << 8;
            }

            // This sentinel lets the last entry run to the end of the data. Offsets must rise,
            // because a zero or negative length throws. For example, offsets 10 and 50 in a
            // 90-byte file give lengths 40 and 40.
            off[n] = data.Length;
            for (var i = 0; i < n; i++)
            {
                var len = off[i + 1] - off[i];
                if (len <= 0 || off[i] + len > data.Length)
                    throw new U5FormatException($"TLK entry {idx[i]} has a bad offset");
                var raw = new byte[len];
                Buffer.BlockCopy(data, off[i], raw, 0, len);
                // A repeated dialog number replaces the script stored earlier under it.
                scripts[idx[i]] = TlkScript.Parse(idx[i], raw);
            }
        }
    }

    /// <summary>Renders TLK byte strings to display text.</summary>
    public static class TlkText
    {
        /// <summary>Each byte with its high bit cleared, with no word expansion.</summary>
        public static string Plain(byte[] b)
        {
            var sb = new StringBuilder(b.Length);
            foreach (var c in b) sb.Append((char)(c & 0x7f));
            return sb.ToString();
        }

        /// <summary>
        /// Renders a string for display. Bytes below 129 are looked up through
        /// <paramref name="words"/> and printed after a space, or as the character itself
        /// when there is no word; bytes 160..253 are text with the high bit cleared; the
        /// avatar op prints the name; ops print as markers when <paramref name="markers"/> is set.
        /// </summary>
        public static string Render(byte[] b, System.Func<int, string> words, string avatarName = null, bool markers = true)
        {
            var sb = new StringBuilder();
            bool space = false, runes = false;
            for (var k = 0; k < b.Length; k++)
            {
                var c = b[k];
                var n = TlkOp.ArgCount(c);
                if (n > 0)
                {
                    // An op near the end takes only the bytes that remain, so a cut-off argument
                    // is shortened instead of being read past the array.
                    var arg = new byte[System.Math.Min(n, b.Length - k - 1)];
                    System.Buffer.BlockCopy(b, k + 1, arg, 0, arg.Length);
                    k += arg.Length;
                    if (markers) sb.Append(OpMarker(c, arg));
                    continue;
                }

                // Bytes 0..128 are word codes, printed as a space and then the word.
                if (c < 129) // word
                {
                    var w = words(c);
                    if (string.IsNullOrEmpty(w))
                        sb.Append((char)c);
                    else
                    {
                        sb.Append(' ').Append(w);
                        // The next text byte owes a space, so the word "name" followed by the
                        // letters "is" prints as " name is".
                        space = true;
                    }
                    continue;
                }

                if (c >= 160 && c < 254) // text with the high bit set
                {
                    if (space) sb.Append(' ');
                    space = false;
                    sb.Append((char)(c & 0x7f));
                    continue;
                }

                switch (c)
                {
                    case TlkOp.AvatarName:
                        if (space) sb.Append(' ');
                        space = false;
                        // With no name given, marker mode shows a placeholder and plain mode shows
                        // "Avatar".
                        sb.Append(avatarName ?? (markers ? "<avatar>" : "Avatar"));
                        continue;
                    case TlkOp.NewLine:
                        sb.Append('\n');
                        space = false;
                        continue;
                    case TlkOp.RuneToggle:
                        // The toggle only switches which marker is shown; the characters that
                        // follow are rendered the same either way.
                        runes = !runes;
                        if (markers) sb.Append(runes ? "<runes>" : "</runes>");
                        continue;
                    default:
                        // This covers labels and the other ops without arguments; with markers off
                        // they vanish from the output.
                        if (markers) sb.Append(OpMarker(c, Array.Empty<byte>()));
                        continue;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Label bytes show as their number, so 0x93 gives &lt;goto 3&gt;. Goto targets inside
        /// IfMetGoto and KarmaGoto arguments are shown the same way, unless the IfMetGoto argument
        /// is the Interest byte.
        /// </summary>
        private static string OpMarker(byte op, byte[] args) => op switch
        {
            TlkOp.End => "<end>",
            TlkOp.Pause => "<pause>",
            TlkOp.JoinParty => "<join>",
            TlkOp.PayGold => $"<pay {Plain(args)}>",
            TlkOp.GiveItem when args.Length == 1 => $"<give 0x{args[0] & 0x7f:x2}>",
            TlkOp.GiveItem => "<give>",
            TlkOp.Or => "<or>",
            TlkOp.AskName => "<ask-name>",
            TlkOp.KarmaPlus => "<karma+1>",
            TlkOp.KarmaMinus => "<karma-1>",
            TlkOp.CallGuards => "<guards>",
            TlkOp.IfMetGoto when args.Length == 0 => "<if-met>",
            TlkOp.IfMetGoto when args.Length == 1 && args[0] != TlkOp.Interest => $"<if-met goto {args[0] - TlkOp.LabelMark}>",
            TlkOp.IfMetGoto => "<if-met interest>",
            TlkOp.KeyWait => "<key>",
            TlkOp.KarmaGoto when args.Length == 2 => $"<if karma>={args[0]} goto {args[1] - TlkOp.LabelMark}>",
            TlkOp.KarmaGoto => "<karma-goto>",
            TlkOp.Interest => "<interest>",
            _ when op > TlkOp.LabelMark && op < TlkOp.EndLabel => $"<goto {op - TlkOp.LabelMark}>",
            _ => $"<0x{op:x2}>",
        };
    }
}
