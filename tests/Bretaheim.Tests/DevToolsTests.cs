/*
 * Runs each Development setting of the plug-in's .cfg through HostedWorld.Play. Each test starts a
 * fresh host whose settings point at the fixture's made-up data. The check then inspects the game
 * folder, the installed patches or the captured console, and only what was logged during the check
 * comes back. SelfTest wraps a dedicated-server run in the U5_SELFTEST variable, and the tests
 * match the log it returns by text or regex. The "Game" collection stops xUnit from running these
 * hosted runs in parallel with other tests in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Bretaheim;
using Bretaheim.DevTools;
using Bretaheim.WorldGen;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>The Development settings of the plug-in's .cfg, each run from the host on the made-up data.</summary>
[Collection("Game")]
public class DevToolsTests : IClassFixture<GameDataFolder>
{
    private readonly string dir;
    public DevToolsTests(GameDataFolder folder) => dir = folder.Dir;

    /// <summary>
    /// Starts the host (as the game's dedicated server when asked) with these Development settings, runs the check
    /// on its game folder, stops; gives what was logged while the check ran.
    /// </summary>
    private string Play(string development, bool server, Action<string> run) =>
        HostedWorld.Play($"UltimaVDirectory = {dir}\n[Development]\n{development}", null, server, (game, _) => run(game));

    [Fact]
    public void DumpPieceGeometryWritesEveryPieceOfThePrefabRegistry()
    {
        // Assert.Equal on sequences compares element by element. The dump's property names must
        // therefore be the registry prefabs that carry a Piece, in registry order, with no others
        // among them.
        Play("DumpPieceGeometry = *", false, game =>
        {
            var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(game, "BepInEx", "u5_piece_geometry.json")));
            var pieces = ZNetScene.instance.m_prefabs.Where(p => p.GetComponent<Piece>() != null).Select(p => p.name);
            Assert.Equal(pieces, json.RootElement.EnumerateObject().Select(p => p.Name));
            var wall = json.RootElement.GetProperty("woodwall");
            // The parts are compared as raw JSON text, so spacing and number formatting belong to
            // the format. The wood wall's four snap corners span x -1..1 and y 0..2, and its
            // bounds add a thickness of 0.2 in z.
            Assert.Equal("[[-1, 0, 0], [1, 0, 0], [-1, 2, 0], [1, 2, 0]] [-1, 0, -0.1] [1, 2, 0.1]",
                string.Join(" ", new[] { "snap", "min", "max" }.Select(p => wall.GetProperty(p).GetRawText())));
        });
    }

    [Fact]
    public void LogHitchesInstallsTheProfilerWhichLogsASlowFrame()
    {
        string log = Play("LogHitches = true", false, game =>
        {
            var prepare = Harmony.GetPatchInfo(AccessTools.Method(typeof(Settlements), "Prepare"));
            Assert.Contains(prepare.Prefixes, p => p.PatchMethod.DeclaringType == typeof(LoadProfiler));
            Assert.Contains(prepare.Postfixes, p => p.PatchMethod.DeclaringType == typeof(LoadProfiler));
            // The frame that spans the 200 ms sleep is the slow one. The regex below needs both
            // the hitch and its other share to be three-digit milliseconds, and this pause
            // supplies both.
            Host.Frames(1);
            Thread.Sleep(200);
            Host.Frames(1);
        });
        // (?m) lets ^ and $ match at each line, and \r? accepts Windows line endings.
        Assert.Matches(@"(?m)^\[Info   : Bretaheim\] hitch [2-9]\d\d ms: .*; other ≈ [1-9]\d\d ms\r?$", log);
    }

    /// <summary>
    /// The self-test that U5_SELFTEST names, run on the dedicated server until it quits (or for this many seconds of
    /// game time); gives what was logged.
    /// </summary>
    private string SelfTest(string check, int seconds = 0)
    {
        // The variable is set before the host starts and cleared in finally, so a failed run
        // doesn't leave it set for later hosts in this process.
        Environment.SetEnvironmentVariable("U5_SELFTEST", check);
        try
        {
            return Play("SelfTest = true", true, game =>
            {
                Assert.True(Player.m_localPlayer == null);
                if (seconds > 0)
                {
                    // Fifty frames count as a second of game time, so seconds = 3 runs 150 frames.
                    Host.Frames(50 * seconds);
                }
                else
                {
                    // Serve gets up to 30 000 frames, 600 seconds at that rate, and the assertion
                    // needs it to return true within them.
                    Assert.True(Host.Serve(50 * 600));
                }
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("U5_SELFTEST", null);
        }
    }

    [Fact]
    public void SelfTestOnTheDedicatedServerRunsTheCheckTheVariableNamesThenTheServerQuits()
    {
        string log = SelfTest("clock");
        Assert.Contains("[Info   : Bretaheim] clock self-test moons: 1:", log);
        // Line endings are normalised first. The log must end with the townsfolk self-test's
        // shutdown, so naming clock still leads on to that check before the server quits.
        Assert.EndsWith("townsfolk self-test done\n[Info   : Bretaheim] townsfolk self-test: shutting the server down\n",
            log.Replace("\r\n", "\n"));
    }

    [Fact]
    public void TheDungeonSelfTestFindsEachLevelsFloorAtTheLevelsHeight()
    {
        string log = SelfTest("dungeon");
        // The back-reference \1 ties the floor's height to the level's y. "floor at (3,5) 12.00
        // (level y 12)" matches, but "12.00 (level y 13)" does not, and eight matching lines are
        // needed.
        Assert.Equal(8, Regex.Matches(log, @"dungeon self-test: level \d: built; floor at \(\d+,\d+\) (\d+)\.00 \(level y \1\)").Count);
        Assert.DoesNotContain("FAIL", log);
    }

    [Fact]
    public void TheUnderworldSelfTestFindsTheFarLakesWaterAtTheUnderworldsLevel()
    {
        // Past 10.5 km the game lowers the sea; the zone's water volume there is at the Underworld's level.
        Assert.Matches(@"underworld self-test: water surface at [^\n]*: 30\.0, ground -?[\d.]+\r?\n", SelfTest("under"));
    }

    [Fact]
    public void TheHutSelfTestFindsTheHutsTrunkAndWorkbench()
    {
        string log = SelfTest("hut");
        Assert.Contains("hut self-test chests: piece_chest_wood(Clone) [", log);
        Assert.Contains("hut self-test crafting stations: 1 (piece_workbench(Clone))", log);
    }

    [Fact]
    public void TheTransportSelfTestSinksTheFrigateAndGoesOnToTheHorse()
    {
        string log = SelfTest("transport");
        Assert.Contains("transport self-test sunk: gone;", log);
        Assert.Contains("transport self-test horse: Horse tamed True", log);
    }

    [Fact]
    public void TheStorySelfTestSeesBlackthornGoIntoExileOnceLordBritishIsFreed() =>
        Assert.Matches(@"story self-test freed on [\d-]+: Blackthorn gone into exile\r?\n", SelfTest("story"));

    [Fact]
    public void TheCrimeSelfTestFindsTheCastlesShacklesAndBallistaWhichAGuardMansThenTheRogueLivesOnToTheJailsLadders()
    {
        string log = SelfTest("crime");
        Assert.Contains("townsfolk self-test shackles: 1 hanging chains at the castle", log);
        Assert.Contains("townsfolk self-test ballista: 1 ballistas at the castle", log);
        Assert.Contains("townsfolk self-test ballista: crew after the fight 1", log);
        Assert.Contains("townsfolk self-test rogue upstairs: a blow landed", log);
        Assert.Contains("townsfolk self-test jail: 4 baked ladders in Yew, 4 climbable", log);
    }
}
