using System.Collections.Generic;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// The Shadowlords' three figures and the towns they stand in. Every midnight
/// each of the three not held back is moved to one of the eight towns, clear
/// of the towns the three already hold, so no two share a town.
/// </summary>
public sealed class ShadowlordRoutes
{
    public const int Count = 3;

    /// <summary>The eight towns a figure may be in — 1..8.</summary>
    public const int Towns = 8;

    private readonly ulong seed;
    private readonly int[] start;

    private int[]? cached;
    private long cachedDay = -1;

    public ShadowlordRoutes(int worldSeed, IReadOnlyList<int> startLocations)
    {
        // Mixes the world seed once so each world gets its own sequence of nights.
        seed = ((uint)worldSeed * 0x9E3779B97F4A7C15UL) ^ 0x5348414457UL;
        start = new int[Count];
        for (int i = 0; i < Count; i++) start[i] = i < startLocations.Count ? startLocations[i] : 0;
    }

    /// <summary>Where the three stand on a given world day.</summary>
    public int[] On(long day)
    {
        if (day < 0) day = 0;
        // Days are stepped forward from the cache; asking for an earlier day replays from the
        // start positions.
        if (cached == null || day < cachedDay)
        {
            cached = (int[])start.Clone();
            cachedDay = 0;
        }
        while (cachedDay < day)
        {
            cachedDay++;
            // Each night draws from seed and day alone, so a day's towns don't depend on which
            // days were asked before.
            Midnight(cached, new Draw(seed ^ ((ulong)cachedDay * 0xD1B54A32D192ED03UL)));
        }
        // A copy is returned so callers can't alter the cache.
        return (int[])cached.Clone();
    }

    /// <summary>The town a keeper is standing in that night, 1..8, or 0.</summary>
    public int TownOf(int shadowlord, long day)
    {
        int town = On(day)[shadowlord];
        return town is >= 1 and <= Towns ? town : 0;
    }

    /// <summary>Which keeper stands in a town that night, -1 if none of them.</summary>
    public int In(int location, long day)
    {
        int[] on = On(day);
        for (int i = 0; i < Count; i++) if (on[i] == location) return i;
        return -1;
    }

    private static void Midnight(int[] towns, Draw draw)
    {
        for (int i = 0; i < Count; i++)
        {
            // A figure at 128 or above is held back and keeps its place.
            if (towns[i] >= 128) continue;
            int next;
            do
            {
                next = 1 + draw.Next(Towns);
                // The draw is rejected if any of the three, itself included, holds that town, so a
                // figure never stays put; with three figures and eight towns there is always a
                // free town.
                for (int j = 0; j < Count; j++) if (towns[j] == next) next = 0;
            } while (next == 0);
            towns[i] = next;
        }
    }

    public bool Affected(long day, int location, int slot, byte[] times, byte npc4Type)
    {
        bool anyTime = false;
        foreach (byte t in times) if (t != 0) anyTime = true;
        // Only when some time byte is nonzero and the type is within 64..115.
        if (!anyTime || npc4Type < 64 || npc4Type > 115) return false;
        // Seeded from day, location and slot, so the same slot on the same day always gives the
        // same answer, a coin flip.
        Draw draw = new Draw(seed ^ ((ulong)day << 16) ^ ((ulong)location << 8) ^ (ulong)slot ^ 0xA5A5A5A5UL);
        return draw.Next(2) == 0;
    }

    public static readonly string[] Names = { "Faulinei", "Astaroth", "Nosfentor" };

    public static readonly string[] Airs = { "falsehood", "hatred", "cowardice" };

    private struct Draw
    {
        private ulong s;
        public Draw(ulong seed) => s = seed;
        public int Next(int n)
        {
            s += 0x9E3779B97F4A7C15UL;
            ulong z = s;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            // The modulo leaves a slight bias unless n is a power of two.
            return (int)((z ^ (z >> 31)) % (ulong)n);
        }
    }
}
