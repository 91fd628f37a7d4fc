namespace Bretaheim.Data;

using System;
using System.Collections.Generic;

/// <summary>
/// The goodbye in the gazebo: Lord British greets each member of the party and, if you carried
/// the box with you and agree to open it, the box is opened, a gate rises and the party walks
/// through it. Otherwise everyone takes a seat and waits.
/// <para>
/// Driven by MISCMAPS.DAT for the map, MISCMSG.DAT for the speech and the game's overlay for
/// the party's places and the short answers.
/// </para>
/// </summary>
public class EndgameScene
{
    public const int Dungeon = 7;
    public const int Room = 15;
    public const int MirrorX = 5;
    public const int MirrorY = 1;
    public const int MirrorTile = 157;

    /// <summary>The MISCMAPS map this scene is painted on.</summary>
    public const int SceneMap = 528;

    /// <summary>The character class letters.</summary>
    private const int Classes = 0x701A;

    /// <summary>The label tiles for those classes.</summary>
    private const int ClassTiles = 0x1ADE;

    /// <summary>Where each of the six stands.</summary>
    private const int MemberX = 0x3E5A;
    private const int MemberY = 0x3E60;

    public const int SAbsorbed = 0x8F02;
    private const int SLives = 0x849A;
    private const int SClose = 0x84AE;
    private const int SYes = 0x84B4;
    private const int SNo = 0x84BA;
    private const int SHeSays = 0x84CC;
    private const int SISee = 0x84DA;

    public const int MWellMet = 45598;
    public const int MBox = 45631;
    public const int MBoxAgain = 45671;
    public const int MOpens = 45769;
    public const int MFollow = 46185;
    public const int MChair = 46323;

    /// <summary>The Lord British tile.</summary>
    public const byte LordBritishTile = 0x7C;

    /// <summary>The box, closed and opened.</summary>
    public const byte BoxTile = 14;
    public const byte OpenBoxTile = 8;
    public const byte Slot = 31;
    public const byte BoxSlot = 6;

    private readonly DataOvl ovl;
    private readonly byte[] maps;
    private readonly byte[] msg;
    private readonly IList<string> members;
    private readonly bool box;
    private readonly Random random;

    /// <summary>The answer to the last yes/no question, set by the caller before the scene goes on.</summary>
    public bool Yes;

    /// <summary>You opened the box and the party went through the gate.</summary>
    public bool Won;
    public Action OnWon;

    /// <summary>What plays once the gate is closed again; <see cref="CutScene.Dark"/> is on.
    /// Null leaves the scene there.</summary>
    public Func<IEnumerable<Beat>> Finale;

    public readonly CutScene View = new CutScene();

    /// <param name="box">You carried the box.</param>
    /// <param name="members">Avatar first. Only the first six appear here.</param>
    public EndgameScene(DataOvl ovl, byte[] miscmaps, byte[] endmsg,
        IList<string> members, bool box, Random random)
    {
        this.ovl = ovl;
        this.maps = miscmaps;
        this.msg = endmsg;
        // Only the first six members appear here.
        this.members = members.Count <= 6 ? members : new List<string>(members).GetRange(0, 6);
        this.box = box;
        // Null gives a fresh unseeded generator, so the idle wandering differs from run to run.
        this.random = random ?? new Random();
    }

    /// <summary>MISCMSG by message offset, relative to the first message.</summary>
    public string Msg(int dg) => CutScene.StrAt(msg, dg, MWellMet);

    /// <summary>Strings in the game's own overlay.</summary>
    private string S(int dg) => ovl.CStr(dg);

    /// <summary>The label tile for a class; an unknown letter falls back to the first.</summary>
    private byte ClassTile(char c) =>
        ovl.U8(ClassTiles + Math.Max(0, ovl.CStr(Classes).IndexOf(c)));

