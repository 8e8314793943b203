namespace AlleNo.Server.Data.Entities;

/// <summary>Ein Auftrag an genau ein Gerät.</summary>
public class DeploymentJob
{
    public Guid Id { get; set; }
    public Guid BatchId { get; set; }
    public Guid DeviceId { get; set; }
    public Device? Device { get; set; }
    /// <summary>
    /// PackageVersionId and ScriptId are both optional; the type does not enforce which one is set.
    /// </summary>
    public Guid? PackageVersionId { get; set; }
    public PackageVersion? PackageVersion { get; set; }
    public Guid? ScriptId { get; set; }
    public Script? Script { get; set; }
    public Guid? PlanRunId { get; set; }
    public PlanRun? PlanRun { get; set; }
    public JobAction Action { get; set; }
    public JobStatus Status { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public DateTime? NotBeforeUtc { get; set; }
    public DateTime? NotAfterUtc { get; set; }
    public DateTime? NextAttemptNotBeforeUtc { get; set; }
    public DateTime? FailureNotifiedAtUtc { get; set; }
    public int AttemptCount { get; set; }
    /// <summary>
    /// New jobs allow three attempts unless set otherwise.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;
    public int? ProgressPercent { get; set; }
    public int? ExitCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? LogExcerpt { get; set; }
    public bool IsStuck { get; set; }
    public string? UninstallCommand { get; set; }
    public string? MessageTitle { get; set; }
    public string? MessageBody { get; set; }
    public int? RestartDelayMinutes { get; set; }
    public WuUpdateSelection? WuSelection { get; set; }
    /// <summary>
    /// Linked through JobHistoryEntry.JobId as configured in AlleNoDbContext.
    /// </summary>
    public List<JobHistoryEntry> History { get; set; } = [];
}

/// <summary>Ein Statuswechsel eines Auftrags.</summary>
public class JobHistoryEntry
{
    public Guid Id { get; set; }
    public Guid JobId { get; set; }
    public DateTime TimestampUtc { get; set; }
    public JobStatus? OldStatus { get; set; }
    public JobStatus NewStatus { get; set; }
    public string? Message { get; set; }
    /// <summary>"Server", "Agent" oder "Admin".</summary>
    public string? Source { get; set; }
}
