using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;

/// <summary>
/// Value equality covers every property, so two snapshots with identical fields compare equal.
/// Init-only setters mean a changed copy needs a with-expression.
/// </summary>
public sealed record DeviceDetail
{
    /// <summary>
    /// Required members must appear in every object initializer. Unset optional ones stay null,
    /// false, the enum's zero value or DateTime.MinValue.
    /// </summary>
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Hostname { get; init; }
    public string? DisplayName { get; init; }
    public string? Owner { get; init; }
    public DeviceKind Kind { get; init; }
    public bool RequireRemoteConsent { get; init; }
    public required string MachineUuid { get; init; }
    public string? SerialNumber { get; init; }
    public required DeviceStatus Status { get; init; }
    public bool IsOnline { get; init; }
    public bool SupportsRemote { get; init; }
    public bool SupportsWindowsUpdateInstall { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public DateTime EnrolledAtUtc { get; init; }
    public string? IpAddress { get; init; }
    public string? OsName { get; init; }
    public string? OsVersion { get; init; }
    public string? AgentVersion { get; init; }
    public string? LastLoggedOnUser { get; init; }
    public bool PendingReboot { get; init; }
    public string? LastInventoryHash { get; init; }
    public DateTime? ReEnrollRequestedAtUtc { get; init; }
    public bool ReEnrollWasOnline { get; init; }
    public DateTime? ReEnrollApprovedAtUtc { get; init; }
    public string? Notes { get; init; }
}