    public IEnumerable<Beat> Run()
    {
        CutScene view = View;
        view.LoadMap(maps, SceneMap);
        view.ClearAll();
        // Lord British starts seven cells below the mirror and walks up to two below it.
        view.Set(Slot, LordBritishTile, MirrorX, MirrorY + 7);
        yield return Beat.Wait(40);

        foreach (Beat step in view.Walk(Slot, MirrorX, MirrorY + 2))
        {
            yield return step;
        }

        for (int i = 0; i < this.members.Count; i++)
        {
            // Every member enters with the tile for class letter 'A' on a cell below Lord
            // British's start, then walks to the overlay's place for that index.
            view.Set(i, ClassTile('A'), MirrorX, MirrorY + 8);
            yield return Beat.Wait(1);
            foreach (Beat step in view.Walk(i, ovl.U8(MemberX + i), ovl.U8(MemberY + i)))
            {
                yield return step;
            }
        }

        yield return Beat.Wait(40);
        // The greeting names only the first member, which the constructor takes as the Avatar.
        view.Print(Msg(MWellMet) + this.members[0] + S(SClose));
        yield return Beat.Key;
        view.Print(Msg(MBox));
        yield return new Beat { Kind = BeatKind.YesNo };
        // Yes is read after each yes/no beat, so the caller must set it before it resumes the
        // enumerator.
        view.Print(Yes ? S(SYes) : S(SNo));
        if (!Yes)
        {
            // A no is asked once more; the second answer decides.
            view.Print(Msg(MBoxAgain));
            yield return new Beat { Kind = BeatKind.YesNo };
            view.Print(Yes ? S(SYes) : S(SNo));
        }

        // Agreeing without the box falls through to the seated ending, the same as refusing.
        if (Yes && box)
        {
            yield return Beat.Wait(8);
            // The Avatar walks to the cell below the box spot, one step at a time, before the box
            // appears.
            foreach (Beat step in view.Walk(0, MirrorX, MirrorY + 3))
            {
                yield return step;
            }

            foreach (Beat step in view.Walk(0, MirrorX, MirrorY + 4))
            {
                yield return step;
            }

            yield return Beat.Wait(4);

            // The box appears on the floor and is opened.
            view.Set(BoxSlot, BoxTile, MirrorX, MirrorY + 3);
            view.Print(Msg(MOpens));
            yield return Beat.Wait(40);
            view.Print(S(SHeSays));
            yield return Beat.Key;

            foreach (int dg in MPages)
            {
                view.Print(Msg(dg));
                yield return Beat.Key;
            }

            view.Print(Msg(MFollow));
            // The open tile shows while the last page waits for a key. It goes once the key is
            // pressed, so the gate can rise where the box was.
            view.Tile[BoxSlot] = OpenBoxTile;
            yield return Beat.Key;
            view.Clear(BoxSlot);

            // The gate rises where the box stood and the party walks through.
            view.GateX = MirrorX;
            view.GateY = MirrorY + 3;
            // The gate grows one unit per beat to a height of 16.
            for (int height = 1; height <= 16; height++)
            {
                view.GateHeight = height;
                yield return Beat.Wait(1);
            }

            yield return Beat.Wait(4);
            // Lord British goes through first and is cleared, then the members follow in order.
            foreach (Beat step in view.Walk(Slot, MirrorX, MirrorY + 3))
            {
                yield return step;
            }

            view.Clear(Slot);
            yield return Beat.Wait(1);

            for (int i = 0; i < this.members.Count; i++)
            {
                foreach (Beat step in view.Walk(i, MirrorX, MirrorY + 3))
                {
                    yield return step;
                }

                view.Clear(i);
                yield return Beat.Wait(1);
            }

            // Set before the gate falls, so OnWon runs while the scene still has beats left.
            Won = true;
            OnWon?.Invoke();

            // The gate falls.
            for (int height = 15; height >= 0; height--)
            {
                view.GateHeight = height;
                yield return Beat.Wait(1);
            }

            // The floor is painted over where the gate stood and the scene goes dark.
            view.Poke(MirrorX, MirrorY + 3, 68);
            view.Dark = true;
            yield return Beat.Wait(8);
            if (Finale is not null)
            {
                foreach (Beat step in Finale()) yield return step;
            }
        }
        else
        {
            view.Print(S(SISee));
            yield return Beat.Wait(40);
            view.Print(Msg(MChair));

            // Everyone takes a seat.
            view.Y[0]--;
            yield return Beat.Step;
            while (true)
            {
                // The three walks go on each step until none of them moves, so they can end at
                // different times.
                bool l = view.StepToward(2, MirrorX + 3, MirrorY + 5);
                bool a = view.StepToward(Slot, MirrorX - 1, MirrorY);
                bool r = view.StepToward(0, MirrorX + 3, MirrorY + 3);
                // StepToward returning false is taken here as that figure having arrived.
                if (!l && !a && !r)
                {
                    break;
                }

                yield return Beat.Step;
            }

            // Idle shuffling on the seats.
            while (true)
            {
                foreach (int slot in new int[] { 1, 3, 4, 5 })
                {
                    Wander(slot);
                }

                yield return new Beat { Kind = BeatKind.Wait, Seconds = 0.18f, Endless = true };
            }
        }
    }

    /// <summary>Now and then moves a figure one step at random onto a free floor cell of the
    /// 11 by 11 map.</summary>
    private void Wander(int slot)
    {
        CutScene view = View;
        // An empty slot is skipped, and a figure moves on about half the ticks.
        if (view.Tile[slot] == 0 || random.Next(2) == 0)
        {
            return;
        }

        // Up to eight random directions are tried; if all are blocked or off the map the figure
        // stays put.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            int x = view.X[slot];
            int y = view.Y[slot];
            switch (random.Next(4))
            {
                case 0: x++; break;
                case 1: x--; break;
                case 2: y++; break;
                default: y--; break;
            }

            if (x >= 0 && x < CutScene.Size && y >= 0 && y < CutScene.Size && view.Map[y, x] == 68)
            {
                view.X[slot] = x;
                view.Y[slot] = y;
                return;
            }
        }
    }

    /// <summary>MISCMSG pages printed one keypress at a time once the box is opened.</summary>
    public static readonly int[] MPages = { 45809, 45894, 45957, 46055, 46127 };
}
