using System;
using System.Collections.Generic;

namespace Bretaheim.Data
{
    public class TheView
    {
        // Ground and slot coordinates are columns and rows of the visible window.
        public const int Rows = 4;
        public const int Columns = 19;
        public const int Slots = 16;
        public const int FileOffset = 704;
        public const int Length = 2000;
        public const int ScriptAt = 512;
        public const int Captions = 20828;
        public const int DirX = 9430;
        public const int DirY = 9438;
        public const byte GateTile = 220;
        public const byte Grass = 5;
        public const int DissolveFrames = 32;
        public const int GateFrames = 15;
        public const float Tick = 0.055f;

        public readonly string[] Caption = new string[Rows];
        private readonly byte[] d;
        private readonly int[] dx = new int[Rows], dy = new int[Rows];
        public readonly byte[,] Ground = new byte[Rows, Columns];
        public readonly byte[] Tile = new byte[Slots];          // zero = free slot
        public readonly int[] X = new int[Slots], Y = new int[Slots];

        /// <summary>The loaded scene, -1 until the script loads one.</summary>
        public int Scene { get; private set; } = -1;

        public TheView(byte[] miscmaps, DataOvl ovl)
        {
            // Copying reads up to FileOffset + Length bytes; a shorter file is copied only as far
            // as it goes and the rest of d stays zero.
            if (miscmaps.Length < 1871)
                throw new U5FormatException($"MISCMAPS.DAT is {miscmaps.Length} bytes, too short for the View");
            d = new byte[Length];
            // Math.Min keeps the copy inside the file when it ends before FileOffset + Length.
            Array.Copy(miscmaps, FileOffset, d, 0, Math.Min(Length, miscmaps.Length - FileOffset));
            for (var i = 0; i < Rows; i++)
            {
                // Each caption is found through a 16-bit pointer, two bytes apart from Captions;
                // dx and dy are signed bytes at the same stride.
                Caption[i] = ovl.CStr(ovl.U16(Captions + i * 2)).Trim();
                dx[i] = ovl.I8(DirX + i * 2);
                dy[i] = ovl.I8(DirY + i * 2);
            }
        }

        // ---------- the static stage ----------

        public const int StageX = 6;
        public const int StageY = 14;
        public const int StageSize = 32;
        public const byte Nothing = 255;
        public const byte Tree = 10;
        public const byte Wall = 79;
        public const byte Cobble = 77;
        public const byte Door = 184;

        /// <summary>
        /// The 32x32 stage around the visible window. For scenes above 0 trees are
        /// scattered above the window, grass lies just above and below it and trees
        /// and grass flank it; the scene's ground is copied in at StageX, StageY.
        /// Scene 3 also gets a cobbled row above and below the window, with a door below.
        /// </summary>
        public byte[] Stage(int scene)
        {
            var s = new byte[StageSize * StageSize];
            // Seeded from the scene so the same scene always scatters the same trees; scene 0
            // seeds 1 but draws no random tiles.
            var random = new Random(1 + scene);
            for (var y = 0; y < StageSize; y++)
            for (var x = 0; x < StageSize; x++)
            {
                var tile = Nothing;
                if (scene > 0)
                {
                    var above = StageY - y;
                    // Rows counted outward from the window: above is 1 on the row just over it,
                    // below is 1 on the row just under it, and both are 0 or less on the window's
                    // own rows.
                    var below = y - (StageY + Rows - 1);
                    if (above >= 2 && above <= 7)
                        tile = random.NextDouble() < 0.18 + 0.08 * above ? Tree : Grass;
                    else if (above == 1 || below >= 1 && below <= 6)
                        tile = Grass;
                    else if (above <= 0 && below <= 0 && (x < StageX || x >= StageX + Columns))
                        tile = random.NextDouble() < 0.5 ? Tree : Grass;
                }
                s[y * StageSize + x] = tile;
            }
            // The scene's ground is copied after the scatter so it overwrites anything placed on
            // the window's rows.
            for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
                s[(StageY + r) * StageSize + StageX + c] = SceneTile(scene, r, c);
            if (scene == 3)
                for (var c = 5; c <= 13; c++)
                {
                    s[(StageY - 1) * StageSize + StageX + c] = Cobble;
                    // Column 8 of the row below the window holds the door; columns 5 to 13 on both
                    // rows are cobbles.
                    s[(StageY + Rows) * StageSize + StageX + c] = c == 8 ? Door : Cobble;
                }
            return s;
        }

        /// <summary>A scene's ground tile; each scene is a block of 128 bytes, 32 per row.</summary>
        public byte SceneTile(int scene, int row, int col) => d[scene * 128 + row * 32 + col];

        private void LoadScene(int n)
        {
            Scene = n;
            for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
                Ground[r, c] = SceneTile(n, r, c);
        }

        /// <summary>
        /// Out-of-window coordinates are ignored rather than thrown on.
        /// </summary>
        private void Poke(int x, int y, byte tile)
        {
            if (0 <= x && x < Columns && 0 <= y && y < Rows) Ground[y, x] = tile;
        }

        // ---------- the script ----------

