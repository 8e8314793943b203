namespace AlleNo.Server.Data.Entities;

/// <summary>Wiederholung einer zeitgesteuerten Aktion.
/// Im UI gewählt als Intervall / Einmalig / Täglich um / Wöchentlich um / Monatlich um.</summary>
public enum ScheduleRecurrence
{
    /// <summary>Alle N Minuten.</summary>
    Interval,
    /// <summary>Einmalig.</summary>
    Once,
    /// <summary>Täglich um.</summary>
    Daily,
    /// <summary>Wöchentlich um.</summary>
    Weekly,
    /// <summary>Monatlich um, gemäß <see cref="MonthlyPattern"/>.</summary>
    Monthly,
}

/// <summary>Monatsmuster einer monatlichen Aktion.</summary>
public enum MonthlyPattern
{
    /// <summary>Ein fester Tag des Monats.</summary>
    DayOfMonth,
    /// <summary>Der letzte Tag des Kalendermonats.</summary>
    LastDayOfMonth,
    /// <summary>x-ter Wochentag im Monat.</summary>
    NthWeekday,
}
