using System.IO.Compression;
using System.Text.Json;

namespace AlleNo.Server.Services;

/// <summary>Inhalt von manifest.json in einer .dcx-Datei: genau ein Paket oder ein Skript.</summary>
public sealed record ExportManifest
{
    public int FormatVersion { get; init; }
    /// <summary>"package" oder "script".</summary>
    public string Type { get; init; } = "";
    public DateTime ExportedAtUtc { get; init; }
    public string? ExportedFrom { get; init; }
    public ExportPackage? Package { get; init; }
    public ExportScript? Script { get; init; }
}

/// <summary>Ein Paket samt seinen Versionen in einem Export.</summary>
public sealed record ExportPackage
{
    public string? Name { get; init; }
    public string? Vendor { get; init; }
    public string? Description { get; init; }
    public string? GroupName { get; init; }
    public string? DetectionNamePattern { get; init; }
    public string? MsiUpgradeCode { get; init; }
    public List<ExportPackageVersion> Versions { get; init; } = [];
}

/// <summary>Single package version inside an export.</summary>
public sealed record ExportPackageVersion
{
    public string Version { get; init; } = "";
    /// <summary>
    /// A missing source type is read as an upload.
    /// </summary>
    public string SourceType { get; init; } = "Upload";
    /// <summary>
    /// null! only silences the nullable warning; an entry deserialized without this field still
    /// holds null.
    /// </summary>
    public string OriginalFileName { get; init; } = null!;
    public long FileSizeBytes { get; init; }
    public string? Sha256 { get; init; }
    public string? InstallArgs { get; init; }
    public string? UninstallCommand { get; init; }
    public string? SuccessExitCodes { get; init; }
    /// <summary>
    /// Defaults apply when the field is absent from the export: sixty minutes here, thirty for
    /// scripts.
    /// </summary>
    public int TimeoutMinutes { get; init; } = 60;
    public string? MsiProductCode { get; init; }
    public string? MsiUpgradeCode { get; init; }
    public string? MsiProductVersion { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// An entry lacking this field comes back enabled.
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    /// <summary>For NetworkShare versions: stored path on the source server.</summary>
    public string? NetworkPath { get; init; }
    /// <summary>For NetworkShare versions: stored credential username.</summary>
    public string? NetworkUser { get; init; }
    /// <summary>For package files: relative path within the zip (e.g. "packages/Greenshot/1.0.zip").</summary>
    public string? FileEntry { get; init; }
}

public sealed record ExportScript
{
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public string Kind { get; init; } = "PowerShell";
    public string Content { get; init; } = "";
    public string? SuccessExitCodes { get; init; }
    public int TimeoutMinutes { get; init; } = 30;
    /// <summary>For NetworkShare scripts: stored path on the source server.</summary>
    public string? NetworkPath { get; init; }
    /// <summary>For NetworkShare scripts: stored credential username.</summary>
    public string? NetworkUser { get; init; }
}

public sealed record ImportResultDto
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string Type { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Renamed { get; init; }
    public int VersionsImported { get; init; }
    public int VersionsSkipped { get; init; }
    /// <summary>
    /// Starts as an empty list, so warnings can be added without creating one first.
    /// </summary>
    public List<string> Warnings { get; init; } = [];
}
