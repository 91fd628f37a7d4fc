using Bretaheim;
using Bretaheim.WorldGen;
using UnityEngine;
using Xunit;

/// <summary>The plug-in started by the host, as the loader and the game start it, on the made-up data.</summary>
[Collection("Game")]
public class HostTests : IClassFixture<GameDataFolder>
{
    private readonly string dir;
    public HostTests(GameDataFolder folder) => dir = folder.Dir;

    /// <summary>Starts the host in a game folder whose settings point at the data (with these World settings), checks, stops.</summary>
    private void Play(string seed, string world, System.Action check) =>
        HostedWorld.Play($"UltimaVDirectory = {dir}\n[World]\n{world}", seed, false, (_, _) => check());

    [Fact]
    public void ANewWorldIsBritannia()
    {
        Play(null, "", () => Assert.NotNull(Britannia.Active));
    }

    [Fact]
    public void TheGroundTheGameAsksForAtSeaAndOnAMountainIsTheShapes()
    {
        Play("BritanniaHeights", "", () =>
        {
            foreach (var (tx, ty, low, high) in new[] { (4, 4, -100f, 29f), (160, 100, 50f, 300f) })
            {
                var at = Britannia.TileCentre(tx, ty);
                float ground = ZoneSystem.instance.GetGroundHeight(at);
                Assert.Equal(30f + Britannia.ShapeAt(at).Height(at.x, at.z), ground, 3);
                Assert.InRange(ground, low, high);
            }
        });
    }

    [Fact]
    public void ThePlayerStartsAtTheSpawnLocationSetting()
    {
        Play(null, "SpawnLocation = 2", () =>
        {
            var town = Plugin.U5.Location(2);
            var at = Britannia.TileCentre(town.X, town.Y);
            var p = Player.m_localPlayer.transform.position;
            Assert.InRange(Vector2.Distance(new Vector2(p.x, p.z), new Vector2(at.x, at.z)), 0f, 150f);
            Assert.InRange(p.y, 30f, 30f + Britannia.ShapeAt(p).Height(p.x, p.z) + 1f);
        });
    }
}
