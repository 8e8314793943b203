namespace AlleNo.Server.Data.Entities;

/// <summary>Hardware-Inventur eines Geräts (eine Zeile je Gerät); die Listen liegen als JSON vor.</summary>
public class HardwareInventory
{
    /// <summary>
    /// Primary key and foreign key to Device at once (see AlleNoDbContext).
    /// </summary>
    public Guid DeviceId { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? BiosVersion { get; set; }
    public string? CpuName { get; set; }
    public int CpuCores { get; set; }
    public int CpuLogicalProcessors { get; set; }
    /// <summary>
    /// Megabytes, e.g. 16384 for 16 GB.
    /// </summary>
    public long RamTotalMb { get; set; }
    public string? RamModulesJson { get; set; }
    public string? DisksJson { get; set; }
    public string? VolumesJson { get; set; }
    public string? NicsJson { get; set; }
    public DateTime? OsInstallDateUtc { get; set; }
    public DateTime? LastBootUtc { get; set; }
    public DateTime CollectedAtUtc { get; set; }
}

/// <summary>Ein installiertes Programm laut letzter Inventur.</summary>
public class SoftwareInventoryItem
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? DisplayVersion { get; set; }
    public string? Publisher { get; set; }
    public string? ProductCode { get; set; }
    public string? QuietUninstallString { get; set; }
    /// <summary>
    /// Stored as text, not as DateTime, so the UTC conversion does not apply to it.
    /// </summary>
    public string? InstallDate { get; set; }
    public long? EstimatedSizeKb { get; set; }
    public string RegistryHive { get; set; } = "";
    public DateTime CollectedAtUtc { get; set; }
}
