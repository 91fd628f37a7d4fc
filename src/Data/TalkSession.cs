/*
 * Interprets an NPC's talk script byte by byte as a chain of C# iterators, so the conversation can
 * pause for the player's input. Run is wrapped in an enumerator. Each MoveNext runs until a
 * ReadResponse yield sets Prompt; Respond then stores the trimmed, capped line in input and
 * resumes. Nested iterators pass their results upward through small R boxes. All of them share and
 * move the read position pos, the pending-opcode state and the output buffer. Text bytes are
 * decoded either through the overlay's word table or as high-bit characters, and effects on the
 * game go through ITalkWorld.
 */
using System;
using System.Text;

namespace Bretaheim.Data
{
    /// <summary>
    /// The talk-script interpreter, walked as a generator: it pauses whenever
    /// the player's next line is needed (greeting -> read the answer -> match
    /// -> maybe an answer loop).
    /// </summary>
    public class TalkSession
    {
        /// <summary>
        /// An overlay pointer table of 34 built-in keywords. HandleBuiltin runs section 0 for index
        /// 0 and section 3 for indexes 1–2, ends the talk for 3–4, and prints one fixed line for
        /// the rest.
        /// </summary>
        private const int BuiltinKeywords = 0x4AA8;
        private const int BuiltinCount = 34;
        /// <summary>
        /// Overlay offsets of null-terminated strings, used with Print or as prompts.
        /// </summary>
        private const int SMyNameIs = 0x93C2, SLanguage = 0x93D0, SInterest = 0x9408;
        private const int SNoResponse = 0x941A, SCannotHelp = 0x9420, SRespond = 0x9440;
        private const int SWhatSay = 0x9450, SWhatName = 0x9468, SRespond2 = 0x947C;
        private const int SIfYouSaySo = 0x948C, SPleasure = 0x94A0, SIfYouSaySo2 = 0x94B0;
        private const int SYouSee = 0x94C4, SIAmCalled = 0x94CE;
        private const int SNotEnoughGold = 0x9328, SNotEnoughGold2 = 0x9344;
        private const int SNoRoom = 0x9348, SNoRoom2 = 0x9372;
        public const string Bye = "bye";

        /// <summary>
        /// Respond truncates the trimmed line to this many characters.
        /// </summary>
        private const int InputMax = 15;

        private readonly byte[] raw;
        private readonly DataOvl ovl;
        private readonly ITalkWorld world;
        /// <summary>
        /// Iterates over Run, and each yielded true means the script has stopped to wait for input.
        /// </summary>
        private readonly System.Collections.Generic.IEnumerator<bool> program;
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Holds up to three argument bytes for a pending opcode: either price digits, or a karma
        /// threshold followed by a label.
        /// </summary>
        private readonly byte[] args = new byte[3];

        /// <summary>
        /// pos is the read position in raw. pendingOp and argc track an opcode that is still
        /// collecting argument bytes. label is the current question label byte, and keywordIdx is
        /// the last matched NPC keyword.
        /// </summary>
        private int pos, pendingOp, argc, label, keywordIdx;
        /// <summary>
        /// asking is set while a label question waits for an answer, and it makes HandleBuiltin
        /// pass over the first five keywords. needSpace asks for a space before the next character.
        /// runes is flipped by its opcode.
        /// </summary>
        private bool asking, needSpace, runes;
        private string input = "";
        /// <summary>
        /// The last high-bit character printed, used to drop a quote that comes right after another
        /// quote.
        /// </summary>
        private byte lastChar;

        /// <summary>True when the conversation has ended (bye path taken).</summary>
        public bool Over { get; private set; }

        /// <summary>True while waiting for the player's next line.</summary>
        public bool Waiting { get; private set; }

        /// <summary>Prompt text to echo before waiting.</summary>
        public string Prompt { get; private set; } = "";

