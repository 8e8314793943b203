using System;
using System.Collections.Generic;

namespace AlleNo.Shared.Dtos;

/// <summary>
/// Display and capture tuning for one device. The same record shape is
/// used on both sides: the agent reads it when starting a session, and
/// the portal writes it.
/// </summary>
public sealed record RemoteViewSettings
{
    /// <summary>
    /// Index of the display to mirror. <c>-1</c> means "runner decides at
    /// session-start time". <c>0+</c> targets a specific display by position.
    /// </summary>
    public int Monitor { get; init; } = -1;

    /// <summary>
    /// JPEG quality. Higher = sharper, heavier. 65 is the default.
    /// </summary>
    public int Quality { get; init; } = 65;

    /// <summary>
    /// Target frame rate for the capture loop.
    /// </summary>
    public int MaxFps { get; init; } = 20;
}

/// <summary>
/// Live consent posture for the agent. Separate from the view settings.
/// </summary>
public sealed record RemoteConsentState
{
    /// <summary>
    /// How an incoming remote session is handled on the device.
    /// </summary>
    public required RemoteConsentOutcome Outcome { get; init; }
}

/// <summary>
/// Snapshot of pending Windows Update state captured by the agent.
/// A small "what does this device look like right now" record that lets
/// the portal render a per-device page without needing a live shell or
/// remote session.
/// </summary>
/// <remarks>
/// Immutable so it can travel through JSON serialization across the
/// agent-gateway boundary without aliasing concerns.
/// </remarks>
public sealed record WindowsUpdateReport
{
    /// <summary>
    /// Not required; when omitted it stays DateTime.MinValue rather than null.
    /// </summary>
    public DateTime ScannedAtUtc { get; init; }
    public bool ScanSucceeded { get; init; }
    public string? ScanError { get; init; }
    public string? ServiceStatus { get; init; }
    public bool ManagedByWsus { get; init; }
    public string? WsusServer { get; init; }
    public bool RebootPending { get; init; }
    public DateTime? LastInstallUtc { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a report built or deserialized without this property still
    /// enumerates as zero updates instead of null.
    /// </summary>
    public IReadOnlyList<PendingUpdateDto> Pending { get; init; } =
        Array.Empty<PendingUpdateDto>();
}

/// <summary>
/// One pending update as surfaced by Windows Update.
/// </summary>
/// <remarks>
/// Immutable for the same reason as <see cref="WindowsUpdateReport"/>
/// — JSON wire-shape, agent produces, portal reads.
/// </remarks>
public sealed record PendingUpdateDto
{
    /// <summary>
    /// Marked required, so System.Text.Json rejects a payload without a title, and object
    /// initializers must set it.
    /// </summary>
    public required string Title { get; init; }
    public string? Kb { get; init; }
    public string? Severity { get; init; }
    public bool IsSecurity { get; init; }
    /// <summary>
    /// A long, so sizes above 2 GB fit; stays 0 when the producer leaves it unset.
    /// </summary>
    public long SizeBytes { get; init; }
}
