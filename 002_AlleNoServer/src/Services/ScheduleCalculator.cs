/*
 * Computes when a scheduled job next runs and renders its schedule and targets as German text.
 * NextOccurrenceUtc converts the reference instant into the schedule's time zone and walks forward
 * day by day from the later of that local date and the start date. It asks Matches whether each
 * day qualifies and turns a hit into UTC via ToUtc, while interval schedules skip all of this and
 * just add hours. NextOccurrencesUtc chains calls by feeding each result back as the new lower
 * bound. The description helpers share the weekday tables and bit masks, where bit n stands for
 * DayOfWeek value n (Sunday is bit 0).
 */
using AlleNo.Server.Data.Entities;

namespace AlleNo.Server.Services;

/// <summary>
/// Berechnet den nächsten Ausführungszeitpunkt eines Zeitplans. Alle Zeiten liegen
/// in der Zeitzone des Zeitplans; das Ergebnis wird in UTC zurückgegeben. Reine
/// Logik ohne Abhängigkeiten – dadurch testbar.
/// </summary>
public static class ScheduleCalculator
{
    /// <summary>
    /// Search horizon of 1830 days; a schedule with no matching day in that window yields null.
    /// </summary>
    private const int MaxSearchDays = 366 * 5;

    // Reihenfolge der Wochentage: Montag zuerst.
    public static readonly DayOfWeek[] WeekOrder =
        [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
         DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday];

