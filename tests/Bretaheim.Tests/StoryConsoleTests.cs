/*
 * Plays the story scenes through console commands in a shared Britannia world, driving frames with
 * Host.Frames and pressing or typing through u5 press and u5 type. Idle in the constructor lets
 * any scene left by an earlier test finish. When retries a line until the scene offers it, so the
 * tests do not depend on exact frame timings. The last test also checks the devcommands gate, the
 * scene data files and that no scene starts over one already playing.
 */
using System.IO;
using Bretaheim;
using Bretaheim.WorldGen;
using UnityEngine;
using Xunit;

/// <summary>u5 intro, u5 blackthorn, u5 resurrect and u5 endgame played through from the console.</summary>
[Collection("Game")]
public class StoryConsoleTests : IClassFixture<BritanniaWorld>
{
    private readonly BritanniaWorld game;
    public StoryConsoleTests(BritanniaWorld game)
    {
        this.game = game;
        // Each test starts once no scene is showing, or after at most 6000 frames of waiting.
        Idle();
    }

    private static Player Me => Player.m_localPlayer;

    /// <summary>Frames until no scene plays.</summary>
    private static void Idle()
    {
        for (int f = 0; f < 6000 && (Intro.Showing || ScenePlayer.Playing || ResurrectionStage.Playing); f++) Host.Frames(1);
    }

    /// <summary>The line run every ten frames until the scene offers what it presses or types.</summary>
    private static void When(string line)
    {
        string said = Host.Run(line);
        // Retries up to 600 times, ten frames apart, while the reply says the button or text box
        // is not there yet; any other non-empty reply fails the assert.
        for (int f = 0; f < 600 && (said.Contains("is not offered") || said.Contains("no text box open")); f++)
        {
            Host.Frames(10);
            said = Host.Run(line);
        }
        Assert.Equal("", said);
    }

    [Fact]
    public void IntroPlaysTheViewOnAStageAboveAndThenTheStoryScreens()
    {
        var home = Me.transform.position;
        Assert.Equal("", Host.Run("u5 intro"));
        Host.Frames(100);
        Assert.True(Intro.Showing);
        // The intro lifts the player onto a stage between 1500 and 4000 units up, and closing it
        // puts them back within half a unit of where they stood.
        Assert.InRange(Me.transform.position.y, 1500f, 4000f);
        // The press is read on the next frame the stage ticks; the stage then closes.
        ZInput.Press(KeyCode.Escape);
        Host.Frames(5);
        Assert.False(Intro.Showing);
        Assert.InRange(Vector3.Distance(Me.transform.position, home), 0f, 0.5f);

        Assert.Equal("", Host.Run("u5 intro fast"));
        Host.Frames(100);
        Assert.InRange(Me.transform.position.y, 1500f, 4000f);
        Idle();
        Assert.InRange(Vector3.Distance(Me.transform.position, home), 0f, 0.5f);

        Assert.Equal("", Host.Run("u5 intro 2d"));
        // The 2d intro is 21 screens, each passed with next, after which neither the intro nor the
        // screen panel stays open.
        for (int screen = 0; screen < 21; screen++) When("u5 press next");
        Assert.False(Intro.Showing || UltimaScreenPanel.IsOpen);
    }

    [Fact]
    public void BlackthornHoldsThePlayerInTheCellAndAMantraGivenUpRuinsItsShrine()
    {
        Assert.Equal("", Host.Run("u5 blackthorn"));
        Assert.InRange(Vector3.Distance(Me.transform.position, BlackthornCapture.Cell().Value), 0f, 0.5f);
        // Karma is set to 50 before the scene, and after the mantra is typed the karma line reads
        // 45 plus the Ankh's 10.
        Host.Run("u5 karma 50");
        foreach (string line in new[] { "u5 press next", "u5 press next", "u5 type aum", "u5 press next", "u5 press next" }) When(line);
        Idle();
        Assert.Contains("Shrines ruined: Honesty", Host.Run("u5 quest"));
        Assert.Equal("karma 55 (45 and the Ankh's 10)", Host.Run("u5 karma"));
        // Restores shrine 0 so the ruined shrine does not carry into other tests sharing the
        // world.
        Shrines.Restore(0);
    }

