using System.Net.WebSockets;
using AlleNo.Shared.Dtos;

namespace AlleNo.Server.Remote;

/// <summary>
/// Eine laufende Fernwartungs-Sitzung — der Raum, in dem sich Admin-Browser und Helfer-Agent treffen.
/// </summary>
internal sealed class RemoteSession
{
    /// <summary>Id der Sitzung; Teil der Beitritts-Adresse /api/remote/{sessionId}.</summary>
    public required Guid Id { get; init; }

    /// <summary>Das Gerät — gehört zur Firma des Admins, die beim Anfordern geprüft wurde.</summary>
    public required Guid DeviceId { get; init; }

    /// <summary>SHA256-Hash des Beitritt-Geheimnisses (Hex). Das Geheimnis selbst verlässt den Server nur über den bestehenden Geräte-Kanal.</summary>
    public required string SecretHash { get; init; }

    /// <summary>
    /// Start of the join timeout: while no helper socket has ever been set, Authorize and FindStale
    /// measure AgentJoinTimeout from this value, not from LastActivityUtc.
    /// </summary>
    public required DateTime CreatedAtUtc { get; init; }

    /// <summary>Name des Admins, der einen Helfer angefordert hat — für die Anzeige beim Nutzer.</summary>
    public required string AdminUserName { get; init; }

    /// <summary>
    /// Muss der Nutzer am Gerät der Sitzung zustimmen, bevor der Helfer beitritt?
    /// </summary>
    public bool RequireConsent { get; init; }

    /// <summary>Ansehen oder Steuern; im Ansehen-Modus verwirft das Relais jede Eingabe des Browsers.</summary>
    public RemoteSessionMode Mode { get; init; }

    /// <summary>Nutzer-Entscheidung. Null = noch offen.</summary>
    public RemoteConsentOutcome? ConsentOutcome { get; set; }

    /// <summary>WebSocket des Helfer-Agenten, sobald verbunden.</summary>
    public WebSocket? AgentSocket { get; set; }

    /// <summary>Zeiger auf den zum Admin-Browser gehörenden Relay-Pumpen-Callback.</summary>
    public Func<ReadOnlyMemory<byte>, Task>? OnFrameAsync { get; set; }

    /// <summary>Zuletzt vom Helfer gemeldete Bildschirmmaße.</summary>
    public RemoteScreenInfo? ScreenInfo { get; set; }

    /// <summary>Zeitstempel der letzten Aktivität (Frame) — Basis für den Idle-Timeout.</summary>
    public DateTime LastActivityUtc { get; set; }

    /// <summary>
    /// True only while the socket reports Open; a closed or aborted socket gives false, so a
    /// session whose helper dropped counts as pending again and can be joined anew.
    /// </summary>
    public bool AgentConnected => AgentSocket?.State == WebSocketState.Open;

    /// <summary>Id des zugehörigen RemoteSessionLog-Eintrags (null = nicht geloggt).</summary>
    public Guid? LogId { get; set; }

    /// <summary>Hat der Helfer sich jemals mit dieser Sitzung verbunden — bleibt true, auch wenn die Verbindung wieder geht.</summary>
    public bool EverConnected { get; set; }

    /// <summary>
    /// Beitritts-Geheimnis zur Auslieferung an den Helfer-Agenten beim Poll des Geräts.
    /// Nach erfolgreichem Beitritt wird der Wert gelöscht.
    /// </summary>
    public string? PendingSecret { get; set; }

    /// <summary>Zeitpunkt der letzten Zustellung des Geheimnisses an den Helfer-Agenten. Null = seit Erstellung noch nie.</summary>
    public DateTime? SecretDeliveredAtUtc { get; set; }

    /// <summary>Gesetzt, wenn die Sitzung bereits beendet ist.</summary>
    public bool Ended { get; set; }
}