        /// <summary>
        /// Starts the script at once, so output, Waiting and Prompt are ready before the first
        /// Respond. A script that never asks for input is Over straight away.
        /// </summary>
        public TalkSession(TlkScript script, DataOvl ovl, ITalkWorld world)
        {
            this.raw = script.Raw;
            this.ovl = ovl;
            this.world = world;
            program = Run().GetEnumerator();
            Step();
        }

        /// <summary>Consumes whatever text the script has printed so far.</summary>
        public string TakeOutput()
        {
            string text = output.ToString();
            output.Clear();
            return text;
        }

        /// <summary>The player's line, capped at 15 characters.</summary>
        public void Respond(string line)
        {
            // Ignored after the end or while the script is not waiting, so an extra call cannot
            // advance it.
            if (Over || !Waiting)
            {
                return;
            }
            line = (line ?? "").Trim();
            // A 20-character line keeps only its first 15 characters, and the kept text is echoed
            // into output before the script resumes.
            input = line.Length > InputMax ? line.Substring(0, InputMax) : line;
            output.Append(input).Append('\n');
            Step();
        }

        /// <summary>
        /// Runs the script up to its next input request. Waiting ends true only if a yield
        /// happened; otherwise the iterator has finished and Over is set.
        /// </summary>
        private void Step()
        {
            Waiting = false;
            if (program.MoveNext())
            {
                Waiting = true;
                return;
            }
            Over = true;
        }

        /// <summary>
        /// Runs the greeting, then the keyword loop, then a farewell, each only if the step before
        /// it returned 0. A nonzero result, from End, a join or a goodbye, skips the rest.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> Run()
        {
            var r = new R();
            foreach (var x in GreetNpc(r))
            {
                yield return x;
            }
            if (r.V == 0)
            {
                foreach (var x in InterestLoop(r))
                {
                    yield return x;
                }
                if (r.V == 0)
                {
                    foreach (var x in SayBye(r))
                    {
                        yield return x;
                    }
                }
            }
        }

        /// <summary>
        /// Sets Prompt and yields once; after resuming, the caller reads `input`, which Respond has
        /// filled in.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> ReadResponse(string prompt)
        {
            Prompt = prompt;
            yield return true;
        }

        private void Print(int dg)
        {
            output.Append(ovl.CStr(dg));
        }

        /// <summary>
        /// Prints a quote mark (0xA2 with the high bit stripped) unless the last character printed
        /// was already one.
        /// </summary>
        private void Quote()
        {
            InterpretText(0xA2);
        }

        /// <summary>
        /// 0x8D becomes a newline in InterpretText.
        /// </summary>
        private void NewLine()
        {
            InterpretText(0x8D);
        }

        /// <summary>
        /// Runs section 1 first. For an NPC not yet met, a false world.Coin ends the greeting with
        /// result 0, so the keyword loop still follows; a true one prints the naming line and runs
        /// section 0. An NPC already met runs section 2 instead. Any section that ends nonzero
        /// stops here with that result.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> GreetNpc(R r)
        {
            Print(SYouSee);
            foreach (var x in RunSection(1, r))
            {
                yield return x;
            }
            if (r.V != 0)
            {
                yield break;
            }
            NewLine();
            NewLine();
            int section;
            if (!world.Met)
            {
                if (!world.Coin())
                {
                    r.V = 0;
                    yield break;
                }
                Print(SIAmCalled);
                section = 0;
            }
            else
            {
                Quote();
                section = 2;
            }
            foreach (var x in RunSection(section, r))
            {
                yield return x;
            }
            if (r.V != 0)
            {
                yield break;
            }
            Quote();
            NewLine();
            NewLine();
            r.V = 0;
        }

