/*
 * Checks the text Dump.Run gives for each `u5 dump` table against fixed lines the made-up folder
 * should yield. Run passes the argument string split on spaces, as typed, and Lines splits the
 * output on '\n'. Tests then index rows directly, so any change to column widths, padding or row
 * order fails them. Nothing here starts the host.
 */
using System.Linq;
using Bretaheim.Data;
using Xunit;

/// <summary>`u5 dump`, each table against what the made-up folder holds.</summary>
public class DumpTests : IClassFixture<GameDataFolder>
{
    /// <summary>
    /// xUnit builds this class anew for each test, so the data is loaded again per test from the
    /// folder the shared fixture wrote once.
    /// </summary>
    private readonly U5Data data;
    public DumpTests(GameDataFolder folder) => data = U5Data.Load(folder.Dir);

    private string Run(string args) => Dump.Run(data, args.Split(' '));
    private string[] Lines(string args) => Run(args).Split('\n');

    [Fact]
    public void Locations() => Assert.Contains("  2 Harrowgate              Towne      1 128 120  z 0..1 (1..2)", Lines("locations"));

    [Fact]
    public void MapShowsAFloorsTiles()
    {
        var l = Lines("map harrow 1");
        Assert.Equal("Harrowgate floor 1 (Towne.DAT map 2)", l[0]);
        // The first line is the heading, so row y sits at index 1 + y and column x is the x-th
        // space-separated code. For (4, 6) that is l[7].Split(' ')[4].
        Assert.Equal("c9", l[1 + 6].Split(' ')[4]);   // the ladder down at (4, 6)
    }

    [Fact]
    public void Npcs() => Assert.Contains(" 1 0x58 0x01 Mira                 (0 24,6,0) (1 15,8,0) (0 24,24,0) @ 21,7,17,19", Lines("npcs harrow"));

    [Fact]
    public void Talk()
    {
        var l = Lines("talk harrow 1");
        Assert.Equal(("NAME  Mira", "[brea] Fresh from the oven! <goto 1>"), (l[1], l[6]));
        Assert.Contains("LABEL 1: Wilt thou buy a loaf?", l);
    }

    [Fact]
    public void Items() => Assert.Equal(" 4 Buckler                0   3   0    60", Lines("items")[5]);

    [Fact]
    public void Monsters()
    {
        var l = Lines("monsters");
        Assert.Equal(50, l.Length);
        // Monster 20 sits at index 21, so one line comes before the first monster row.
        Assert.Equal("20 Giant Rat        Giant Rats        0E-0E-04-08-28-01-14-00 0x0000", l[21]);
    }

    [Fact]
    public void Spells() => Assert.Equal(" 0 In Lor", Lines("spells")[0]);

    [Fact]
    public void Reagents() => Assert.Equal("7 Mandrake Root", Lines("reagents")[7]);

    [Fact]
    public void Virtues() => Assert.Equal("6 Spirituality ohm", Lines("virtues")[6]);

    [Fact]
    public void Words() => Assert.Equal("0 Deepmaw    VETHRA", Lines("words")[0]);

    [Fact]
    public void DungeonCells() => Assert.Equal(new[] { "Deepmaw level 0", "b0 00 b0 00 b0 00 b0 00", "00 10 00 00 00 f0 00 00" }, Lines("dungeon 0 0").Take(3));

    [Fact]
    public void DungeonPlan()
    {
        var l = Lines("dungeon deepmaw 0 plan");
        Assert.Equal("Deepmaw level 0 (Crypt, room set 0)", l[0]);
        // The plan has a heading line too: index 1 + 16 is plan row 16, and its character 16 is
        // checked.
        Assert.Equal('H', l[1 + 16][16]);
    }

    [Fact]
    public void RoomByIndexAndByDungeon()
    {
        var l = Lines("room 8");
        Assert.Equal("4f 4f 4f 4f 4f 44 4f 4f 4f 4f 4f", l[0]);
        Assert.Equal("monsters: 90 90 90 00 00 00 00 00 00 00 00 00 00 00 00 00", l[11]);
        // Naming the dungeon gives the same output as the bare room index.
        Assert.Equal(Run("room 8"), Run("room deepmaw 8"));
    }

    [Fact]
    public void World()
    {
        Assert.Equal(new[] { "05 05 05", "05 14 05" }, Lines("world 127 119 3 2").Take(2));
        Assert.Equal("30 30 30 30", Lines("world 0 0 4 1 under")[0]);
    }

    /// <summary>
    /// The expected matches run in rising y.
    /// </summary>
    [Fact]
    public void Find() => Assert.Equal(new[] { " 21 at (128, 104)", " 20 at (100, 110)", " 20 at (128, 120)", " 20 at (170, 140)", " 21 at (128, 160)",
        " 20 at (170, 200)" }, Lines("find 20 0x15"));

    /// <summary>
    /// 68 is 0x044, and the count 2 lists that tile and the next.
    /// </summary>
    [Fact]
    public void Tiles() => Assert.Equal(new[] { "0x044 floor", "0x045 nothing special" }, Lines("tiles 68 2"));

    [Fact]
    public void Signs() => Assert.Equal("group  2 loc  2 z 0 (14,31): Welcome to Harrowgate", Lines("signs harrow")[0]);

    [Fact]
    public void Init()
    {
        var l = Lines("init");
        Assert.StartsWith(" 0 Avatar    A G STR 15 DEX 14 INT 16", l[0]);
        Assert.Equal("party 1  food 180  gold 125  keys 3  gems 1  torches 4  karma 50", l[1]);
        Assert.EndsWith("location 13 (15,27,0)", l[2]);
    }

    [Fact]
    public void Colours()
    {
        var l = Lines("colours");
        Assert.Equal(34, l.Length);
        Assert.StartsWith("16 ", l[1]);
    }

    [Fact]
    public void ABadArgumentGivesTheErrorAndTheUsage()
    {
        // A failing argument gives the error message followed straight by the usage text.
        Assert.StartsWith("error: Harrowgate is no dungeon\n" + Dump.Usage, Run("dungeon harrow 0"));
        Assert.StartsWith("unknown table 'bogus'", Run("bogus"));
    }
}
