namespace AlleNo.Agent.Infrastructure;

/// <summary>Ergebnis eines Paket-Downloads aus Sicht des Servers.</summary>
public enum DownloadApiOutcome
{
    Downloaded,
    Forbidden,
    NotFound,
    Unauthorized,
}
