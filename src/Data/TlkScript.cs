/*
 * Defines the TLK opcode bytes and parses one NPC's script. Parse reads five zero-terminated
 * header strings, then keyword entries up to the first LabelMark byte. After that come labelled
 * sections, each with a question, an optional default answer and its own keyword entries. Next is
 * a closure over the shared cursor p, and ReadKeywordEntry moves the same cursor through its ref
 * parameter while calling Next.
 */
using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    /// <summary>The TLK opcodes and the byte count of their arguments.</summary>
    public static class TlkOp
    {
        public const byte AvatarName = 0x81, End = 0x82, Pause = 0x83, JoinParty = 0x84, PayGold = 0x85,
            GiveItem = 0x86, Or = 0x87, AskName = 0x88, KarmaPlus = 0x89, KarmaMinus = 0x8a, CallGuards = 0x8b,
            IfMetGoto = 0x8c, NewLine = 0x8d, RuneToggle = 0x8e, KeyWait = 0x8f,
            LabelMark = 0x90, FirstLabel = 0x91, EndLabel = 0x9f, // label n is 0x90+n
            KarmaGoto = 0xfe, Interest = 0xff;

        /// <summary>
        /// Ops not listed take no argument bytes. TlkText.Render uses these counts to skip
        /// arguments so they are not printed as text.
        /// </summary>
        public static int ArgCount(byte op) => op switch
        {
            PayGold => 3,
            GiveItem => 1,
            IfMetGoto => 1,
            KarmaGoto => 2,
            _ => 0,
        };
    }

    public class TlkKeywordEntry
    {
        public List<string> Keys = new();
        public byte[] Answer;
    }

    public class TlkLabel
    {
        public int Number;
        public byte[] Question;
        public byte[] DefaultAnswer; // null if the next label follows the question directly
        public List<TlkKeywordEntry> Keywords = new();
    }

    /// <summary>One NPC's script, parsed into the fixed header and the keyword/label tree.</summary>
    public class TlkScript
    {
        public int Npc;
        public byte[] Raw;
        public byte[] Name, Description, Greeting, Job, Bye;
        public List<TlkKeywordEntry> Keywords = new();
        public List<TlkLabel> Labels = new();

        public static TlkScript Parse(int npc, byte[] raw)
        {
            var p = 0;
            byte[] Next()
            {
                var start = p;
                while (p < raw.Length && raw[p] != 0) p++;
                var s = new byte[p - start];
                Buffer.BlockCopy(raw, start, s, 0, s.Length);
                // This skips the terminating zero. A last string with no terminator is still
                // returned, and any later call gives an empty array.
                if (p < raw.Length) p++;
                return s;
            }

            var t = new TlkScript { Npc = npc, Raw = raw };
            t.Name = Next();
            t.Description = Next();
            t.Greeting = Next();
            t.Job = Next();
            t.Bye = Next();

            while (p < raw.Length && raw[p] != TlkOp.LabelMark)
            {
                var e = ReadKeywordEntry(raw, ref p, Next);
                if (e == null) break;
                t.Keywords.Add(e);
            }

            // A label is the LabelMark byte followed by a label byte; the pair LabelMark, EndLabel
            // ends the sections. For example, bytes 0x90 0x92 give label 2.
            while (p + 1 < raw.Length && raw[p] == TlkOp.LabelMark && raw[p + 1] != TlkOp.EndLabel)
            {
                var b = raw[p + 1];
                // Because the loop stops at EndLabel, only 0x90 itself or a byte above 0x9f
                // reaches this throw.
                if (b < TlkOp.FirstLabel || b >= TlkOp.EndLabel)
                    throw new U5FormatException($"TLK npc {npc}: bad label byte 0x{b:x2} at {p + 1}");
                p += 2;
                var l = new TlkLabel { Number = b - TlkOp.LabelMark, Question = Next() };
                // A question followed directly by another LabelMark leaves DefaultAnswer null and
                // the keyword list empty.
                if (p < raw.Length && raw[p] != TlkOp.LabelMark)
                {
                    l.DefaultAnswer = Next();
                    while (p < raw.Length && raw[p] != TlkOp.LabelMark)
                    {
                        var e = ReadKeywordEntry(raw, ref p, Next);
                        if (e == null) break;
                        l.Keywords.Add(e);
                    }
                }

                t.Labels.Add(l);
            }

            return t;
        }

        /// <summary>
        /// Reads one or more keywords and their answer. A string that is a lone "or"
        /// byte in the answer's place means another keyword follows. Returns null when
        /// the data ends or a label starts before the answer.
        /// </summary>
        private static TlkKeywordEntry ReadKeywordEntry(byte[] raw, ref int p, Func<byte[]> next)
        {
            var e = new TlkKeywordEntry();
            byte[] s;
            do
            {
                e.Keys.Add(TlkText.Plain(next()));
                // A keyword with no answer before a label or the end of data is dropped, together
                // with any keywords already gathered for it.
                if (p >= raw.Length || raw[p] == TlkOp.LabelMark) return null;
                s = next();
            }
            while (s.Length == 1 && s[0] == TlkOp.Or && p < raw.Length && raw[p] != TlkOp.LabelMark);

            e.Answer = s;
            return e;
        }

        public override string ToString() => TlkText.Plain(Name);
    }
}
