using System;
using Bretaheim.Data;

namespace Bretaheim.WorldGen.Core;

/// <summary>
/// The Ultima month: twenty-eight days, thirteen months, and a year of three
/// hundred and sixty-four.
/// </summary>
public readonly struct UltimaDate : IEquatable<UltimaDate>
{
    public const int DaysPerMonth = 28;
    public const int MonthsPerYear = 13;
    /// <summary>
    /// 28 times 13 is 364 days a year.
    /// </summary>
    public const int DaysPerYear = DaysPerMonth * MonthsPerYear;

    public const int MinutesPerDay = 1440;

    public readonly int Year;
    public readonly int Month;   // 1..13
    public readonly int Day;     // 1..28
    public readonly int Hour;    // 0..23
    public readonly int Minute;

    public UltimaDate(int year, int month, int day, int hour = 0, int minute = 0)
    {
        Year = year; Month = month; Day = day; Hour = hour; Minute = minute;
    }

    /// <summary>Days since the start (1 1 0).</summary>
    public long DayNumber => ((long)Year * MonthsPerYear + (Month - 1)) * DaysPerMonth + (Day - 1);

    /// <summary>
    /// Expects n of zero or more; a negative n gives a negative month and day, since C# remainders
    /// keep the sign.
    /// </summary>
    public static UltimaDate FromDayNumber(long n, int hour, int minute)
    {
        long year = n / DaysPerYear;
        int month = (int)(n % DaysPerYear / DaysPerMonth) + 1;
        // 364 is a whole number of months, so n mod 28 is also the day within the month.
        int day = (int)(n % DaysPerMonth) + 1;
        return new UltimaDate((int)year, month, day, hour, minute);
    }

    public UltimaDate AddDays(long days) => FromDayNumber(DayNumber + days, Hour, Minute);

    public UltimaDate WithTime(int hour, int minute) => new UltimaDate(Year, Month, Day, hour, minute);

    public string DateText => $"{Month}-{Day}-{Year}";
    public string TimeText => $"{Hour}:{Minute:00}";
    public override string ToString() => $"{DateText} {TimeText}";

    public bool Equals(UltimaDate o) => Year == o.Year && Month == o.Month && Day == o.Day && Hour == o.Hour && Minute == o.Minute;
    public override bool Equals(object? obj) => obj is UltimaDate d && Equals(d);
    /// <summary>
    /// Folds the whole moment into minutes; wraps past int range for large years, which only
    /// weakens the hash.
    /// </summary>
    public override int GetHashCode() => (int)DayNumber * MinutesPerDay + Hour * 60 + Minute;
}

public static class UltimaCalendar
{
    public const int FirstDay = 1;

    /// <summary>The day the engine says it is: floor(seconds / dayLength).</summary>
    public static long DayOf(double seconds, double dayLength) => (long)Math.Floor(seconds / dayLength);

    /// <summary>The world day: the engine's day less one, never below zero.</summary>
    public static long WorldDay(double seconds, double dayLength) => Math.Max(0L, DayOf(seconds, dayLength) - 1);

    /// <summary>The world's date at an engine moment, given which day the world opens on.</summary>
    public static UltimaDate At(UltimaDate start, double seconds, double dayLength)
    {
        long day = DayOf(seconds, dayLength);
        double into = seconds - day * dayLength;
        // The 1e-9 keeps a moment exactly on a minute boundary from flooring to the minute before;
        // the result is held in 0..1439.
        int minute = Math.Min(UltimaDate.MinutesPerDay - 1, Math.Max(0,
            (int)Math.Floor(into * UltimaDate.MinutesPerDay / dayLength + 1e-9)));
        // The engine's day 1 shows as the start date; days 0 and 1 both map to it.
        return start.AddDays(Math.Max(0, day - FirstDay)).WithTime(minute / 60, minute % 60);
    }

    /// <summary>The next moment a given world hour begins, after the given moment.</summary>
    public static double NextHour(double seconds, double dayLength, int hour)
    {
        // The hour on the current engine day; if it has already passed, or is now exactly, the
        // same hour the next day.
        double begins = DayOf(seconds, dayLength) * dayLength + hour * dayLength / 24.0;
        return begins > seconds ? begins : begins + dayLength;
    }
}
