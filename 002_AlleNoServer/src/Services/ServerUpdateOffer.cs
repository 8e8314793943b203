/*
 * Immutable records that describe an offered server version with its change entries, and the
 * update-check state that may hold such an offer beside the installed version, last check time and
 * last error.
 */
namespace AlleNo.Server.Services;

/// <summary>
/// Angebot einer Server-Version aus der öffentlichen Update-Datei.
/// </summary>
public sealed record ServerUpdateOffer(
    string Version,
    DateOnly? ReleaseDate,
    string DownloadPageUrl,
    string ServerMsiUrl,
    IReadOnlyList<ServerUpdateChange> Changes);

public sealed record ServerUpdateChange(string Version, string Title, string Text);

public sealed record ServerUpdateState(
    bool Enabled,
    string InstalledVersion,
    ServerUpdateOffer? Offer,
    DateTime? LastCheckUtc,
    string? LastError);
