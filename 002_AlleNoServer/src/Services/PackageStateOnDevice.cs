namespace AlleNo.Server.Services;

/// <summary>
/// Zustand genau eines verwalteten Pakets auf genau einem Geraet.
/// </summary>
public sealed record PackageStateOnDevice
{
    /// <summary>
    /// DeviceId and PackageId together name the pair this record describes.
    /// </summary>
    public required Guid DeviceId { get; init; }
    public required Guid PackageId { get; init; }
    public required string PackageName { get; init; }
    public required InstallState State { get; init; }

    /// <summary>Gefundener DisplayName des installierten Produkts.</summary>
    public string? InstalledDisplayName { get; init; }

    /// <summary>Gefundene installierte Version.</summary>
    public string? InstalledVersion { get; init; }

    /// <summary>Produktcode des installierten Produkts.</summary>
    public string? InstalledProductCode { get; init; }
    public string? InstalledQuietUninstallString { get; init; }

    /// <summary>Die Paketversion, zu der das installierte Produkt passt (Produktcode oder Version).</summary>
    public Guid? InstalledVersionId { get; init; }

    /// <summary>Neueste bekannte Version des Pakets.</summary>
    public string? NewestVersion { get; init; }
    public Guid? NewestVersionId { get; init; }
    /// <summary>
    /// True only for UpdateAvailable; any other State reads as not needing an update.
    /// </summary>
    public bool NeedsUpdate => State == InstallState.UpdateAvailable;
}
