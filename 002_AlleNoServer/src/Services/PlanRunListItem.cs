using AlleNo.Server.Data.Entities;

namespace AlleNo.Server.Services;

/// <summary>Zeile der Durchlaufliste (<see cref="PlanService.GetRunsAsync"/>).</summary>
public sealed record PlanRunListItem
{
    /// <summary>
    /// The required members must be set on creation. Counts default to 0, Note and FinishedAtUtc to
    /// null.
    /// </summary>
    public required Guid Id { get; init; }
    public required string PlanName { get; init; }
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required PlanRunStatus Status { get; init; }
    public int CurrentStepOrder { get; init; }
    public int TotalSteps { get; init; }
    public int FailedSteps { get; init; }
    public string? Note { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime? FinishedAtUtc { get; init; }
}
