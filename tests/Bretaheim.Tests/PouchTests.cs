/*
 * Checks the reagent and spell pouch. Adding past 99 returns only what fit, and spells outside 0
 * to 47 are refused with -1. Save followed by Load through a string dictionary restores the counts
 * and the readied spell.
 */
using System.Collections.Generic;
using Bretaheim.Data;
using Xunit;

public class PouchTests
{
    [Fact]
    public void CapsAtNinetyNineRefusesStrangeSpellsAndKeepsItsCountsAcrossASave()
    {
        var ginseng = new ItemDef { Kind = ItemKind.Reagent, Id = 2 };
        var pouch = Pouch.Load(null);
        Assert.Equal(60, pouch.Add(ginseng, 60));
        // Holding 60, a further 60 adds only 39, reaching the cap of 99.
        Assert.Equal(39, pouch.Add(ginseng, 60));
        Assert.True(pouch.IsFull(ginseng));
        Assert.Equal(-1, pouch.Add(new ItemDef { Kind = ItemKind.Scroll, Spell = 3 }, 1));
        Assert.Equal(-1, pouch.AddSpell(48, 1));
        Assert.Equal(-1, pouch.AddSpell(-1, 1));
        Assert.Equal(5, pouch.AddSpell(47, 5));
        pouch.Readied = 47;

        var data = new Dictionary<string, string>();
        pouch.Save(data);
        var back = Pouch.Load(data);
        Assert.Equal(99, back.Reagents[2]);
        Assert.Equal(new[] { 47 }, back.HeldSpells());
        Assert.Equal(47, back.Readied);
        Assert.Equal(pouch.ToString(), back.ToString());
        back.TakeSpell(47);
        Assert.NotEqual(pouch.ToString(), back.ToString());
    }
}