        /// <summary>
        /// Asks for a keyword until the talk ends. Every built-in keyword found at a word start is
        /// tried in table order: result 0 stops the search, 1 leaves the loop with 1, and 2 moves
        /// on to the next keyword. If none settles it, the NPC's own keywords are searched and the
        /// matched entry's section keywordIdx*2+6 runs.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> InterestLoop(R r)
        {
            while (true)
            {
                asking = false;
                Print(SInterest);
                foreach (var x in ReadResponse(ovl.CStr(SInterest)))
                {
                    yield return x;
                }
                // An empty line counts as leaving: a fixed message prints, then the farewell.
                if (input.Length == 0)
                {
                    Print(SNoResponse);
                    foreach (var x in SayBye(r))
                    {
                        yield return x;
                    }
                    break;
                }
                NewLine();
                NewLine();
                int outcome = -1;
                for (int idx = 0; idx < BuiltinCount; idx++)
                {
                    string word = ovl.PtrStr(BuiltinKeywords, idx);
                    if (MatchedAtWord(input, word))
                    {
                        var b = new R();
                        foreach (var x in HandleBuiltin(idx, b))
                        {
                            yield return x;
                        }
                        outcome = b.V;
                        if (outcome == 0)
                        {
                            break;
                        }
                        if (outcome == 1)
                        {
                            r.V = 1;
                            yield break;
                        }
                    }
                }
                if (outcome != 0)
                {
                    // No NPC keyword matched, so a fixed reply prints and the loop asks again.
                    if (!FindNpcKeyword())
                    {
                        Print(SCannotHelp);
                    }
                    else
                    {
                        Quote();
                        foreach (var x in RunSection(keywordIdx * 2 + 6, r))
                        {
                            yield return x;
                        }
                        // The keyword's answer ended the talk, so the loop exits with 1 and Run
                        // skips its own farewell.
                        if (r.V != 0)
                        {
                            r.V = 1;
                            break;
                        }
                    }
                    Quote();
                    NewLine();
                    NewLine();
                }
            }
        }

        /// <summary>
        /// Reports 0 when the keyword was handled, 1 when the talk ends, and 2 when the keyword is
        /// passed over during a question.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> HandleBuiltin(int idx, R r)
        {
            var hello = new R();
            // While a question is outstanding the first five builtins are not handled.
            if (idx < 5 && asking)
            {
                r.V = 2;
                yield break;
            }
            else if (idx == 0)
            {
                Print(SMyNameIs);
                foreach (var x in RunSection(0, hello))
                {
                    yield return x;
                }
            }
            else if (idx < 3)
            {
                Quote();
                foreach (var x in RunSection(3, hello))
                {
                    yield return x;
                }
            }
            else if (idx < 5)
            {
                // Keywords 3 and 4 say farewell, which reports 1.
                foreach (var x in SayBye(r))
                {
                    yield return x;
                }
                yield break;
            }
            else
            {
                // Keyword indexes 5 and above print the same fixed line and count as handled.
                Print(SLanguage);
                Quote();
                NewLine();
                NewLine();
                r.V = 0;
                yield break;
            }
            // hello carries the section's result: nonzero ends the talk, and otherwise the answer
            // is closed with a quote and a blank line.
            if (hello.V != 0)
            {
                r.V = 1;
            }
            else
            {
                Quote();
                NewLine();
                NewLine();
                r.V = 0;
            }
        }

        /// <summary>
        /// Runs section 4 as the farewell and always reports 1. The closing quote is added only
        /// when the section ran to its terminator rather than stopping early.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> SayBye(R r)
        {
            Quote();
            var s = new R();
            foreach (var x in RunSection(4, s))
            {
                yield return x;
            }
            if (s.V == 0)
            {
                Quote();
                NewLine();
            }
            r.V = 1;
        }