    /// <summary>
    /// Indexed by (int)DayOfWeek, so Sunday comes first here, unlike WeekOrder.
    /// </summary>
    private static readonly string[] WeekdayShort = ["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"];
    private static readonly string[] WeekdayLong =
        ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];

    /// <summary>
    /// Bits 1 through 5 (Monday to Friday), which gives the value 62.
    /// </summary>
    public const int WorkdaysMask =
        (1 << (int)DayOfWeek.Monday) | (1 << (int)DayOfWeek.Tuesday) | (1 << (int)DayOfWeek.Wednesday) |
        (1 << (int)DayOfWeek.Thursday) | (1 << (int)DayOfWeek.Friday);

    /// <summary>
    /// All seven bits 0 to 6 set.
    /// </summary>
    public const int AllDaysMask = 127;

    public static int MaskOf(DayOfWeek day) => 1 << (int)day;

    /// <summary>
    /// Nächster Startzeitpunkt (UTC) strikt nach <paramref name="afterUtc"/>,
    /// oder null wenn nichts mehr ansteht.
    /// </summary>
    public static DateTime? NextOccurrenceUtc(ScheduledJob schedule, DateTime afterUtc, TimeZoneInfo timeZone)
    {
        // Interval schedules ignore time zone, start date and time of day; IntervalHours below 1
        // counts as 1 hour.
        if (schedule.Recurrence == ScheduleRecurrence.Interval)
            return afterUtc.AddHours(Math.Max(1, schedule.IntervalHours));

        // Forcing the Utc kind makes ConvertTimeFromUtc treat the input as UTC whatever kind it
        // arrived with.
        var localAfter = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(afterUtc, DateTimeKind.Utc), timeZone);
        // Without a start date, the local reference day acts as the start, so cycles count from it
        // and a Once schedule can only fire on that day.
        var start = schedule.StartDate ?? DateOnly.FromDateTime(localAfter);
        var day = DateOnly.FromDateTime(localAfter);
        if (day < start) day = start;

        // The first day checked is the reference day itself, because its time of day may still lie
        // after afterUtc; the loop covers MaxSearchDays + 1 days.
        for (var i = 0; i <= MaxSearchDays; i++)
        {
            // A Once schedule matches only its start day, so passing that day ends the search
            // early.
            if (schedule.Recurrence == ScheduleRecurrence.Once && day > start)
                return null;

            if (Matches(schedule, day, start))
            {
                var occurrence = ToUtc(day, schedule.TimeOfDayMinutes, timeZone);
                // The comparison is strict, so a match whose time has already passed on the same
                // day is skipped. Example: for Daily at 08:00 with afterUtc at local 09:00,
                // today's run is rejected and tomorrow's is returned.
                if (occurrence > afterUtc)
                    return occurrence;
            }

            day = day.AddDays(1);
        }

        return null;
    }

    /// <summary>Bis zu <paramref name="count"/> nächste Startzeitpunkte nach <paramref name="afterUtc"/>.</summary>
    public static IReadOnlyList<DateTime> NextOccurrencesUtc(
        ScheduledJob schedule, DateTime afterUtc, TimeZoneInfo timeZone, int count)
    {
        // Feeding each result back as the cursor works because NextOccurrenceUtc returns only
        // strictly later instants; a count of 0 yields an empty list.
        var list = new List<DateTime>(count);
        var cursor = afterUtc;
        while (list.Count < count)
        {
            var next = NextOccurrenceUtc(schedule, cursor, timeZone);
            if (next is null)
                break;
            list.Add(next.Value);
            cursor = next.Value;
        }
        return list;
    }

    internal static bool Matches(ScheduledJob schedule, DateOnly day, DateOnly start)
    {
        if (day < start)
            return false;
        // RepeatEvery below 1 counts as 1.
        var every = Math.Max(1, schedule.RepeatEvery);

        switch (schedule.Recurrence)
        {
            case ScheduleRecurrence.Once:
                return day == start;

            case ScheduleRecurrence.Daily:
                // Example: with every = 3, days 0, 3 and 6 after start match, days 1 and 2 do not.
                return (day.DayNumber - start.DayNumber) % every == 0;

            case ScheduleRecurrence.Weekly:
                if ((schedule.DaysOfWeekMask & MaskOf(day.DayOfWeek)) == 0)
                    return false;
                // Cycles count whole Monday-based weeks between the weeks of day and start. With
                // every = 2, the selected weekdays match in start's week, not in the next one, and
                // again in the week after.
                return ((WeekStart(day).DayNumber - WeekStart(start).DayNumber) / 7) % every == 0;

            case ScheduleRecurrence.Monthly:
                {
                    // Counts calendar months only. Example: start in November and day in February
                    // of the following year give 12 + 2 − 11 = 3, which matches with every = 3.
                    var monthDiff = (day.Year - start.Year) * 12 + day.Month - start.Month;
                    if (monthDiff % every != 0)
                        return false;
                    var daysInMonth = DateTime.DaysInMonth(day.Year, day.Month);

                    // A negative WeekOfMonth means the last such weekday, where fewer than 7 days
                    // remain in the month. Otherwise day 15 falls in week (14 / 7) + 1 = 3. By
                    // default DayOfMonth is capped at the month length, so 31 hits day 30 in a
                    // 30-day month.
                    return schedule.MonthlyPattern switch
                    {
                        MonthlyPattern.LastDayOfMonth => day.Day == daysInMonth,
                        MonthlyPattern.NthWeekday =>
                            day.DayOfWeek == schedule.MonthlyWeekday &&
                            (schedule.WeekOfMonth < 0
                                ? day.Day + 7 > daysInMonth                        // "letzter Montag"
                                : (day.Day - 1) / 7 + 1 == schedule.WeekOfMonth),
                        _ => day.Day == Math.Min(Math.Clamp(schedule.DayOfMonth, 1, 31), daysInMonth)
                    };
                }
        }

        // Any other recurrence, such as Interval, never matches a day.
        return false;
    }

    internal static DateTime ToUtc(DateOnly day, int minutesAfterMidnight, TimeZoneInfo timeZone)
    {
        // Clamping to 0 to 1439 minutes keeps the time on the given day.
        var local = day.ToDateTime(TimeOnly.MinValue).AddMinutes(Math.Clamp(minutesAfterMidnight, 0, 24 * 60 - 1));
        // Eine übersprungene Stunde (Umstellung auf Sommerzeit) auf danach verschieben.
        for (var guard = 0; guard < 8 && timeZone.IsInvalidTime(local); guard++)
            local = local.AddMinutes(30);
        // The loop above moves a time inside a skipped hour forward in 30-minute steps, at most
        // eight times. Example: 02:30 in a 02:00–03:00 gap becomes 03:00.
        return TimeZoneInfo.ConvertTimeToUtc(local, timeZone);
    }

    private static DateOnly WeekStart(DateOnly day)
    {
        // Sunday (0) maps to 6, so a Sunday returns the Monday six days earlier.
        var mondayBased = ((int)day.DayOfWeek + 6) % 7;  // Montag = 0
        return day.AddDays(-mondayBased);
    }

    // ---- Beschreibung im Klartext ------------------------------------------

    public static string FormatTime(int minutesAfterMidnight)
        => $"{minutesAfterMidnight / 60:00}:{minutesAfterMidnight % 60:00}";

    public static string Describe(ScheduledJob schedule)
    {
        var time = "um " + FormatTime(schedule.TimeOfDayMinutes) + " Uhr";
        var every = Math.Max(1, schedule.RepeatEvery);

        return schedule.Recurrence switch
        {
            ScheduleRecurrence.Interval => IntervalLabel(schedule.IntervalHours),
            ScheduleRecurrence.Once =>
                schedule.StartDate is { } date ? $"Einmalig am {date:dd.MM.yyyy} {time}" : "Einmalig " + time,
            ScheduleRecurrence.Daily =>
                every == 1 ? "Täglich " + time : $"Alle {every} Tage {time}",
            ScheduleRecurrence.Weekly =>
                $"{(every == 1 ? "Jede Woche" : $"Alle {every} Wochen")} {WeekdayList(schedule.DaysOfWeekMask)} {time}",
            ScheduleRecurrence.Monthly =>
                $"{(every == 1 ? "Jeden Monat" : $"Alle {every} Monate")} {MonthlyText(schedule)} {time}",
            _ => "?"
        };
    }

    /// <summary>
    /// Multiples of 24 other than 24 and 168 are shown in days, for example 48 gives "Alle 2 Tage";
    /// everything else stays in hours.
    /// </summary>
    public static string IntervalLabel(int hours) => hours switch
    {
        1 => "Stündlich",
        24 => "Alle 24 Stunden",
        168 => "Alle 7 Tage",
        _ when hours % 24 == 0 => $"Alle {hours / 24} Tage",
        _ => $"Alle {hours} Stunden"
    };

    public static string MonthlyText(ScheduledJob schedule) => schedule.MonthlyPattern switch
    {
        MonthlyPattern.LastDayOfMonth => "am letzten Tag",
        MonthlyPattern.NthWeekday => "am " + OrdinalText(schedule.WeekOfMonth) + " " + WeekdayLong[(int)schedule.MonthlyWeekday],
        _ => $"am {Math.Clamp(schedule.DayOfMonth, 1, 31)}."
    };

    /// <summary>
    /// Any value other than 1 to 4, including negatives, reads as "letzten".
    /// </summary>
    public static string OrdinalText(int weekOfMonth) => weekOfMonth switch
    {
        1 => "ersten",
        2 => "zweiten",
        3 => "dritten",
        4 => "vierten",
        _ => "letzten"
    };

    public static string WeekdayName(DayOfWeek day) => WeekdayLong[(int)day];
    public static string WeekdayShortName(DayOfWeek day) => WeekdayShort[(int)day];

    public static string WeekdayList(int mask)
    {
        // Bits above 6 are dropped first, so stray bits do not block the "all days" or "workdays"
        // labels.
        mask &= AllDaysMask;
        if (mask == AllDaysMask)
            return "an allen Tagen";
        if (mask == WorkdaysMask)
            return "werktags (Mo–Fr)";
        // Lists days in Monday-first order. Example: mask 65 (Sunday and Saturday) gives "am Sa,
        // So".
        var parts = WeekOrder.Where(d => (mask & MaskOf(d)) != 0).Select(d => WeekdayShort[(int)d]).ToList();
        return parts.Count == 0 ? "(kein Wochentag)" : "am " + string.Join(", ", parts);
    }

    /// <summary>
    /// In Kind mode a null TargetKind means no category filter; in Devices mode the text counts the
    /// entries in Targets.
    /// </summary>
    public static string DescribeTarget(ScheduledJob schedule) => schedule.TargetMode switch
    {
        ScheduleTargetMode.Kind => schedule.TargetKind switch
        {
            null => "Alle Geräte",
            Shared.Enums.DeviceKind.Laptop => "Nur Laptops",
            Shared.Enums.DeviceKind.Desktop => "Nur PCs",
            Shared.Enums.DeviceKind.Server => "Nur Server",
            _ => "Nur eine Kategorie"
        },
        ScheduleTargetMode.Devices => schedule.Targets.Count == 1 ? "1 PC" : $"{schedule.Targets.Count} PCs",
        _ => "Alle Geräte"
    };
}
