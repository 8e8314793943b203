using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;

/// <summary>View-model for the jobs list. Flattens Job + package + device for UI rendering.</summary>
public sealed record JobListItem
{
    public required Guid Id { get; init; }
    public required Guid BatchId { get; init; }
    public required Guid DeviceId { get; init; }
    public required string DeviceName { get; init; }
    public required string PackageName { get; init; }
    public required string Version { get; init; }
    public required JobAction Action { get; init; }
    public required JobStatus Status { get; init; }
    public int? ProgressPercent { get; init; }
    public int? ExitCode { get; init; }
    public string? ErrorMessage { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime? FinishedAtUtc { get; init; }
    public int AttemptCount { get; init; }
    public int MaxAttempts { get; init; }
    /// <summary>
    /// The code that builds the item supplies this value; the record does not compute it.
    /// </summary>
    public bool IsStuck { get; init; }
    /// <summary>
    /// Read together with Action by JobService.DeviceSupportsAction; a queued job whose device
    /// fails that check reports WaitsForAgentUpdate.
    /// </summary>
    public string? DeviceSupportedActionsCsv { get; init; }

    /// <summary>
    /// True for a queued job whose device does not yet support its action.
    /// </summary>
    public bool WaitsForAgentUpdate => Status == JobStatus.Pending
        && !JobService.DeviceSupportsAction(DeviceSupportedActionsCsv, Action);
}