        /// <summary>
        /// Prints the text after the current label byte, then asks until a non-empty answer comes.
        /// Built-in keywords are checked first, as in InterestLoop, and a handled one repeats the
        /// question. Otherwise the answers under the label are searched, the chosen text runs, and
        /// the talk carries on in a fresh keyword loop nested inside this call.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> AskQuestionAtLabel(R r)
        {
            var s = new R();
            while (true)
            {
                Quote();
                foreach (var x in RunLabelText(s))
                {
                    yield return x;
                }
                if (s.V != 0)
                {
                    r.V = 1;
                    yield break;
                }
                Quote();
                do
                {
                    NewLine();
                    NewLine();
                    asking = true;
                    Print(SRespond);
                    foreach (var x in ReadResponse(ovl.CStr(SRespond)))
                    {
                        yield return x;
                    }
                    // An empty answer gets a fixed prompt and is asked again; here, unlike in
                    // InterestLoop, it never counts as leaving.
                    if (input.Length == 0)
                    {
                        Print(SWhatSay);
                    }
                } while (input.Length == 0);
                NewLine();
                NewLine();
                int outcome = -1;
                for (int idx = 0; idx < BuiltinCount; idx++)
                {
                    string word = ovl.PtrStr(BuiltinKeywords, idx);
                    if (MatchedAtWord(input, word))
                    {
                        var b = new R();
                        foreach (var x in HandleBuiltin(idx, b))
                        {
                            yield return x;
                        }
                        outcome = b.V;
                        if (outcome == 0)
                        {
                            break;
                        }
                        if (outcome == 1)
                        {
                            r.V = 1;
                            yield break;
                        }
                    }
                }
                // The loop is left only when no built-in matched or one was passed over (-1 or 2);
                // a handled built-in (0) asks the question again.
                if (outcome != 0)
                {
                    break;
                }
            }
            // With no matching answer, pos goes back to the label and past its next 0x9F to run
            // the text there. A match instead skips past the matched word's stop byte and runs its
            // reply.
            if (!FindLabelKeyword())
            {
                Quote();
                SeekLabel();
                SkipUntil(0x9F, 0);
            }
            else
            {
                Quote();
                SkipUntil(0x90, 0);
            }
            foreach (var x in RunScript(s))
            {
                yield return x;
            }
            // After a reply that ends normally, the talk returns to the keyword loop from within
            // this call, so each nested question deepens the iterator chain.
            if (s.V == 0)
            {
                Quote();
                NewLine();
                NewLine();
                foreach (var x in InterestLoop(r))
                {
                    yield return x;
                }
            }
            else
            {
                r.V = 1;
            }
        }

        /// <summary>
        /// Asks for the player's name and marks the NPC as met when the first four letters of any
        /// party name appear at a word start. Example: the party name "Wanderer" gives "Wand", so
        /// "i am wand" matches but "iwand" does not. It also clears any pending opcode state.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> AskAvatarName()
        {
            Quote();
            Print(SWhatName);
            Print(SRespond2);
            foreach (var x in ReadResponse(ovl.CStr(SWhatName).Trim('"')))
            {
                yield return x;
            }
            argc = 0;
            pendingOp = 0;
            if (input.Length > 0)
            {
                foreach (string name in world.PartyNames)
                {
                    string handle = name.Length > 4 ? name.Substring(0, 4) : name;
                    if (handle.Length > 0 && MatchedAtWord(input, handle))
                    {
                        world.Met = true;
                        Print(SPleasure);
                        yield break;
                    }
                }
            }
            // An empty answer and a wrong name get two different replies, and the NPC stays unmet.
            Print(input.Length == 0 ? SIfYouSaySo : SIfYouSaySo2);
        }

        // ---- bit-level helpers -------------------------------------------------

        private int Byte(int p)
        {
            // Reads past the end of raw as 0, the script terminator, so scans that run off the end
            // stop there.
            return p < raw.Length ? raw[p] : 0;
        }