    [Fact]
    public void LordBritishRaisesThePlayerOnAStageAndOnTheScreen()
    {
        Assert.Equal("", Host.Run("u5 resurrect"));
        Host.Frames(1500);
        Assert.True(ResurrectionStage.Playing);
        // The resurrection stage sits about 3000 units above the respawn point, give or take 100.
        Assert.InRange(Me.transform.position.y - Respawn.Point().Value.y, 2900f, 3100f);
        Assert.Contains("Space or E: go on", MessageHud.instance.m_messages);
        ZInput.Press(KeyCode.Space);
        Idle();
        Assert.InRange(Vector3.Distance(Me.transform.position, Respawn.Point().Value), 0f, 0.5f);

        Assert.Equal("", Host.Run("u5 resurrect 2d"));
        When("u5 press next");
        When("u5 press next");
        Assert.False(ScenePlayer.Playing || UltimaScreenPanel.IsOpen);
    }

    [Fact]
    public void TheEndingWithoutTheBoxWaitsAndWithItFreesLordBritishAndSendsThePlayerHome()
    {
        Assert.Equal("", Host.Run("u5 endgame"));
        // Without the box, this run of presses ends with the quest log still recording Lord
        // British as a prisoner.
        foreach (string line in new[] { "u5 press next", "u5 press n", "u5 press n", "u5 press next" }) When(line);
        Idle();
        Assert.Contains("Lord British is a prisoner in the Underworld.", Host.Run("u5 quest"));

        Assert.Equal("", Host.Run("u5 endgame box"));
        When("u5 press next");
        When("u5 press y");
        // his words, the pages after the box opens, the way through the gate, six story screens and the certificate
        for (int key = 0; key < 14; key++) When("u5 press next");
        Idle();
        Assert.InRange(Vector3.Distance(Me.transform.position, Respawn.Point().Value), 0f, 0.5f);
        Assert.Contains("Lord British was freed on " + Endgame.FreedOn, Host.Run("u5 quest"));
    }

    [Fact]
    public void TheScenesNeedDevcommandsTheirFilesAndNoSceneAlreadyPlaying()
    {
        // devcommands toggles, so the first call turns the gate off to see each scene refused and
        // the second turns it back on.
        Host.Run("devcommands");
        Assert.Equal("u5 blackthorn needs devcommands", Host.Run("u5 blackthorn"));
        Assert.Equal("u5 resurrect needs devcommands", Host.Run("u5 resurrect"));
        Assert.Equal("u5 endgame needs devcommands", Host.Run("u5 endgame"));
        Host.Run("devcommands");

        foreach (var (file, line) in new[] { ("MISCMSG.DAT", "u5 blackthorn"), ("KARMA.DAT", "u5 resurrect"), ("ENDMSG.DAT", "u5 endgame") })
        {
            // Each scene file is renamed away for a single attempt and then moved back, so only
            // that scene fails to play.
            File.Move(Path.Combine(game.Data.Dir, file), Path.Combine(game.Data.Dir, file + ".gone"));
            Assert.StartsWith(line + ": cannot play", Host.Run(line));
            File.Move(Path.Combine(game.Data.Dir, file + ".gone"), Path.Combine(game.Data.Dir, file));
        }

        Assert.Equal("", Host.Run("u5 blackthorn"));
        Assert.StartsWith("u5 blackthorn: cannot play the scene now", Host.Run("u5 blackthorn"));
        Assert.StartsWith("u5 resurrect: cannot play the scene now", Host.Run("u5 resurrect"));
        Assert.StartsWith("u5 endgame: cannot play the ending now", Host.Run("u5 endgame"));
        // Plays the blackthorn scene started above to its end, so the next test finds no scene
        // running.
        foreach (string line in new[] { "u5 press next", "u5 press next", "u5 type no", "u5 press next", "u5 press next" }) When(line);
        Idle();
    }
}
