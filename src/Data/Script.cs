/*
 * Beat is one step a player loop waits on. CutScene holds the map, sprite slots and text a scene
 * mutates, and Render composes them into a Screen. RunScript interprets byte scripts from the
 * overlay, moving sprites and yielding Beats as it goes. StrAt reads strings out of a loaded file
 * by address.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Bretaheim.Data;

// One scripted beat: a timed wait, a key press or a typed answer.
public class Beat
{
    public BeatKind Kind;
    public float Seconds;
    public bool Footstep;
    public bool Endless;
    public string Prompt;
    public Screen Picture;
    public string Words;

    /// <summary>
    /// Wait(5) lasts 0.3 seconds.
    /// </summary>
    public const float Tick = 0.06f;

    public static Beat Wait(int ticks, bool footstep = false) =>
        new Beat { Kind = BeatKind.Wait, Seconds = ticks * Tick, Footstep = footstep };
    public static Beat Step => new Beat { Kind = BeatKind.Wait, Seconds = 5 * Tick, Footstep = true };
    public static Beat Key => new Beat { Kind = BeatKind.Key };
}

// A cutscene's 11x11 tile map, 32-slot sprite table and word-wrapped text panel.
public class CutScene
{
    /// <summary>
    /// Text wraps at 16 characters, and the last 23 lines are shown.
    /// </summary>
    public const int Size = 11, Slots = 32, Columns = 16, Rows = 23;
    public const int MapX = 8, MapY = 12, TextX = 192, TextY = 8;

    public bool Dark;
    public int GateHeight, GateX, GateY;
    public int GateTile = 220;
    public readonly byte[,] Map = new byte[Size, Size];
    public readonly byte[] Tile = new byte[Slots];
    public readonly int[] X = new int[Slots];
    public readonly int[] Y = new int[Slots];

    readonly List<string> lines = new List<string>();
    readonly StringBuilder current = new StringBuilder();
    readonly StringBuilder all = new StringBuilder();

    public string Text => all.ToString();
    /// <summary>
    /// This is a copy with the unfinished line appended, so the last entry may be empty.
    /// </summary>
    public List<string> Lines => new List<string>(lines) { current.ToString() };

    public void LoadMap(byte[] miscmaps, int offset)
    {
        // Source rows are 16 bytes wide, and only the first 11 are used. Loading a map also turns
        // Dark off.
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                Map[y, x] = miscmaps[offset + y * 16 + x];
        Dark = false;
    }

    public void Poke(int x, int y, byte tile)
    {
        // Coordinates outside the map are ignored.
        if (x >= 0 && x < Size && y >= 0 && y < Size) Map[y, x] = tile;
    }

    public void Set(int slot, byte tile, int x, int y)
    {
        // slot must be 0-31.
        Tile[slot] = tile;
        X[slot] = x;
        Y[slot] = y;
    }

    public void Clear(int slot) => Tile[slot] = 0;

    public void ClearAll()
    {
        for (int i = 0; i < Slots; i++) Tile[i] = 0;
    }

    // Appends text, wrapping words at Columns characters; longer words are split.
    public void Print(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        // all keeps the raw text, newlines included.
        all.Append(s);
        int i = 0;
        while (i < s.Length)
        {
            char ch = s[i];
            if (ch == '\r') i++;
            else if (ch == '\n') { NewLine(); i++; }
            else if (ch == ' ')
            {
                // A space on a full line starts a new one. Spaces at the start of a line are
                // dropped.
                if (current.Length >= Columns) NewLine();
                else if (current.Length > 0) current.Append(' ');
                i++;
            }
            else
            {
                int end = i;
                while (end < s.Length && s[end] != ' ' && s[end] != '\n' && s[end] != '\r') end++;
                string word = s.Substring(i, end - i);
                // A word that would not fit goes to a new line. With 12 characters on the line and
                // a 5-letter word, 17 > 16 forces the break.
                if (current.Length > 0 && current.Length + word.Length > Columns) NewLine();
                // A 40-letter word gives two full lines, and its last 8 letters stay on the
                // current line.
                while (word.Length > Columns)
                {
                    current.Append(word, 0, Columns);
                    word = word.Substring(Columns);
                    NewLine();
                }
                current.Append(word);
                i = end;
            }
        }
    }

    void NewLine()
    {
        // TrimEnd drops the space appended before a wrap. Only the last 200 lines are kept.
        lines.Add(current.ToString().TrimEnd());
        current.Clear();
        if (lines.Count > 200) lines.RemoveRange(0, lines.Count - 200);
    }

    public Screen Render(TileSet tiles, FixedFont font)
    {
        var screen = new Screen();
        if (!Dark)
        {
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    DrawTile(screen, tiles, Map[y, x], x, y, 0);
                    // The gate overlays from row 16-GateHeight down, so a height of 4 draws its
                    // bottom 4 rows.
                    if (GateHeight > 0 && x == GateX && y == GateY)
                        DrawTile(screen, tiles, GateTile, x, y, 16 - Math.Min(GateHeight, 16));
                }
            for (int i = 0; i < Slots; i++)
                if (Tile[i] != 0 && X[i] >= 0 && X[i] < Size && Y[i] >= 0 && Y[i] < Size)
                    DrawTile(screen, tiles, Tile[i] + 256, X[i], Y[i], 0);
        }
        var text = Lines;
        int first = Math.Max(0, text.Count - Rows);
        for (int i = first; i < text.Count; i++)
            font.Draw(screen, text[i], TextX, TextY + (i - first) * FixedFont.Size, 15);
        return screen;
    }

    static void DrawTile(Screen s, TileSet tiles, int tile, int cx, int cy, int fromRow)
    {
        // Tiles outside the tileset are skipped.
        if (tile < 0 || tile >= TileSet.Count) return;
        for (int row = fromRow; row < TileSet.Size; row++)
            for (int col = 0; col < TileSet.Size; col++)
                s.Put(MapX + cx * TileSet.Size + col, MapY + cy * TileSet.Size + row, tiles.Pixel(tile, col, row));
    }

    // Plays a byte script: 0 ends it, codes 1-9 are commands, 16 and up move a sprite one cell.
    public IEnumerable<Beat> RunScript(DataOvl ovl, int at)
    {
        // steps persists across every move in the script.
        bool steps = true;
        while (true)
        {
            int count = 1;
            bool pair = false;
            byte code = 0;
            // Prefix ops are read until a move code of 16 or more. count and pair reset for each
            // move.
            while (code == 0)
            {
                byte op = ovl.U8(at);
                if (op == 0) yield break;
                if (op >= 16) { code = op; at++; continue; }
                switch (op)
                {
                    case 1: pair = true; at++; break;
                    // Op 2 sets the repeat count for the next move or for an op 8 pause.
                    case 2: count = ovl.U8(at + 1); at += 2; break;
                    case 3: steps = true; at++; break;
                    case 4: steps = false; at++; break;
                    case 5: yield return Beat.Wait(ovl.U8(at + 1)); at += 2; break;
                    // Op 6's bytes are tile, x, y.
                    case 6: Poke(ovl.U8(at + 2), ovl.U8(at + 3), ovl.U8(at + 1)); at += 4; break;
                    case 7: yield return Beat.Wait(0); at++; break;
                    case 8:
                        // A count of 0 yields no steps.
                        for (int k = 0; k < count; k++) yield return Beat.Step;
                        count = 1;
                        at++;
                        break;
                    case 9: Clear(ovl.U8(at + 1)); at += 2; break;
                    // Unknown ops 10-15 skip one byte.
                    default: at++; break;
                }
            }
            var (slot, dx, dy) = Move(code);
            int slot2 = 0, dx2 = 0, dy2 = 0;
            if (pair)
            {
                (slot2, dx2, dy2) = Move(ovl.U8(at));
                at++;
            }
            for (int k = 0; k < count; k++)
            {
                X[slot] += dx;
                Y[slot] += dy;
                if (pair)
                {
                    X[slot2] += dx2;
                    Y[slot2] += dy2;
                }
                yield return steps ? Beat.Step : Beat.Wait(0);
            }
        }
    }

    // The upper six bits pick the sprite slot, the lower two the direction: north, east, south, west.
    public static (int slot, int dx, int dy) Move(int code)
    {
        // 16-19 drive slot 6, 20-23 slot 7, 24-27 slot 8, 28-31 slot 0 and 32-35 slot 1, with all
        // others falling to slot 0. Code 26 moves slot 8 south.
        int slot = (code & 0xfc) switch { 28 => 0, 24 => 8, 20 => 7, 16 => 6, 32 => 1, _ => 0 };
        return (code & 3) switch
        {
            0 => (slot, 0, -1),
            1 => (slot, 1, 0),
            2 => (slot, 0, 1),
            _ => (slot, -1, 0),
        };
    }

    public bool StepToward(int slot, int x, int y)
    {
        // An empty slot or an arrived sprite returns false, which ends Walk.
        if (Tile[slot] == 0 || X[slot] == x && Y[slot] == y) return false;
        // The move goes along the larger gap, and ties go horizontal. From (2,2) toward (5,3) the
        // sprite moves to (3,2).
        if (Math.Abs(X[slot] - x) < Math.Abs(Y[slot] - y)) Y[slot] += y < Y[slot] ? -1 : 1;
        else X[slot] += x < X[slot] ? -1 : 1;
        return true;
    }

    public IEnumerable<Beat> Walk(int slot, int x, int y)
    {
        while (StepToward(slot, x, y)) yield return Beat.Step;
    }

    // The zero-terminated string at address dg of a file loaded at loadedAt.
    public static string StrAt(byte[] file, int dg, int loadedAt = 45598)
    {
        // dg is an address, not an offset: 45643 reads from offset 45. Reading stops at a zero
        // byte or at the end of the file.
        int start = dg - loadedAt, end = start;
        while (end < file.Length && file[end] != 0) end++;
        return Encoding.ASCII.GetString(file, start, end - start);
    }
}
