/*
 * Tests the game data loader against a folder of real data files supplied by a fixture. It checks
 * that missing files are reported, that a missing or wrongly sized file stops the load, and that
 * towns, folk, scripts, signs and the starting save read back with known values. A last test
 * checks the gypsy's pictures and the question for a seeded pair of virtue cards.
 */
using System.IO;
using Bretaheim.Data;
using Xunit;

public class U5DataTests : IClassFixture<GameDataFolder>
{
    private readonly string dir;
    public U5DataTests(GameDataFolder folder) => dir = folder.Dir;

    [Fact]
    public void ValidateNamesWhatIsMissingAndLoadRefusesAFileOfTheWrongSize()
    {
        // Files are deleted and overwritten in a temporary copy, so the fixture's folder is left
        // untouched.
        var copy = Directory.CreateTempSubdirectory("u5copy").FullName;
        try
        {
            // Lower-case names are found too.
            foreach (var f in U5Data.RequiredFiles) File.Copy(Path.Combine(dir, f), Path.Combine(copy, f.ToLowerInvariant()));
            File.Delete(Path.Combine(copy, "signs.dat"));
            // The missing file is reported by its upper-case required name, even though the copies
            // were saved in lower case.
            Assert.Equal(new[] { "SIGNS.DAT" }, U5Data.Validate(copy));
            Assert.Throws<FileNotFoundException>(() => U5Data.Load(copy));
            File.Copy(Path.Combine(dir, "SIGNS.DAT"), Path.Combine(copy, "signs.dat"));
            // A 576-byte file under a required name is rejected as the wrong size instead of being
            // read.
            File.WriteAllBytes(Path.Combine(copy, "keep.npc"), new byte[576]);
            Assert.Throws<U5FormatException>(() => U5Data.Load(copy));
        }
        finally { Directory.Delete(copy, true); }
    }

    [Fact]
    public void LoadGivesThePlacesFolkSignsAndStartingGameThatWereWritten()
    {
        var d = U5Data.Load(dir);
        // A location can be found by part of its name, as here, or by its number, as with "17"
        // below.
        var town = d.FindLocation("harrow");
        Assert.Equal((2, "Harrowgate", 128, 120, 2), (town.Number, town.Name, town.X, town.Y, town.FloorCount));
        // The Britannia map is indexed by the town's own X and Y, and the tile stored there is 20.
        Assert.Equal(20, d.Britannia[town.X, town.Y]);
        Assert.Equal("Hollin's Hut", d.Location(13).Name);
        var castle = d.FindLocation("17");
        Assert.Equal(("Lord British's Castle", -1, 1), (castle.Name, castle.MinZ, castle.MaxZ));

        var mira = d.NpcsOf(town)[1];
        Assert.Equal("Mira", d.NpcName(town, mira));
        // At hour 12 Mira's schedule places her at entry 1.
        Assert.Equal(1, mira.Schedule.PlaceAt(12));
        var script = d.ScriptOf(town, mira);
        Assert.Equal(new[] { "brea", "flou" }, script.Keywords.ConvertAll(k => k.Keys[0]));
        Assert.Equal("Wilt thou buy a loaf?", TlkText.Plain(script.Labels[0].Question));
        Assert.True(d.NpcsOf(town)[3].IsShopkeeper);
        // The third person in the town has no script, so ScriptOf returns null instead of
        // throwing.
        Assert.Null(d.ScriptOf(town, d.NpcsOf(town)[2]));
        Assert.Equal("Welcome to Harrowgate", d.Signs[2][0].Text);

        var g = d.InitialGame;
        var avatar = g.Character(0);
        Assert.Equal(("Avatar", 'A', 15, 16, 45, 120), (avatar.Name, avatar.Class, avatar.Str, avatar.Int, avatar.MaxHp, avatar.Exp));
        Assert.Equal("", g.Character(1).Name);
        Assert.Equal((125, 180, 3, 141, 6, 17), (g.Gold, g.Food, g.Reagent(2), g.Year, g.Month, g.Day));
        Assert.Equal((152, 136, true, -1), g.Moonstone(7));
        Assert.Equal(13, g.Location);
    }

    [Fact]
    public void TheGypsysFilesGiveHerPicturesAndTheQuestionOfAPairOfCards()
    {
        var ovl = U5Data.Load(dir).Ovl;
        Assert.True(VirtueCasting.Available(dir));
        var art = new VirtueCasting.Art(dir, ovl);
        Assert.Equal(11, art.Create.Images.Length);
        // A fixed seed of 1 makes the card pair drawn by Next the same on every run, so the
        // question text can be checked exactly.
        var casting = new VirtueCasting(ovl, null, new System.Random(1));
        casting.Next();
        art.Question(casting, out string question);
        Assert.Equal("Of these two, which dost thou hold the higher, A or B?", question);
    }
}
