/*
 * Plays an interrogation cutscene as a lazy sequence of Beats that the caller steps through, while
 * all drawing goes into the shared View. Run darkens the screen, seats the living party, brings in
 * the guards and the Blackthorn sprite through byte scripts, and then hands off to Interrogation
 * for up to four question rounds. After each Ask beat the caller must set Answer before resuming.
 * An answer containing the current virtue's mantra sets Betrayed and fires OnBetray. Refusals lead
 * to threats and, in the last round, an execution that sets CompanionKilled and fires OnExecute.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bretaheim.Data;

// The interrogation cutscene: the party is captured, chained and asked for a mantra.
public class BlackthornScene
{
    /// <summary>
    /// Addresses of strings and tables in the overlay, read through S, U8 and U16.
    /// </summary>
    const int SSubdued = 28604, SDragged = 28640, SChained = 28708, SFootsteps = 28748, SSays = 28762,
              SHonour = 28788, SGuard = 28836, SLady = 28864, SMan = 28872, SAtOnce = 28878,
              SQuote = 28526, SResponse = 28538, SSliced = 28566, SDie = 28588,
              Classes = 28698, ClassTiles = 6878, Seats = 7946, SeatX = 8002, SeatY = 8008,
              VirtueNames = 8014, Mantras = 8030;

    public const int Location = 18;
    public const int ExitX = 10, ExitY = 7, ExitZ = -1;
    public const int AnswerLength = 14;

    public const int ScriptRelease = 13982;
    public const int ScriptThreaten = 14042;
    public const int ScriptGuards = 14082;
    public const int ScriptSpeaks = 14094;
    public const int ScriptLeaves = 14102;
    /// <summary>
    /// Addresses into miscmsg, read through Msg. MAsk0 equals StrAt's default load address, so it
    /// reads from file offset 0.
    /// </summary>
    public const int MAsk0 = 45598, MAsk1 = 45643, MAsk2 = 45680, MAsk3 = 45770, MPendulum = 45839,
                     MMerciful = 45899, MUnfair = 46014, MLaughing = 46151, MSand = 46205,
                     MTruth = 46266, MChild = 46330, MWait = 46410;

    /// <summary>
    /// Sprite tile numbers; Render draws sprites at tile + 256.
    /// </summary>
    public const byte GuardTile = 112, BlackthornTile = 120, SparkleTile = 22;

    public Action<int> OnBetray;
    /// <summary>
    /// Receives true for the final-round execution and false for the one that follows a betrayal.
    /// </summary>
    public Action<bool> OnExecute;

    public readonly CutScene View = new CutScene();
    DataOvl ovl;
    byte[] msg, maps;
    string avatar, companion;
    bool female;
    int living;
    public readonly int Virtue;
    public string Answer;
    public bool Betrayed, CompanionKilled;

    public BlackthornScene(DataOvl ovl, byte[] miscmsg, byte[] miscmaps, string avatar,
                           bool female, int living, string companion, bool[] betrayed)
    {
        this.ovl = ovl; msg = miscmsg; maps = miscmaps; this.avatar = avatar;
        // Clamped to 1-6, so 0 becomes 1 and 9 becomes 6. Seat reads count * 8 + i from its table.
        this.female = female; this.living = Math.Max(1, Math.Min(6, living));
        this.companion = companion ?? "";
        // A value of -1 makes Run stop after its first line.
        Virtue = FirstUnbetrayed(betrayed);
    }

    public string Msg(int dg) => CutScene.StrAt(msg, dg);
    string S(int dg) => ovl.CStr(dg);
    /// <summary>
    /// Reads a 16-bit pointer from a table of 2-byte entries, then the string it points to.
    /// </summary>
    public string VirtueName(int v) => ovl.CStr(ovl.U16(VirtueNames + 2 * v));
    public string Mantra(int v) => ovl.CStr(ovl.U16(Mantras + 2 * v));

    // The first virtue not yet betrayed, 0-based; -1 when all are done.
    public static int FirstUnbetrayed(bool[] betrayed)
    {
        // A null or short array counts missing entries as unbetrayed. Only 8 virtues are checked.
        for (int v = 0; v < 8; v++) if (betrayed == null || v >= betrayed.Length || !betrayed[v]) return v;
        return -1;
    }

    // The judgement: an answer holding the mantra betrays. Only the first AnswerLength characters count.
    public static bool ContainsMantra(string answer, string mantra)
    {
        // An empty mantra never matches. The match is a case-insensitive substring test at any
        // position.
        if (string.IsNullOrEmpty(mantra)) return false;
        answer = answer ?? "";
        // A mantra that starts beyond the 14th character is cut off and does not count.
        if (answer.Length > AnswerLength) answer = answer.Substring(0, AnswerLength);
        return answer.IndexOf(mantra, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    byte ClassTile(char c)
    {
        // An unknown class letter gives IndexOf -1, which is raised to the first tile.
        int i = Math.Max(0, ovl.CStr(Classes).IndexOf(c));
        return ovl.U8(ClassTiles + i);
    }

    public (int x, int y) Seat(int count, int i)
    {
        // Each party size has 8 bytes, and each byte indexes the parallel SeatX/SeatY tables.
        int p = ovl.U8(Seats + count * 8 + i);
        return (ovl.U8(SeatX + p), ovl.U8(SeatY + p));
    }

    public IEnumerable<Beat> Run()
    {
        View.Dark = true;
        View.Print(S(SSubdued));
        // With no virtue left, the scene ends after one line and a key press.
        if (Virtue < 0) { yield return Beat.Key; yield break; }
        yield return Beat.Wait(2);
        // 5, then 18, footstep waits of 5 ticks play while the party is moved.
        for (int i = 0; i < 5; i++) yield return Beat.Wait(5, true);
        View.Print(S(SDragged));
        for (int i = 0; i < 18; i++) yield return Beat.Wait(5, true);

        View.ClearAll();
        View.LoadMap(maps, 0);
        // Party members take slots 0 to living-1, the guards take 6 and 7, and the Blackthorn
        // sprite takes 8, matching the slots that Move drives.
        for (int i = 0; i < living; i++)
        {
            var (x, y) = Seat(living, i);
            View.Set(i, ClassTile('A'), x, y);
        }
        yield return Beat.Wait(16);
        View.Print(S(SChained));
        yield return Beat.Wait(50);
        View.Print(S(SFootsteps));
        for (int i = 0; i < 8; i++) yield return Beat.Step;
        View.Set(6, GuardTile, 4, 10);
        View.Set(7, GuardTile, 6, 10);
        foreach (var b in View.RunScript(ovl, ScriptGuards)) yield return b;
        // A sparkle appears in slot 8 and is then replaced by the Blackthorn tile.
        View.Set(8, SparkleTile, 5, 5);
        yield return Beat.Wait(8);
        View.Set(8, BlackthornTile, 5, 5);
        yield return Beat.Wait(8);
        View.Print(S(SSays) + avatar + S(SHonour));
        yield return Beat.Key;
        View.Print(S(SGuard) + (female ? S(SLady) : S(SMan)) + S(SAtOnce));
        foreach (var b in View.RunScript(ovl, ScriptSpeaks)) yield return b;
        View.Print(Msg(MWait));
        yield return Beat.Key;
        foreach (var b in Interrogation()) yield return b;
        // The leaving script runs only if slot 8 still holds a tile.
        if (View.Tile[8] != 0)
            foreach (var b in View.RunScript(ovl, ScriptLeaves)) yield return b;
        yield return Beat.Key;
    }

    IEnumerable<Beat> Interrogation()
    {
        View.Print("\n\n");
        bool threatened = false;
        for (int round = 0; round < 4; round++)
        {
            View.Print(Question(round));
            View.Print(S(SResponse));
            // Answer is reset, so a caller that sets nothing gives an empty answer.
            Answer = "";
            yield return new Beat { Kind = BeatKind.Ask, Prompt = "Your response?" };
            string a = (Answer ?? "").Trim();
            // The answer is cut the same way ContainsMantra cuts it, so the echoed text is exactly
            // what gets judged.
            if (a.Length > AnswerLength) a = a.Substring(0, AnswerLength);
            View.Print(a + "\n\n");
            if (ContainsMantra(a, Mantra(Virtue)))
            {
                Betrayed = true;
                OnBetray?.Invoke(Virtue);
                // Even a betrayal executes a companion when one is present; a lone avatar gets the
                // truth line instead.
                if (living > 1) foreach (var b in Execute(false)) yield return b;
                else View.Print(Msg(MTruth));
                foreach (var b in Release()) yield return b;
                yield break;
            }
            // Nothing left to put on the block.
            if (living < 2) { View.Print(Msg(MChild)); foreach (var b in Release()) yield return b; yield break; }
            // Round 0 always takes the threat branch, so this branch sees only rounds 1-3: two map
            // pokes at (5,9), then the execution.
            if (threatened)
            {
                if (round == 1) View.Poke(5, 9, 235);
                else if (round == 2) View.Poke(5, 9, 232);
                else if (round == 3) { foreach (var b in Execute(true)) yield return b; }
                yield return Beat.Wait(8);
            }
            else
            {
                threatened = true;
                View.Print(Msg(MLaughing));
                foreach (var b in View.RunScript(ovl, ScriptThreaten)) yield return b;
                View.Print(Msg(MSand) + companion + S(SDie));
                yield return Beat.Key;
                View.Print("\n\n");
            }
        }
    }

    /// <summary>
    /// Rounds 0-2 name the virtue; round 3 and later use the final question alone.
    /// </summary>
    public string Question(int round) => round switch
    {
        0 => Msg(MAsk0) + VirtueName(Virtue) + S(SQuote),
        1 => Msg(MAsk1) + VirtueName(Virtue) + S(SQuote),
        2 => Msg(MAsk2) + VirtueName(Virtue) + S(SQuote),
        _ => Msg(MAsk3),
    };

    IEnumerable<Beat> Execute(bool sliced)
    {
        View.Print(sliced ? Msg(MPendulum) : Msg(MMerciful));
        // Together the two waits take 30 ticks, 1.8 seconds.
        yield return Beat.Wait(10);
        yield return Beat.Wait(20);
        // Slot 1, the first companion seat, is emptied, and map cell (5,7) gets tile 128, that is
        // BlackthornTile + 8.
        View.Clear(1);
        View.Poke(5, 7, BlackthornTile + 8);
        CompanionKilled = true;
        OnExecute?.Invoke(sliced);
        // Only the final-round path names the companion and waits for a key.
        if (sliced)
        {
            View.Print("\n\n" + companion + S(SSliced));
            yield return Beat.Key;
            View.Print(Msg(MUnfair));
        }
        View.Print("\n");
    }

    IEnumerable<Beat> Release()
    {
        // A key press comes before the release script plays.
        yield return Beat.Key;
        foreach (var b in View.RunScript(ovl, ScriptRelease)) yield return b;
    }
}
