namespace AlleNo.Server.Services;

/// <summary>Zeile der Ablaufplan-Übersicht (<see cref="PlanService.GetPlansAsync"/>).</summary>
public sealed record PlanListItem
{
    /// <summary>
    /// Id, Name and StepSummary must be set on creation. Counts default to 0.
    /// </summary>
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public int StepCount { get; init; }
    public required string StepSummary { get; init; }
    public int BrokenStepCount { get; init; }
    public int RunningCount { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
}
