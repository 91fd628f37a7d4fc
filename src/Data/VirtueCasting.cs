/*
 * Runs a seven-question choice in which each question shows two of eight virtue cards, and the
 * chosen card adds per-card bonuses, read from DataOvl tables, to three stats. Callers alternate
 * Next, which deals a pair, and Answer, which scores the choice and retires the other card. Art
 * renders the opening, each question and the closing from the picture file, font and question
 * text. Apply then writes the clamped stats onto an Avatar.
 */
namespace Bretaheim.Data
{
    public class VirtueCasting
    {
        public static readonly string[] Names =
        {
            "Honesty", "Compassion", "Valor", "Justice",
            "Sacrifice", "Honor", "Spirituality", "Humility",
        };

        public const int Cards = 8;
        public const int Questions = 7;
        public const int IntBonus = 0x5164;  // 20836 .. +8
        public const int DexBonus = 0x516C;  // 20844
        public const int StrBonus = 0x5174;  // 20852
        public const int QuestionOffsets = 0x517C; // 20860
        private static readonly int[] RoundEnds = { 4, 6, 7 };
        public const int ClosingText = 0x322;

        // The three stats and how far the questions have come.
        private readonly DataOvl ovl;
        private readonly System.Random random;
        /// <summary>
        /// These start from the record, or from Avatar.StartingStat when no record is given, and
        /// grow with every answer; nothing caps them until Apply.
        /// </summary>
        public int Intelligence, Dexterity, Strength;
        public int Asked { get; private set; }
        public bool Done => Asked >= Questions;

        /// <summary>
        /// shown is cleared at the start of each round so a card may appear again, while rejected
        /// is never cleared, so a card that loses once never returns.
        /// </summary>
        private readonly bool[] shown = new bool[Cards];
        private readonly bool[] rejected = new bool[Cards];

        // The pair on screen right now.
        public int First = -1, Second = -1;

        public VirtueCasting(DataOvl ovl, CharacterRecord start, System.Random random)
        {
            this.ovl = ovl;
            this.random = random;
            Intelligence = start?.Int ?? Avatar.StartingStat;
            Dexterity = start?.Dex ?? Avatar.StartingStat;
            Strength = start?.Str ?? Avatar.StartingStat;
        }

        // The low card is always the left one of the pair.
        public int Left => System.Math.Min(First, Second);
        public int Right => System.Math.Max(First, Second);

        /// <summary>
        /// An 8x8 table of 16-bit offsets into the question text, with First as the row and Second
        /// as the column, so dealing order matters: First 3 and Second 5 read the word at 0x517C +
        /// 10 + 48. It is only meaningful between Next and Answer, because Answer resets both to
        /// -1.
        /// </summary>
        public int QuestionOffset => ovl.U16(QuestionOffsets + Second * 2 + First * 16);

        // A card that neither showed this round nor was rejected before.
        private int Pick()
        {
            int c;
            // Loops until an eligible card turns up; the round sizes set in Next always leave at
            // least two.
            do { c = random.Next(0, Cards); } while (shown[c] || rejected[c]);
            shown[c] = true;
            return c;
        }

        public void Next()
        {
            if (Done) throw new System.InvalidOperationException("the casting is over");
            // Rounds of four, two and one question: eight cards fill round one, its four winners
            // fill round two, and the last two winners meet in the seventh question.
            if (Asked == 4 || Asked == 6) System.Array.Clear(shown, 0, Cards);
            First = Pick();
            Second = Pick();
        }

        // 'A' or 'B', lower case too.
        public int Answer(char letter)
        {
            char k = char.ToUpperInvariant(letter);
            // A pair must have been dealt by Next, and because Answer resets First to -1, every
            // Answer needs its own Next.
            if (First < 0 || k != 'A' && k != 'B') throw new System.ArgumentException("A or B");
            // A takes the lower card number and B the higher, whatever order they were dealt in:
            // with First 5 and Second 2, A chooses 2 and rejects 5.
            int chosen = k == 'A' ? Left : Right;
            int rejectedCard = chosen == First ? Second : First;
            // Each stat gains the byte at its own table start plus the chosen card number.
            Intelligence += ovl.U8(IntBonus + chosen);
            Dexterity += ovl.U8(DexBonus + chosen);
            Strength += ovl.U8(StrBonus + chosen);
            rejected[rejectedCard] = true;
            Asked++;
            First = Second = -1;
            return chosen;
        }

