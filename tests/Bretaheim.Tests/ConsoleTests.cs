/*
 * Drives the plug-in's u5 console command through Host.Run, as a player would type it, and checks
 * both its text and its effects on the clock, karma, experience and whether the Avatar is made.
 * ConsoleTests share one BritanniaGame fixture, so state such as devcommands and the Avatar's
 * making can carry from one test to the next. Cheats and Made put the game into the state a test
 * needs. The other two classes check the command without the data folder and in a world of another
 * seed. All three classes are in the Game collection, so xUnit runs them one at a time rather than
 * in parallel.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Bretaheim;
using Bretaheim.Data;
using Bretaheim.WorldGen;
using UnityEngine;
using Xunit;

/// <summary>A new Britannia world the host started on the made-up data, for the console tests.</summary>
public sealed class BritanniaGame : HostedWorld
{
    public BritanniaGame() : base(null, false, false) { }
}

/// <summary>The u5 console command, run through the game's console as a player types it.</summary>
[Collection("Game")]
public class ConsoleTests : IClassFixture<BritanniaGame>
{
    /// <summary>
    /// The fixture is taken only so that xUnit starts the Britannia world before these tests run.
    /// The tests then reach the world through Host and the game's static objects.
    /// </summary>
    public ConsoleTests(BritanniaGame game) { }

    /// <summary>Turns the game's devcommands on or off, as the player types it.</summary>
    private static void Cheats(bool on)
    {
        // Typing devcommands toggles the setting, so it is typed only when the current state
        // differs from the wanted one. Typing it every time would flip a setting that was already
        // right.
        if (Terminal.m_cheat != on)
        {
            Host.Run("devcommands");
        }
    }

    /// <summary>The local player's Avatar, made (as after Hildir's questions).</summary>
    private static Player Made()
    {
        // Marks the Avatar as made and saves its stats into the player's custom data, so the made
        // state is stored with the player.
        var me = Player.m_localPlayer;
        var avatar = AvatarStats.Mine;
        avatar.Made = true;
        avatar.Save(me.m_customData);
        return me;
    }

    /// <summary>
    /// Counts the gypsy objects in the scene. The tests expect none while the Avatar is made and
    /// one after it is unmade.
    /// </summary>
    private static int Gypsies() => UnityEngine.Object.FindObjectsByType<IolosHut.Gypsy>(FindObjectsSortMode.None).Length;

    [Fact]
    public void U5AloneGivesTheHelp()
    {
        var help = Host.Run("u5").Split('\n');
        Assert.Equal("u5 dump <what> [args]", help[0]);
        // help[^1] is the last line: the help runs from the dump usage down to the init entry.
        Assert.StartsWith("  init ", help[^1]);
    }

    [Fact]
    public void U5DumpPrintsTheDecodedData()
    {
        Assert.Contains("\n  2 Harrowgate ", Host.Run("u5 dump locations"));
        Assert.Contains("7 Location 40 ZARAK", Host.Run("u5 dump words"));
    }

    [Fact]
    public void TimeTellsTheDateMoonsAndShadowlords()
    {
        Assert.Matches(@"^It is \d+:\d\d on \d+-\d+-141 \(day \d+ of this world\)\. Trammel .*\.\nFaulinei \(falsehood\): in .*\nAstaroth",
            Host.Run("u5 time"));
    }

    [Fact]
    public void MoonsListTheEightMoonstonesAndHowFarEachIs()
    {
        var lines = Host.Run("u5 moons").Split('\n');
        // Nine lines in all. The fourth is moonstone 2's, giving its map tile, world position and
        // distance.
        Assert.Equal(9, lines.Length);
        Assert.Matches(@"^moonstone 2: buried at \(112,136\) at \(-?\d+, -?\d+\), \d+ m away$", lines[3]);
    }

    [Fact]
    public void DuskDawnMidnightTellTheSkiptimeWithoutDevcommandsAndMoveTheTimeWithThem()
    {
        Cheats(false);
        double before = ZNet.instance.GetTimeSeconds();
        // Without devcommands, the answer only names the skiptime to type, and the clock must move
        // by less than 0.1 s.
        Assert.Matches("^20:00 is \\d+ s away: type \"skiptime \\d+\"", Host.Run("u5 dusk"));
        Assert.InRange(ZNet.instance.GetTimeSeconds() - before, 0, 0.1);

        Cheats(true);
        // With devcommands, the same commands skip time. From day D: dusk gives 20:00 on D, dawn
        // gives 5:01 on D+1, and midnight gives 0:00 on D+2.
        Assert.StartsWith("skipped ", Host.Run("u5 dusk"));
        Assert.Equal(20, Calendar.Hour);
        long day = Calendar.WorldDay;
        Assert.Matches(@"^skipped \d+ s: It is 5:01 on ", Host.Run("u5 dawn"));
        Assert.Equal((5, day + 1), (Calendar.Hour, Calendar.WorldDay));
        Host.Run("u5 midnight");
        Assert.Equal((0, day + 2), (Calendar.Hour, Calendar.WorldDay));
    }

    [Fact]
    public void QuestTellsWhereThingsStand()
    {
        string quest = Host.Run("u5 quest");
        Assert.StartsWith("Shrines ruined: none\nShadowlords doomed: none\nShards carried: none; the Sandalwood Box not carried\n" +
                          "Doom's mirror: at (", quest);
        Assert.EndsWith("\nLord British is a prisoner in the Underworld.", quest);
    }

    [Fact]
    public void KarmaAndExperienceAreShownAndSetWithDevcommands()
    {
        Cheats(true);
        var me = Player.m_localPlayer;
        Assert.Equal("karma 40", Host.Run("u5 karma 40"));
        // The karma shown adds the Ankh's 10 to the stored 40, while Karma.Get reads only the
        // stored value.
        Assert.Equal("karma 50 (40 and the Ankh's 10)", Host.Run("u5 karma"));
        Assert.Equal(40, Karma.Get(me.m_customData));
        Assert.StartsWith("experience 500, level 1, 30 hit points, mana ", Host.Run("u5 exp 500"));
        Assert.Equal(500, AvatarStats.Mine.Experience);
    }

    [Fact]
    public void UnmakeLeavesTheAvatarToBeMadeAgainAndHildirComesBack()
    {
        Made();
        // The frames let the game run so that Iolo's hut can remove Hildir for a made Avatar, and
        // bring her back once the Avatar is unmade.
        Host.Frames(55);
        Assert.Equal(0, Gypsies());

        Cheats(true);
        Assert.Equal("the Avatar is unmade: speak with Hildir in Iolo's hut", Host.Run("u5 unmake"));
        Assert.False(AvatarStats.Mine.Made);
        Host.Frames(55);
        Assert.Equal(1, Gypsies());
    }

    [Fact]
    public void HildirsSevenQuestionsAnsweredMakeTheAvatar()
    {
        // Earlier tests on the shared world may have made the Avatar, so it is unmade first to
        // make sure Hildir is present.
        if (AvatarStats.Mine.Made)
        {
            Cheats(true);
            Host.Run("u5 unmake");
        }

        Host.Frames(55);
        var hildir = UnityEngine.Object.FindObjectsByType<IolosHut.Gypsy>(FindObjectsSortMode.None).Single();
        Assert.True(hildir.Interact(Player.m_localPlayer, false, false));
        // Interacting opens her questions. The pressed sequence steps through the cards with seven
        // answers, and the press command itself prints nothing.
        Assert.Equal("", Host.Run("u5 press next a b a b a b a next"));
        var avatar = AvatarStats.Mine;
        Assert.True(avatar.Made);
        // Every card adds a point of strength and two of intelligence and dexterity between them.
        Assert.Equal((22, 44), (avatar.Strength, avatar.Intelligence + avatar.Dexterity));
    }

    [Fact]
    public void TheSettingFormsNeedDevcommands()
    {
        var me = Made();
        Cheats(false);
        // Without devcommands, the karma and exp forms only show the current values; the numbers
        // typed are ignored.
        int karma = Karma.Get(me.m_customData), exp = AvatarStats.Mine.Experience;
        Assert.StartsWith($"karma {KarmaDeeds.Of(me)}", Host.Run($"u5 karma {karma + 7}"));
        Assert.StartsWith($"experience {exp},", Host.Run($"u5 exp {exp + 7}"));
        Assert.Equal("u5 unmake needs devcommands", Host.Run("u5 unmake"));
        Assert.Equal((karma, exp, true), (Karma.Get(me.m_customData), AvatarStats.Mine.Experience, AvatarStats.Mine.Made));
    }
}

/// <summary>The u5 command where the plug-in has no data.</summary>
[Collection("Game")]
public class ConsoleWithoutDataTests
{
    [Fact]
    public void WithoutTheDataFolderTheErrorIsLoggedAndDumpSaysTheDataIsNotLoaded()
    {
        // Runs a world whose callback receives the host's log. With no data loaded, u5 time falls
        // back to the help text.
        HostedWorld.Play("", null, false, (_, log) =>
        {
            Assert.Contains("[Error  : Bretaheim] UltimaVDirectory is not set.", log);
            Assert.Equal("Ultima V data is not loaded: set UltimaVDirectory in BepInEx/config/zentenex.bretaheim.cfg and restart.",
                Host.Run("u5 dump locations"));
            Assert.StartsWith("u5 dump <what>", Host.Run("u5 time"));
        });
    }
}

/// <summary>The u5 command in a world of another seed, which stays the game's own: the commands about Britannia say so.</summary>
[Collection("Game")]
public class ConsoleOutsideBritanniaTests : IClassFixture<MeadowsWorld>
{
    [Fact]
    public void AWorldOfAnotherSeedStaysTheGamesOwnAndTheBritanniaCommandsSaySo()
    {
        // The plug-in has its data loaded, but no Britannia is active in this world.
        Assert.NotNull(Plugin.U5);
        Assert.Null(Britannia.Active);
        foreach (var command in new[] { "quest", "karma 5", "exp 5", "unmake" })
        {
            Assert.Equal($"u5 {command.Split(' ')[0]}: only in Britannia", Host.Run("u5 " + command));
        }

        // Outside Britannia, time and moons each give a single line: the date, with no moons or
        // shadowlords.
        Assert.Matches(@"^It is \d+:\d\d on [^\n]*$", Host.Run("u5 time"));
        Assert.Matches(@"^It is \d+:\d\d on [^\n]*$", Host.Run("u5 moons"));
    }

    [Fact]
    public void TheTravelCommandsWorkOnlyInBritannia()
    {
        Assert.Equal("u5 under: only in a Britannia world", Host.Run("u5 under"));
        // dungeon with Deepmaw answers with its usage instead of the only-in-Britannia message.
        Assert.StartsWith("u5 dungeon <Deceit|", Host.Run("u5 dungeon Deepmaw"));
        Assert.Equal("u5 encounter: only in Britannia", Host.Run("u5 encounter"));
        Assert.Equal("u5 vessel: only in Britannia", Host.Run("u5 vessel frigate"));
    }
}
