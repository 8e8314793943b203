namespace AlleNo.Server.Services;

/// <summary>Zustand eines Pakets auf einem PC laut letzter Inventur.</summary>
public enum InstallState
{
    NotInstalled,
    UpdateAvailable,
    UpToDate,
    NewerThanPackage,
    InstalledUnknownVersion,
}
