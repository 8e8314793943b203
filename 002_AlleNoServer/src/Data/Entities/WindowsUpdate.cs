namespace AlleNo.Server.Data.Entities;

/// <summary>Letzter Windows-Update-Stand eines Geräts.</summary>
public class WindowsUpdateStatus
{
    /// <summary>
    /// This type has no Id of its own, so DeviceId keys it: one row per device holding the latest
    /// scan.
    /// </summary>
    public Guid DeviceId { get; set; }
    public DateTime ScannedAtUtc { get; set; }
    public bool ScanSucceeded { get; set; }
    public string? ScanError { get; set; }
    public string? ServiceStatus { get; set; }
    public bool ManagedByWsus { get; set; }
    public string? WsusServer { get; set; }
    public bool RebootPending { get; set; }
    public DateTime? LastInstallUtc { get; set; }
    /// <summary>
    /// The counts are stored values and are not computed from PendingItems in this class.
    /// </summary>
    public int PendingCount { get; set; }
    public int SecurityCount { get; set; }
    public int CriticalCount { get; set; }
    public List<WindowsUpdatePendingItem> PendingItems { get; set; } = [];
}

/// <summary>Ein offenes Windows-Update.</summary>
public class WindowsUpdatePendingItem
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public string Title { get; set; } = "";
    public string? Kb { get; set; }
    public string? Severity { get; set; }
    public bool IsSecurity { get; set; }
    public long SizeBytes { get; set; }
}
