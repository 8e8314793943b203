namespace AlleNo.Server.Data.Entities;

/// <summary>Ein wiederkehrender Auftrag.</summary>
public class ScheduledJob
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// PackageVersionId, ScriptId and PlanId are all nullable; nothing in this entity forces
    /// exactly one of them to be set.
    /// </summary>
    public Guid? PackageVersionId { get; set; }
    public PackageVersion? PackageVersion { get; set; }
    public Guid? ScriptId { get; set; }
    public Script? Script { get; set; }
    public Guid? PlanId { get; set; }
    public Plan? Plan { get; set; }
    public ScheduleTargetMode TargetMode { get; set; }
    /// <summary>null = alle Geräte.</summary>
    public DeviceKind? TargetKind { get; set; }
    public List<ScheduleTarget> Targets { get; set; } = [];
    public ScheduleRecurrence Recurrence { get; set; }
    public int IntervalHours { get; set; } = 24;
    public int TimeOfDayMinutes { get; set; }
    public int RepeatEvery { get; set; } = 1;
    public int DaysOfWeekMask { get; set; }
    public int DayOfMonth { get; set; } = 1;
    /// <summary>Kleiner 0 = letzte Woche.</summary>
    public int WeekOfMonth { get; set; } = 1;
    public MonthlyPattern MonthlyPattern { get; set; }
    public DayOfWeek MonthlyWeekday { get; set; }
    public DateOnly? StartDate { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool CatchUpMissed { get; set; }
    /// <summary>
    /// All timestamps are UTC; StartDate is a plain calendar date with no time of day.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime NextRunUtc { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public string? LastRunNote { get; set; }
}

/// <summary>Ein Zielgerät eines wiederkehrenden Auftrags.</summary>
public class ScheduleTarget
{
    public Guid ScheduledJobId { get; set; }
    public Guid DeviceId { get; set; }
}