        // At most 30 of each, Str never below 20, and Mana from the clamped Int.
        public void Apply(Avatar a)
        {
            a.Intelligence = System.Math.Min(Avatar.MaxStat, Intelligence);
            a.Mana = a.Intelligence;
            a.Dexterity = System.Math.Min(Avatar.MaxStat, Dexterity);
            a.Strength = System.Math.Min(Avatar.MaxStat, System.Math.Max(20, Strength));
        }

        /// <summary>
        /// Checks for the three files that Art reads, so a missing one can be found before the Art
        /// constructor throws.
        /// </summary>
        public static bool Available(string dir) =>
               U5Data.FindFile(dir, "QUESTION.DAT") != null
            && U5Data.FindFile(dir, "CREATE.16") != null
            && U5Data.FindFile(dir, "PROPORT.PCS") != null;

        // The pictures, the font and the question text in one object; a file
        // that is not there throws on open, never in the middle of the conversation.
        public class Art
        {
            public readonly ProportionalFont Font;
            public readonly PictureFile Create;
            public readonly byte[] Questions;
            private readonly DataOvl ovl;
            public Art(string dir, DataOvl ovl)
            {
                // Each name is resolved inside dir through U5Data.FindFile.
                byte[] Read(string name) => System.IO.File.ReadAllBytes(U5Data.FindFile(dir, name));
                this.ovl = ovl;
                Font = new ProportionalFont(Read("PROPORT.PCS"), ovl);
                Create = new PictureFile(Read("CREATE.16"));
                Questions = Read("QUESTION.DAT");
            }
            // The three text moments.
            public Screen Opening(out string text)
            {
                var s = new Screen();
                // Picture 0 is drawn at (0, 96), and the text comes from offset 0 of the question
                // data.
                s.Draw(Create[0], 0, 96);
                byte[] pages = Screen.TextAt(Questions, 0);
                s.Text(pages, Font, new TextLayout
                {
                    Left0 = 0, Right0 = 320, Left1 = 175, Right1 = 320,
                    Band1From = 89, Band1To = 200, X = 0, Y = 9, Space = Font.DefaultSpace,
                });
                text = Screen.Plain(pages);
                return s;
            }
            public Screen Question(VirtueCasting c, out string text)
            {
                var s = new Screen();
                // Picture 1 is drawn twice, 184 pixels apart, as a backdrop for each card; card n
                // uses picture n + 2, placed by the per-card coordinate tables, with the right
                // card shifted by the same 184.
                s.Draw(Create[1], 16, 0);
                s.Draw(Create[1], 16 + 184, 0);
                int left = c.Left, right = c.Right;
                s.Draw(Create[left + 2],  ovl.U8(Dg.CreateImageX + left),  ovl.U8(Dg.CreateImageY + left));
                s.Draw(Create[right + 2], ovl.U8(Dg.CreateImageX + right) + 184, ovl.U8(Dg.CreateImageY + right));
                // This must run between Next and Answer, because QuestionOffset needs a dealt
                // pair.
                byte[] pages = Screen.TextAt(Questions, c.QuestionOffset);
                s.Text(pages, Font, new TextLayout
                {
                    Left0 = 0, Right0 = 320, Left1 = 175, Right1 = 320,
                    Band1From = 200, Band1To = 200, X = 0, Y = 152, Space = Font.DefaultSpace,
                });
                text = Screen.Plain(pages);
                return s;
            }
            public Screen Closing(out string text)
            {
                var s = new Screen();
                s.Draw(Create[10], 168, 100);
                byte[] pages = Screen.TextAt(Questions, ClosingText);
                // Unlike the other two screens, this text uses a fixed space width of 4 instead of
                // the font's default.
                s.Text(pages, Font, new TextLayout
                {
                    Left0 = 0, Right0 = 320, Left1 = 0, Right1 = 166,
                    Band1From = 90, Band1To = 200, X = 0, Y = 0, Space = 4,
                });
                text = Screen.Plain(pages);
                return s;
            }
        }
    }
}
