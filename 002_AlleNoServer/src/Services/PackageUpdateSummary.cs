namespace AlleNo.Server.Services;

/// <summary>
/// Flottenweite Auswertung fuer ein einzelnes verwaltetes Paket.
/// </summary>
public sealed record PackageUpdateSummary
{
    /// <summary>
    /// The counts are stored values, not derived from the lists; nothing here keeps OutdatedCount
    /// equal to OutdatedDeviceIds.Count.
    /// </summary>
    public required Guid PackageId { get; init; }
    public required string PackageName { get; init; }
    public string? Vendor { get; init; }
    public string? NewestVersion { get; init; }
    public Guid? NewestVersionId { get; init; }

    /// <summary>Muster fuer die Erkennung des Pakets; leer, wenn das Paket keine auswertbare Erkennung hat.</summary>
    public string? DetectionNamePattern { get; init; }
    /// <summary>
    /// Set separately from DetectionNamePattern; the record does not check that the two agree.
    /// </summary>
    public bool CanDetect { get; init; }

    /// <summary>Anzahl Geraete, auf denen das Paket als installiert gilt.</summary>
    public int InstalledCount { get; init; }

    /// <summary>Anzahl Geraete, deren installierte Version hinter der neuesten Version liegt.</summary>
    public int OutdatedCount { get; init; }

    /// <summary>Anzahl Geraete, bei denen die installierte Version nicht eindeutig bestimmt werden konnte.</summary>
    public int UnknownVersionCount { get; init; }

    /// <summary>Geraete-IDs der veralteten Geraete.</summary>
    public IReadOnlyList<Guid> OutdatedDeviceIds { get; init; } = [];

    /// <summary>Veraltete Geraete mit Name und aktuell installierter Version.</summary>
    public IReadOnlyList<OutdatedDeviceInfo> OutdatedDevices { get; init; } = [];
}

/// <summary>
/// InstalledVersion is nullable, so an outdated entry can carry no version text.
/// </summary>
public sealed record OutdatedDeviceInfo(Guid DeviceId, string Name, string? InstalledVersion);