        /// <summary>One run of the script. Yields the events a screen renders.</summary>
        public IEnumerable<ViewEvent> Run()
        {
            // Slots, ground and Scene are not reset here, so a second run starts from the state
            // the first left.
            var p = ScriptAt;
            int loop = 0, left = 0, lx = 0, ly = 0;

            // Bytes past the end read as zero.
            int Arg(int k) => p + k < Length ? d[p + k] : 0;

            while (p < Length)
            {
                var op = Arg(0);
                var at = p;
                ViewEvent e = null;
                switch (op)
                {
                    case 0: // place a tile in a slot
                        {
                            // Slot numbers are masked to 0..15 so any byte indexes the slot
                            // arrays.
                            var n = Arg(1) & 15;
                            Tile[n] = (byte)Arg(2); X[n] = Arg(3); Y[n] = Arg(4);
                            e = new() { Kind = ViewEventKind.Place, Slot = n, X = X[n], Y = Y[n], Tile = Tile[n] };
                            // Each case advances p by its argument count; the shared p += 1 below
                            // skips the opcode itself.
                            p += 4;
                        }
                        break;
                    case 1: // clear a slot
                        {
                            var n = Arg(1) & 15; Tile[n] = 0;
                            e = new() { Kind = ViewEventKind.Remove, Slot = n, X = X[n], Y = Y[n] };
                            p += 1;
                        }
                        break;
                    case 2: case 13: // step one square
                        {
                            var n = Arg(1) & 15; var dir = Arg(2) & 3;
                            e = new() { Kind = ViewEventKind.Move, Slot = n, FromX = X[n], FromY = Y[n], Frames = op == 13 ? 7 : 0 };
                            X[n] += dx[dir]; Y[n] += dy[dir];
                            e.X = X[n]; e.Y = Y[n]; e.Tile = Tile[n];
                            p += 2;
                        }
                        break;
                    case 3: // pause
                        e = new() { Kind = ViewEventKind.Wait, Frames = Arg(1) };
                        p += 1;
                        break;
                    case 4: case 5: // gate tile drawn at a new square / grass back at the last one
                        // Op 5 has no operands and reuses the square from the last op 4; before
                        // any op 4 that is 0,0.
                        if (op == 4) { lx = Arg(1); ly = Arg(2); p += 2; }
                        Poke(lx, ly, op == 4 ? GateTile : Grass);
                        e = new() { Kind = op == 4 ? ViewEventKind.GateOpens : ViewEventKind.GateCloses, X = lx, Y = ly, Frames = 17 };
                        break;
                    case 6: // load another scene
                        // Masked to 0..3 so SceneTile stays inside the four 128-byte scene blocks.
                        LoadScene(Arg(1) & 3);
                        e = new() { Kind = ViewEventKind.Scene, Scene = Scene };
                        p += 1;
                        break;
                    case 7: case 8:
                        {
                            var n = Arg(1) & 15;
                            e = new() { Kind = op == 7 ? ViewEventKind.DissolveIn : ViewEventKind.DissolveOut, Slot = n, X = X[n], Y = Y[n], Tile = Tile[n], Frames = DissolveFrames };
                            p += 1;
                        }
                        break;
                    case 9: // end of the script
                        yield break;
                    case 10: // poke the View
                        Poke(Arg(2), Arg(3), (byte)Arg(1));
                        e = new() { Kind = ViewEventKind.Ground, X = Arg(2), Y = Arg(3), Tile = Arg(1) };
                        p += 3;
                        break;
                    case 11:
                        {
                            // The slot is read from the second operand; the first is skipped.
                            var n = Arg(2) & 15;
                            e = new() { Kind = ViewEventKind.Bolt, Slot = n, X = X[n], Y = Y[n], Frames = 8 };
                            p += 2;
                        }
                        break;
                    case 12: // clear all slots
                        for (var n = 0; n < Slots; n++) Tile[n] = 0;
                        // Emits no event, so a renderer only sees the cleared slots on its next
                        // Render.
                        break;
                    case 14: // loop start with its count
                        // p is set to the first operand, so the shared p += 1 resumes at the byte
                        // after the count.
                        loop = p + 1; left = Arg(1); p = loop;
                        break;
                    case 15: // loop end, back to the start if any are left
                        // A count of 0 is decremented to -1 and so repeats about 2^32 times before
                        // reaching zero.
                        if (--left != 0) p = loop;
                        break;
                }
                // At records the opcode's offset, taken before p moved.
                if (e != null)
                {
                    e.At = at;
                    yield return e;
                }
                p += 1;
            }
        }

        // ---------- drawing ----------

        /// <summary>
        /// Composites one frame: the ground, skipping tiles 254 and 255, then every
        /// occupied slot inside the window from the upper half of the tile set, then
        /// the scene's caption.
        /// </summary>
        public Screen Render(TileSet tiles, FixedFont font)
        {
            var s = new Screen();
            for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
            {
                var t = Ground[r, c];
                // Rows are offset by 7 tile rows on screen; tiles 254 and 255 leave the background
                // showing.
                if (t != 255 && t != 254) DrawTile(s, tiles, t, c, 7 + r);
            }
            for (var n = 0; n < Slots; n++)
                if (Tile[n] != 0 && 0 <= X[n] && X[n] < Columns && 0 <= Y[n] && Y[n] < Rows)
                    DrawTile(s, tiles, Tile[n] + 256, X[n], 7 + Y[n]);
            if (Scene >= 0)
                font.Draw(s, Caption[Scene], (Screen.Width - Caption[Scene].Length * FixedFont.Size) / 2, 184, 15);
            return s;
        }

        private static void DrawTile(Screen s, TileSet tiles, int tile, int col, int row)
        {
            if (tile < 0 || tile >= TileSet.Count) return;
            for (var y = 0; y < TileSet.Size; y++)
            for (var x = 0; x < TileSet.Size; x++)
                s.Put(8 + col * TileSet.Size + x, row * TileSet.Size + y, tiles.Pixel(tile, x, y));
        }
    }
}
