using System;
using System.Collections.Generic;
using System.Linq;

namespace Bretaheim.Data;

// The reagents and mixed spells kept out of the inventory, at most 99 of each, and the spell readied.
public class Pouch
{
    public const int Most = 99;
    const string Prefix = "u5_pouch_";

    public readonly int[] Reagents = new int[Magic.Reagents];
    public readonly int[] Spells = new int[Magic.Count];
    /// <summary>-1 when no spell is readied.</summary>
    public int Readied { get; set; } = -1;

    /// <summary>
    /// Missing keys or unparsable counts read as 0 and a missing readied spell as -1; a null
    /// dictionary yields an empty pouch.
    /// </summary>
    public static Pouch Load(IDictionary<string, string> data)
    {
        var p = new Pouch();
        string Get(string key) => data != null && data.TryGetValue(Prefix + key, out var s) ? s : null;
        void Fill(int[] into, string list)
        {
            string[] parts = list?.Split(',') ?? Array.Empty<string>();
            for (int i = 0; i < into.Length && i < parts.Length; i++) into[i] = int.TryParse(parts[i], out var v) ? v : 0;
        }
        Fill(p.Reagents, Get("reagents"));
        Fill(p.Spells, Get("spells"));
        p.Readied = int.TryParse(Get("readied"), out var r) ? r : -1;
        return p;
    }

    /// <summary>Overwrites every key that Load reads.</summary>
    public void Save(IDictionary<string, string> data)
    {
        data[Prefix + "reagents"] = string.Join(",", Reagents);
        data[Prefix + "spells"] = string.Join(",", Spells);
        data[Prefix + "readied"] = Readied.ToString();
    }

    /// <summary>Reagents 0..7 and mixed spells 0..47; nothing else, and not null.</summary>
    public static bool Holds(ItemDef def) => def != null
        && (def.Kind == ItemKind.Reagent && def.Id >= 0 && def.Id < Magic.Reagents
            || def.Kind == ItemKind.Spell && def.Spell >= 0 && def.Spell < Magic.Count);

    int[] Table(ItemDef def) => def.Kind == ItemKind.Reagent ? Reagents : Spells;
    static int Slot(ItemDef def) => def.Kind == ItemKind.Reagent ? def.Id : def.Spell;

    public bool IsFull(ItemDef def) => Holds(def) && Table(def)[Slot(def)] >= Most;

    /// <summary>The number kept, up to the cap of 99; -1 for an item the pouch does not hold.</summary>
    public int Add(ItemDef def, int n) => Holds(def) ? Put(Table(def), Slot(def), n) : -1;

    /// <summary>The number kept; -1 for a spell outside 0..47.</summary>
    public int AddSpell(int spell, int n) => spell >= 0 && spell < Magic.Count ? Put(Spells, spell, n) : -1;

    static int Put(int[] table, int i, int n)
    {
        int kept = Math.Max(0, Math.Min(n, Most - table[i]));
        table[i] += kept;
        return kept;
    }

    public int SpellCount(int spell) => Spells[spell];

    public IEnumerable<int> HeldSpells() => Enumerable.Range(0, Magic.Count).Where(s => Spells[s] > 0);

    public void TakeReagent(int reagent, int n) => Reagents[reagent] = Math.Max(0, Reagents[reagent] - n);

    /// <summary>The spell stays readied when its last one is spent.</summary>
    public void TakeSpell(int spell) => Spells[spell] = Math.Max(0, Spells[spell] - 1);

    /// <summary>Every count and the readied spell, so the text changes with any change.</summary>
    public override string ToString() => string.Format("reagents {0}; spells {1}; readied {2}",
        string.Join(" ", Reagents), string.Join(" ", HeldSpells().Select(s => s + "x" + Spells[s])), Readied);
}
