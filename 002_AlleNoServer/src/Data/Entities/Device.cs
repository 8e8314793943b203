namespace AlleNo.Server.Data.Entities;

/// <summary>Ein angemeldeter PC. Geräte werden nie gelöscht, sondern stillgelegt.</summary>
public class Device
{
    /// <summary>
    /// This Id is also the primary key of the device's HardwareInventory and WindowsUpdateStatus
    /// rows.
    /// </summary>
    public Guid Id { get; set; }
    public string Hostname { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Owner { get; set; }
    public string? Notes { get; set; }
    public DeviceKind Kind { get; set; }
    public bool RequireRemoteConsent { get; set; }
    public string MachineUuid { get; set; } = "";
    public string? SerialNumber { get; set; }
    public DeviceStatus Status { get; set; }
    public DateTime EnrolledAtUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public string? IpAddress { get; set; }
    public string? OsName { get; set; }
    public string? OsVersion { get; set; }
    public string? AgentVersion { get; set; }
    public string? LastLoggedOnUser { get; set; }
    public bool PendingReboot { get; set; }
    public string? LastInventoryHash { get; set; }
    public DateTime? ReEnrollRequestedAtUtc { get; set; }
    public DateTime? ReEnrollApprovedAtUtc { get; set; }
    public bool ReEnrollWasOnline { get; set; }
    public string? AgentUpdateFailedVersion { get; set; }
    /// <summary>JobAction-Namen, die der Agent ausführen kann.</summary>
    public string? SupportedActionsCsv { get; set; }
    /// <summary>AgentFeature-Namen.</summary>
    public string? SupportedFeaturesCsv { get; set; }
    /// <summary>SHA-256 des API-Tokens; null = kein Zugriff.</summary>
    public string? ApiTokenHash { get; set; }
    /// <summary>
    /// One-to-one; the dependent row uses this device's Id as its own key.
    /// </summary>
    public HardwareInventory? HardwareInventory { get; set; }
    public WindowsUpdateStatus? WindowsUpdateStatus { get; set; }
}
