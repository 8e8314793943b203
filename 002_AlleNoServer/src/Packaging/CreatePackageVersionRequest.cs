/*
 * Immutable request record describing a new package version: the installer's source and file
 * details, plus install, uninstall, exit-code, timeout and MSI metadata.
 */
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Packaging;

public sealed record CreatePackageVersionRequest
{
    public PackageSourceType SourceType { get; init; }
    public Guid TempUploadId { get; init; }
    public required string OriginalFileName { get; init; }
    public string? Sha256 { get; init; }
    public string? NetworkPath { get; init; }
    public string? NetworkUser { get; init; }
    public string? NetworkPassword { get; init; }

    public required string Version { get; init; }
    public string? InstallArgs { get; init; }
    public string? UninstallCommand { get; init; }
    /// <summary>
    /// Comma-separated exit codes; omitting the property keeps this default, but an explicit null
    /// overrides it.
    /// </summary>
    public string? SuccessExitCodes { get; init; } = "0,3010,1641";
    /// <summary>
    /// Defaults to 60 when unset; no range is checked here.
    /// </summary>
    public int TimeoutMinutes { get; init; } = 60;
    public string? MsiProductCode { get; init; }
    public string? MsiUpgradeCode { get; init; }
    public string? MsiProductVersion { get; init; }
    public string? DetectionNameSource { get; init; }
    public string? Notes { get; init; }
    public bool IsEnabled { get; init; } = true;
}
