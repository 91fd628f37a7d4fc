using System;
using System.IO;
using System.Linq;
using Bretaheim.Data;
using Bretaheim.WorldGen.Core;
using Xunit;

public class SettlementPlannerTests : IClassFixture<GameDataFolder>
{
    // Tiles of the shipped rules: the made-up maps' wall, floor, door, locked door, ladders and nothing; the stairs.
    private const byte Wall = 0x4F, Floor = 0x44, Door = 0xB8, Locked = 0xB9, Up = 0xC8, Down = 0xC9, Nothing = 0xFF, Stairs = 0xC7;
    private static string Mapping(string f) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "mappings", f));
    private readonly U5Data data;
    private readonly TownTiles tiles = TownTiles.Parse(Mapping("town_tiles.json"));
    private readonly PieceGeometry geo = PieceGeometry.Parse(Mapping("piece_geometry.json"));
    public SettlementPlannerTests(GameDataFolder folder) => data = U5Data.Load(folder.Dir);

    private SettlementPlanner Planner() => new SettlementPlanner(data, tiles, geo);
    private static int At(int x, int y) => y * 32 + x;

    [Fact]
    public void ATownHasItsWallsDoorsSignedWordsAWayUpItsLadderItsLockSeatsAndInnRoom()
    {
        var town = data.FindLocation("harrow");
        var floor = data.Maps.Floor(town, 0);
        var plan = Planner().Plan(town, "towne", VBiome.Meadows);

        int wall = Array.IndexOf(floor, Wall);
        Assert.Contains(plan.Pieces, p => p.Prefab == "stone_wall_2x1" && plan.CellAt(p.X, p.Z) == wall);
        Assert.False(plan.Walk[0][wall]);
        Assert.Equal(floor.Count(t => t == Door || t == Locked), plan.Pieces.Count(p => p.Prefab == "wood_door"));
        Assert.True(plan.Walk[0][Array.IndexOf(floor, Door)]);
        // The sign's words, on its wall at (14, 31), and the other's on a post in the grass.
        var sign = plan.Pieces.Single(p => p.Text == "Welcome to Harrowgate");
        Assert.Equal(At(14, 31), plan.CellAt(sign.X, sign.Z));
        Assert.Contains(plan.Pieces, p => p.Text == "The Iron Anvil");

        // From the crossroads to the room upstairs, up the ladder at (4, 6), whose climb lands on the floor above.
        var way = TownPath.Find(plan, 0, At(16, 16), 1, At(6, 6));
        Assert.Contains((0, At(4, 6)), way);
        Assert.Contains((1, At(4, 6)), way);
        Assert.Equal(plan.LevelY(1) + 0.2f, plan.Pieces.Single(p => p.Prefab == "u5_ladder_up").ClimbY);

        // The north-east house's locked door at (20, 7); shut in by it alone, the house reads as a jail cell.
        var door = plan.Pieces.Single(p => p.Lock != null);
        Assert.Equal(("key", At(20, 7)), (door.Lock, plan.CellAt(door.X, door.Z)));
        Assert.True(plan.Cells[0][At(24, 6)]);
        Assert.False(plan.Cells[0][At(20, 7)]);
        // Its chair turns to the table east of it; a bed is one seat for its head and foot.
        Assert.Equal(90f, plan.Seats[(0, At(25, 6))].Yaw);
        Assert.False(plan.Seats[(0, At(25, 6))].Bed);
        Assert.True(plan.Seats[(0, At(28, 3))].Bed);
        Assert.Equal(plan.Seats[(0, At(28, 3))], plan.Seats[(0, At(28, 4))]);
        // The innkeeper's bed at (28, 21): the inn's room is the walled bedroom round it, 8 by 2.
        Assert.Equal(16, plan.InnRooms[0].Count(b => b));
        Assert.True(plan.InnRooms[0][At(21, 21)]);
    }

    [Fact]
    public void OneLevelBuildsNothingWhereNothingIsAndARoofOnlyWhenAsked()
    {
        var map = Enumerable.Repeat(Nothing, 1024).ToArray();
        for (int x = 10; x <= 16; x++) for (int y = 10; y <= 14; y++)
            map[At(x, y)] = x == 10 || x == 16 || y == 10 || y == 14 ? Wall : Floor;
        var plan = Planner().PlanMap(map, "dwelling", VBiome.Meadows, false);

        Assert.DoesNotContain(plan.Pieces, p => p.Prefab.Contains("roof"));
        Assert.All(plan.Pieces, p => Assert.NotEqual(Nothing, map[plan.CellAt(p.X, p.Z)]));
        Assert.False(plan.Walk[0][At(0, 0)]);
        Assert.Contains(Planner().PlanMap(map, "dwelling", VBiome.Meadows, true).Pieces, p => p.Prefab == "wood_roof_top");
    }

    [Fact]
    public void StairsClimbOneStoreyFromLandingToLanding()
    {
        // Harrowgate's ladder read as stairs, and the ladder's top as floor.
        tiles.TileAs[2] = new() { [Up] = Stairs, [Down] = Floor };
        var plan = Planner().Plan(data.FindLocation("harrow"), "towne", VBiome.Meadows);
        var stairs = plan.Pieces.Single(p => p.Prefab.StartsWith("u5_stairs_"));
        int cell = At(4, 6), turn = int.Parse(stairs.Prefab.Substring(10));
        Assert.Equal(cell, plan.CellAt(stairs.X, stairs.Z));
        Assert.Contains((0, cell, 1), plan.Links);
        Assert.Contains((1, cell, 0), plan.Links);
        Assert.Equal((0f, 4f), (plan.TilePos(0, cell).Y, plan.TilePos(1, cell).Y));
        Assert.DoesNotContain(plan.Pieces, p => p.Prefab == "stone_floor_2x2" && plan.CellAt(p.X, p.Z) == cell && p.Y > 3f);

        // The ramp rises from the foot (+z) to a storey up at the turn, every face up.
        var (v, t) = SettlementPlanner.StairRamp(turn);
        Assert.Equal((0f, 0f), (v[1], v[0]));
        Assert.Equal(4f, v[v.Length - 2]);
        double r = turn * Math.PI / 180;
        Assert.Equal(Math.Sin(r), v[v.Length - 3] / Math.Sqrt(v[v.Length - 3] * v[v.Length - 3] + v[v.Length - 1] * v[v.Length - 1]), 3);
        for (int i = 0; i < t.Length; i += 3)
        {
            float ax = v[3 * t[i + 1]] - v[3 * t[i]], az = v[3 * t[i + 1] + 2] - v[3 * t[i] + 2];
            float bx = v[3 * t[i + 2]] - v[3 * t[i]], bz = v[3 * t[i + 2] + 2] - v[3 * t[i] + 2];
            Assert.True(az * bx - ax * bz > 0f);
        }
    }

    [Fact]
    public void DescribeDrawsADungeonLevelAndItsRooms()
    {
        var text = new DungeonPlanner(data, tiles, geo).Describe(0, 0);
        var lines = text.Split('\n');
        Assert.Equal("Deepmaw level 0 (Crypt, room set 0)", lines[0]);
        Assert.All(lines.Skip(1).Take(88), l => Assert.Equal(88, l.Length));
        // The ladder up at cell (1, 1): its centre tile (16, 16) is a ladder.
        Assert.Equal('H', lines[1 + 16][16]);
        foreach (var kind in new[] { "LadderUp 1", "LadderDown 1", "Chest 1", "Fountain 1", "Pit 1", "Prop 1" })
            Assert.Contains(kind, lines[89]);
        Assert.StartsWith("room 0 at (5,1): ", lines[90]);
        Assert.StartsWith("room 8 at (7,3): ", lines[91]);
    }
}
