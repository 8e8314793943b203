namespace AlleNo.Server.Data.Entities;

/// <summary>Ein Softwarepaket mit seinen Versionen (weich gelöscht).</summary>
public class Package
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Vendor { get; set; }
    public string? Description { get; set; }
    public string? GroupName { get; set; }
    public string? DetectionNamePattern { get; set; }
    public string? MsiUpgradeCode { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public List<PackageVersion> Versions { get; set; } = [];
}

/// <summary>Eine installierbare Version eines Pakets.</summary>
public class PackageVersion
{
    public Guid Id { get; set; }
    public Guid PackageId { get; set; }
    public Package? Package { get; set; }
    public string Version { get; set; } = "";
    /// <summary>Sortierschlüssel der Version.</summary>
    public string VersionNormalized { get; set; } = "";
    public PackageSourceType SourceType { get; set; }
    public InstallerType InstallerType { get; set; }
    public string OriginalFileName { get; set; } = "";
    public long FileSizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public string InstallArgs { get; set; } = "";
    public string? UninstallCommand { get; set; }
    /// <summary>Kommagetrennte Exit-Codes, die als Erfolg gelten.</summary>
    public string? SuccessExitCodes { get; set; }
    /// <summary>
    /// New versions get a 60-minute limit unless set otherwise.
    /// </summary>
    public int TimeoutMinutes { get; set; } = 60;
    public RebootBehavior RebootBehavior { get; set; }
    public string? MsiProductCode { get; set; }
    public string? MsiUpgradeCode { get; set; }
    public string? MsiProductVersion { get; set; }
    public string? Notes { get; set; }
    public string? NetworkPath { get; set; }
    public string? NetworkUser { get; set; }
    public string? NetworkPasswordEncrypted { get; set; }
    public string? StorageRelativePath { get; set; }
    /// <summary>
    /// New versions start enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>Ein PowerShell- oder CMD-Skript der Skriptbibliothek.</summary>
public class Script
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ScriptKind Kind { get; set; }
    public string Content { get; set; } = "";
    /// <summary>
    /// Scripts default to "0" as the only success code. PackageVersion.SuccessExitCodes, by
    /// contrast, may be null.
    /// </summary>
    public string SuccessExitCodes { get; set; } = "0";
    public int TimeoutMinutes { get; set; } = 60;
    public bool IsEnabled { get; set; } = true;
    public bool IsDeleted { get; set; }
    public string? NetworkPath { get; set; }
    public string? NetworkUser { get; set; }
    public string? NetworkPasswordEncrypted { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
