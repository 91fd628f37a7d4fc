/*
 * Holds the player character's stats and moves them in and out of a string dictionary, with every
 * key sharing one prefix so that Load reads back what Save writes. Level comes from experience
 * through LevelFor. LevelUp compares that level with the stored one and raises one random stat
 * when they differ. ExperienceFor, Defence and LevelUpWords are static helpers: they derive
 * experience from a victim, total the armour of worn items and build a level-up line from overlay
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Bretaheim.Data;

// Your character's stats.
public class Avatar
{
    public const int StartingStat = 15;
    public const int MaxStat = 30;
    public const int HitPointsPerLevel = 30;
    public const int MaxLevel = 8;
    const string Prefix = "u5_avatar_";

    public int Strength = StartingStat, Dexterity = StartingStat, Intelligence = StartingStat;
    public int Level = 1, Mana, Experience;
    public bool Made = true;
    /// <summary>
    /// Hit points are not stored; they follow Level directly, so level 3 gives 90.
    /// </summary>
    public int MaxHitPoints => HitPointsPerLevel * Level;

    public static Avatar Load(IDictionary<string, string> data)
    {
        int Get(string key, int fallback) =>
            data != null && data.TryGetValue(Prefix + key, out var s) && int.TryParse(s, out var v) ? v : fallback;
        // A stored "made" key decides, and only "1" counts as made. Without that key, the presence
        // of a "str" key decides. Null data is never made.
        bool made = data != null && (data.TryGetValue(Prefix + "made", out var m) ? m == "1" : data.ContainsKey(Prefix + "str"));
        // An avatar that is not made falls back to 0 stats instead of StartingStat.
        int floor = made ? StartingStat : 0;
        var a = new Avatar
        {
            Strength = Get("str", floor), Dexterity = Get("dex", floor), Intelligence = Get("int", floor),
            Level = Get("level", 1), Experience = Get("exp", 0), Made = made,
        };
        // Mana defaults to Intelligence, so this must run after the initializer has set
        // Intelligence.
        a.Mana = Get("mp", a.Intelligence);
        return a;
    }

    public void Save(IDictionary<string, string> data)
    {
        data[Prefix + "str"] = Strength.ToString();
        data[Prefix + "dex"] = Dexterity.ToString();
        data[Prefix + "int"] = Intelligence.ToString();
        data[Prefix + "mp"] = Mana.ToString();
        data[Prefix + "level"] = Level.ToString();
        data[Prefix + "exp"] = Experience.ToString();
        data[Prefix + "made"] = Made ? "1" : "0";
    }

    public static int LevelFor(int experience)
    {
        int level = 1;
        // Each halving of experience/100 adds a level. For 750, e goes 7, 3, 1, giving level 4;
        // anything under 100 stays at level 1.
        for (int e = experience / 100; e > 0; e >>= 1) level++;
        return level;
    }

    /// <summary>
    /// A quarter of the victim's hit points plus one, so a 30-HP victim gives 8.
    /// </summary>
    public static int ExperienceFor(CreatureStats victim) => (victim.HitPoints >> 2) + 1;

    // Returns which stat rose (0-2) or -1.
    public int LevelUp(Random rnd)
    {
        // Several levels can be gained at once, yet only one stat rises per call.
        int level = LevelFor(Experience);
        if (level == Level) return -1;
        Level = level;
        // k is 0-2 and is returned even when the chosen stat is already at MaxStat.
        int k = rnd.Next(0, 3);
        if (k == 0) Strength = Math.Min(MaxStat, Strength + 1);
        else if (k == 1) Dexterity = Math.Min(MaxStat, Dexterity + 1);
        else Intelligence = Math.Min(MaxStat, Intelligence + 1);
        return k;
    }

    // Armour in the worn slots.
    public static int Defence(DataOvl ovl, IEnumerable<int> worn)
    {
        int d = 0;
        // Only ids 0-46 add armour; any other id, negative ones included, is skipped.
        foreach (int id in worn) if (id >= 0 && id <= 46) d += ovl.ItemDefense(id);
        return d;
    }

    public static string LevelUpWords(DataOvl ovl, string name, int level, int which)
    {
        // Any which other than 0 or 1, including -1, picks the third gain string.
        string gain = which == 0 ? ovl.CStr(30656) : which == 1 ? ovl.CStr(30666) : ovl.CStr(30676);
        // Line breaks become spaces and double spaces are collapsed once, so the overlay text
        // reads as one line.
        return (ovl.CStr(30570) + name + ovl.CStr(30580) + ovl.CStr(30628) + level + ovl.CStr(30648)
              + gain + "\"").Replace("\n", " ").Trim().Replace("  ", " ");
    }
}