        /// <summary>
        /// Moves pos past the next byte equal to end (returns 1) or to stop (returns 0), checking
        /// end first. Running off raw returns 0. So SkipUntil(0x90, 0) returns 1 on a 0 terminator
        /// and 0 on a 0x90.
        /// </summary>
        private int SkipUntil(int stop, int end)
        {
            while (pos < raw.Length)
            {
                int b = raw[pos++];
                if (b == end)
                {
                    return 1;
                }
                if (b == stop)
                {
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Counts n stops at a 0 or 0x90 byte from the start of raw; for example n = 3 leaves pos
        /// just after the third stop.
        /// </summary>
        private void SeekSection(int n)
        {
            pos = 0;
            while (n-- > 0)
            {
                SkipUntil(0x90, 0);
            }
        }

        /// <summary>
        /// Scans from the start, hopping over runs that end at 0x9F or 0x90, until pos rests on a
        /// byte equal to label or reaches the end. The byte is tested only where a hop lands.
        /// </summary>
        private void SeekLabel()
        {
            pos = 0;
            while (pos < raw.Length && Byte(pos) != label)
            {
                SkipUntil(0x9F, 0x90);
            }
        }

        private System.Collections.Generic.IEnumerable<bool> RunSection(int n, R r)
        {
            SeekSection(n);
            foreach (var x in RunScript(r))
            {
                yield return x;
            }
        }

        private System.Collections.Generic.IEnumerable<bool> RunLabelText(R r)
        {
            SeekLabel();
            // Steps over the label byte itself so that its text runs.
            pos++;
            foreach (var x in RunScript(r))
            {
                yield return x;
            }
        }

        /// <summary>
        /// Interprets bytes until a 0 or the end of raw, leaving pos on the 0. Any byte whose
        /// handling reports nonzero stops it with 1; otherwise it reports 0.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> RunScript(R r)
        {
            var b = new R();
            while (pos < raw.Length && raw[pos] != 0)
            {
                byte code = raw[pos++];
                foreach (var x in InterpretByte(code, b))
                {
                    yield return x;
                }
                if (b.V != 0)
                {
                    r.V = 1;
                    yield break;
                }
            }
            r.V = 0;
        }

        /// <summary>
        /// NPC keyword k starts after k*2+5 zero stops from the start, matching its answer at
        /// section k*2+6 in InterestLoop. It fails if a 0x90 or the end of raw comes first.
        /// </summary>
        private bool SeekKeyword(int k)
        {
            pos = 0;
            for (int n = k * 2 + 5; n > 0; n--)
            {
                if (SkipUntil(0x90, 0) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries NPC keywords 0, 1, 2 and so on until one matches at a word start of input or the
        /// list runs out. keywordIdx keeps the matched index for InterestLoop.
        /// </summary>
        private bool FindNpcKeyword()
        {
            keywordIdx = 0;
            while (true)
            {
                if (!SeekKeyword(keywordIdx))
                {
                    return false;
                }
                if (MatchedAtWord(input, StringAt(pos)))
                {
                    return true;
                }
                keywordIdx++;
            }
        }

        /// <summary>
        /// Moves past the label's text through two 0x9F markers, then tests each answer keyword,
        /// leaving pos at the start of a match. Each keyword and each reply end in a 0, so two
        /// skips reach the next keyword; a 0x90 or the end of raw ends the search unmatched.
        /// </summary>
        private bool FindLabelKeyword()
        {
            SeekLabel();
            SkipUntil(0x9F, 0);
            SkipUntil(0x9F, 0);
            do
            {
                if (MatchedAtWord(input, StringAt(pos)))
                {
                    return true;
                }
                if (SkipUntil(0x90, 0) == 0)
                {
                    return false;
                }
            } while (SkipUntil(0x90, 0) != 0);
            return false;
        }

        /// <summary>
        /// Reads 7-bit characters from p up to a 0, a 0x90 or the end of raw, without moving pos.
        /// </summary>
        private string StringAt(int p)
        {
            var text = new StringBuilder();
            while (p < raw.Length && raw[p] != 0 && raw[p] != 0x90)
            {
                text.Append((char)(raw[p++] & 0x7F));
            }
            return text.ToString();
        }

        /// <summary>True if the needle starts the line or follows a space in it.</summary>
        private static bool MatchedAtWord(string line, string needle)
        {
            // Only the first occurrence counts, ignoring case. Example: needle "bar" in "rebar
            // bar" is found at 2 after an 'e', so the result is false even though a later copy
            // starts a word.
            if (needle.Length == 0 || needle.Length > line.Length)
            {
                return false;
            }
            int at = line.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            return at == 0 || (at > 0 && line[at - 1] == ' ');
        }

        /// <summary>
        /// While an opcode is collecting arguments, every byte goes to it. Otherwise known opcodes
        /// act, bytes from 0x91 to 0x9F start questions, and everything else is text. The result is
        /// 1 only when the talk should end.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> InterpretByte(byte b, R r)
        {
            r.V = 0;
            if (pendingOp != 0)
            {
                foreach (var x in InterpretOpcodeArg(b, r))
                {
                    yield return x;
                }
                yield break;
            }
            argc = 0;
            switch (b)
            {
                case TlkOp.Pause:
                case TlkOp.KeyWait:
                    yield break;
                case TlkOp.AvatarName:
                    // The avatar's name gets a leading space only when a word came just before.
                    // lastChar is reset, so a quote right after the name still prints.
                    output.Append(needSpace ? " " : "").Append(world.AvatarName);
                    needSpace = false;
                    lastChar = 0;
                    yield break;
                case TlkOp.End:
                    r.V = 1;
                    yield break;
                case TlkOp.JoinParty:
                    // A successful join ends the talk; when Join returns false, a no-room message
                    // prints and the script continues.
                    if (world.Join())
                    {
                        r.V = 1;
                        yield break;
                    }
                    Print(SNoRoom);
                    Print(SNoRoom2);
                    yield break;
                case TlkOp.PayGold:
                case TlkOp.GiveItem:
                case TlkOp.IfMetGoto:
                case TlkOp.KarmaGoto:
                    // These opcodes take argument bytes, which the following calls pass to
                    // InterpretOpcodeArg.
                    pendingOp = b;
                    yield break;
                case TlkOp.Or:
                {
                    // Runs the next string of the script, then carries on where it was.
                    int saved = pos;
                    int end = pos;
                    // Skips any zeros at pos, then runs past the next zero, so the nested run
                    // starts on the following string.
                    while (end < raw.Length && raw[end] == 0)
                    {
                        end++;
                    }
                    while (end < raw.Length)
                    {
                        if (raw[end++] == 0)
                        {
                            break;
                        }
                    }
                    pos = end;
                    var s = new R();
                    foreach (var x in RunScript(s))
                    {
                        yield return x;
                    }
                    if (s.V != 0)
                    {
                        r.V = 1;
                        yield break;
                    }
                    // Back at the saved position, the current string continues after the nested
                    // string has run.
                    pos = saved;
                    yield break;
                }
                case TlkOp.AskName:
                    foreach (var x in AskAvatarName())
                    {
                        yield return x;
                    }
                    yield break;
                case TlkOp.KarmaPlus:
                    // Karma stays within 0 to Karma.Max.
                    world.Karma = Math.Min(Karma.Max, world.Karma + 1);
                    yield break;
                case TlkOp.KarmaMinus:
                    world.Karma = Math.Max(0, world.Karma - 1);
                    yield break;
                case TlkOp.CallGuards:
                    world.Alarm();
                    yield break;
                case TlkOp.RuneToggle:
                    runes = !runes;
                    yield break;
                case TlkOp.Interest:
                    foreach (var x in InterestLoop(r))
                    {
                        yield return x;
                    }
                    yield break;
            }
            // Bytes strictly between 0x90 and 0xA0 start a question at that label.
            if (b > 0x90 && b < 0xA0)
            {
                label = b;
                foreach (var x in AskQuestionAtLabel(r))
                {
                    yield return x;
                }
            }
            else
            {
                InterpretText(b);
            }
        }

        private System.Collections.Generic.IEnumerable<bool> InterpretOpcodeArg(byte b, R r)
        {
            r.V = 0;
            int op = pendingOp;
            // The pay-gold price is three ASCII digits whose high bits are ignored; for example,
            // bytes 0xB1 0xB2 0xB5 give 125.
            if (op == 0x85)
            {
                args[argc++] = b;
                if (argc != 3)
                {
                    yield break;
                }
                pendingOp = 0;
                argc = 0;
                int price = ((args[0] & 0x7F) - '0') * 100
                    + ((args[1] & 0x7F) - '0') * 10
                    + ((args[2] & 0x7F) - '0');
                // With too little gold, a refusal prints and the keyword loop is entered from
                // here. With enough gold, the price is taken and the script goes on.
                if (world.Gold < price)
                {
                    output.Append('"');
                    Print(SNotEnoughGold);
                    output.Append('"');
                    Print(SNotEnoughGold2);
                    foreach (var x in InterestLoop(r))
                    {
                        yield return x;
                    }
                }
                else
                {
                    world.TakeGold(price);
                }
            }
            else if (op == 0x86)
            {
                // Give-item takes one argument byte, with its high bit stripped.
                world.Give(b & 0x7F);
                pendingOp = 0;
                argc = 0;
            }
            else if (op == 0x8C)
            {
                pendingOp = 0;
                argc = 0;
                // If-met goto is ignored for an NPC not yet met. 0xFF returns to the keyword loop,
                // and any other byte asks the question at that label.
                if (!world.Met)
                {
                    yield break;
                }
                if (b == 0xFF)
                {
                    foreach (var x in InterestLoop(r))
                    {
                        yield return x;
                    }
                }
                else
                {
                    label = b;
                    foreach (var x in AskQuestionAtLabel(r))
                    {
                        yield return x;
                    }
                }
            }
            else if (op == 0xFE)
            {
                // Karma goto takes a threshold byte and then a label. Karma below the threshold
                // lets the script continue. Otherwise it asks at the label: for example, arguments
                // 40 and 0x93 with karma 50 ask question 0x93.
                args[argc++] = b;
                if (argc != 2)
                {
                    yield break;
                }
                pendingOp = 0;
                argc = 0;
                if (world.Karma < args[0])
                {
                    yield break;
                }
                label = args[1];
                foreach (var x in AskQuestionAtLabel(r))
                {
                    yield return x;
                }
            }
            else
            {
                // An unknown pending opcode only clears its state, so this byte is used up.
                pendingOp = 0;
                argc = 0;
            }
        }

        /// <summary>
        /// Bytes below 0x81 are word numbers in the overlay's word table, printed after a space;
        /// the raw byte itself is printed when no word exists. Higher bytes are characters with the
        /// high bit set, and 0x8D is a newline. Example: 0xC1 prints 'A', preceded by a space if a
        /// word came just before.
        /// </summary>
        private void InterpretText(byte b)
        {
            // A second quote right after another is dropped, so Quote calls in a row print only
            // one mark.
            if (b == 0xA2 && lastChar == 0xA2)
            {
                return;
            }
            if (b < 0x81)
            {
                string word = ovl.TlkWord(b);
                output.Append(' ');
                if (string.IsNullOrEmpty(word))
                {
                    output.Append((char)b);
                    return;
                }
                output.Append(word);
                needSpace = true;
                return;
            }
            byte c = (byte)(b | 0x80);
            lastChar = c;
            if (c == 0x8D)
            {
                output.Append('\n');
                needSpace = false;
                return;
            }
            if (needSpace)
            {
                output.Append(' ');
            }
            output.Append((char)(c & 0x7F));
            needSpace = false;
        }

        /// <summary>
        /// A mutable result box, needed because iterators cannot take ref parameters. 0 means go
        /// on, 1 ends the talk, and 2 marks a built-in that was passed over.
        /// </summary>
        private sealed class R
        {
            public int V;
        }
    }
}
