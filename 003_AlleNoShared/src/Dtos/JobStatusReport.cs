using System.Text.Json.Serialization;
using AlleNo.Shared.Enums;

namespace AlleNo.Shared.Dtos;

/// <summary>Progress or a terminal result that a client reports for a job.</summary>
public sealed record JobStatusReport
{
    /// <summary>
    /// Deserialization fails without Status; the other fields stay null when a report omits them.
    /// </summary>
    public required JobStatus Status { get; init; }
    public int? ProgressPercent { get; init; }
    public int? ExitCode { get; init; }
    public string? ErrorMessage { get; init; }
    public string? LogExcerpt { get; init; }
}
