using AlleNo.Server.Data.Entities;

namespace AlleNo.Server.Services;

/// <summary>Eine Zeile der PC-Liste.</summary>
public sealed record DeviceListItem
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Hostname { get; init; }
    public string? DisplayName { get; init; }
    public string? Owner { get; init; }
    public DeviceKind Kind { get; init; }
    public bool RequireRemoteConsent { get; init; }
    public DeviceStatus Status { get; init; }
    public bool IsOnline { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public DateTime EnrolledAtUtc { get; init; }
    public string? IpAddress { get; init; }
    public string? OsName { get; init; }
    public string? AgentVersion { get; init; }
    public bool PendingReboot { get; init; }
    /// <summary>
    /// Set while the PC asks to enroll again. ReEnrollWasOnline records whether it had been seen
    /// within the offline threshold at the moment it asked, and it never counts as online if it was
    /// never seen.
    /// </summary>
    public DateTime? ReEnrollRequestedAtUtc { get; init; }
    public bool ReEnrollWasOnline { get; init; }
    public string? Notes { get; init; }
    public string? AgentUpdateFailedVersion { get; init; }
    public string? LastLoggedOnUser { get; init; }
    public bool SupportsRemote { get; init; }

    /// <summary>Zustand der Systemfestplatte laut letztem BitLocker-Bericht; null = noch keiner.</summary>
    public BitLockerState? BitLockerState { get; init; }
    public int BitLockerPercent { get; init; }
    public string? BitLockerSummary { get; init; }
    public DateTime? BitLockerReportedAtUtc { get; init; }
    /// <summary>Der Agent meldet BitLocker (ab Version 1.19.0).</summary>
    public bool SupportsBitLocker { get; init; }
}
