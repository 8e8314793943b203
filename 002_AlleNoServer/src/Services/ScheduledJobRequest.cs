/*
 * Immutable init-only record holding a required job name, an optional package version or script
 * id, an optional device kind and a repeat interval in hours.
 */
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;

/// <summary>
/// Body shape for scheduled-job create/update.
/// </summary>
public sealed record ScheduledJobRequest
{
    public required string      Name              { get; init; }
    public Guid?                PackageVersionId  { get; init; }
    public Guid?                ScriptId          { get; init; }
    public DeviceKind?          TargetKind        { get; init; }
    /// <summary>
    /// Stays 24 when the initializer or body leaves it unset; nothing here checks for zero or
    /// negative values.
    /// </summary>
    public int                  IntervalHours     { get; init; } = 24;
}
