using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace AlleNo.Server.Remote;

/// <summary>
/// Hält alle laufenden Fernwartungs-Sitzungen — reiner In-Memory-Zustand, bewusst nicht persistiert:
/// Sitzungen sind kurzlebig und laufen spätestens nach <see cref="IdleTimeout"/> ohne Aktivität ab.
/// </summary>
public sealed class RemoteSessionRegistry
{
    private readonly ILogger<RemoteSessionRegistry> _logger;
    /// <summary>
    /// Concurrent map because polls, join attempts, EndAsync and the stale sweep can run in
    /// parallel; the session objects themselves carry no locks.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RemoteSession> _sessions = new();

    /// <summary>Wartezeit, bis der Helfer auf die Anforderung reagiert hat.</summary>
    public static readonly TimeSpan AgentJoinTimeout = TimeSpan.FromMinutes(2);

    /// <summary>Idle-Timeout, wenn keine Aktivität mehr stattfindet.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);

    /// <summary>Nach welcher Zeit das Beitritts-Geheimnis erneut zugestellt wird, wenn sich der Helfer nach der letzten Zustellung nicht verbunden hat.</summary>
    public static readonly TimeSpan SecretRedeliveryInterval = TimeSpan.FromSeconds(20);

    public RemoteSessionRegistry(ILogger<RemoteSessionRegistry> logger)
    {
        _logger = logger;
    }

    /// <summary>Legt eine neue Sitzung an. Liefert die Session-Id und das Klartext-Geheimnis (Hash im Arbeitsspeicher).</summary>
    internal (Guid SessionId, string Secret) Create(Guid deviceId, string adminUserName, bool requireConsent = false, RemoteSessionMode mode = RemoteSessionMode.View)
    {
        var id = Guid.NewGuid();
        // 32 random bytes become a 64-character uppercase hex string; only its SHA256 hash is kept
        // in the session.
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[id] = new RemoteSession
        {
            Id = id,
            DeviceId = deviceId,
            SecretHash = HashSecret(secret),
            CreatedAtUtc = DateTime.UtcNow,
            AdminUserName = adminUserName,
            RequireConsent = requireConsent,
            Mode = mode,
            LastActivityUtc = DateTime.UtcNow,
        };
        // Logs ids and the admin name only, never the secret.
        _logger.LogInformation("Fernwartung: Sitzung {SessionId} für Gerät {DeviceId} von {Admin} angefragt.", id, deviceId, adminUserName);
        return (id, secret);
    }

    internal RemoteSession? Get(Guid sessionId) => _sessions.TryGetValue(sessionId, out var session) ? session : null;

    /// <summary>Hinterlegt das Beitritt-Geheimnis zur Zustellung beim Polling des Geräts.</summary>
    internal void SetSecretForDelivery(Guid sessionId, string secret)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            session.PendingSecret = secret;
        }
    }

    /// <summary>Hinterlegt die Id des zugehörigen RemoteSessionLog-Eintrags.</summary>
    internal void AttachLog(Guid sessionId, Guid logId)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            session.LogId = logId;
        }
    }

    /// <summary>Liefert das ausstehende Beitritt-Geheimnis für ein Gerät, sofern es nicht gerade erst zugestellt wurde.</summary>
    public (Guid SessionId, string Secret, string AdminUserName, bool RequireConsent)? TakePendingHandshake(Guid deviceId)
    {
        var now = DateTime.UtcNow;
        // With several sessions for one device, whichever one the enumeration yields first is
        // used.
        var session = _sessions.Values.FirstOrDefault(s =>
            s.DeviceId == deviceId
            && s.PendingSecret is not null
            && !s.AgentConnected
            && (s.SecretDeliveredAtUtc is null || now - s.SecretDeliveredAtUtc.Value > SecretRedeliveryInterval));
        var secret = session?.PendingSecret;
        if (secret is null)
        {
            return null;
        }

        // A set delivery time here means the last delivery is older than SecretRedeliveryInterval
        // and the helper still has not connected.
        if (session!.SecretDeliveredAtUtc.HasValue)
        {
            _logger.LogInformation("Fernwartung: Sitzung {SessionId} — Helfer hat sich nach der letzten Zustellung nicht verbunden, Geheimnis wird erneut ausgeliefert.", session.Id);
        }

        // Marks the delivery so polls within the next 20 seconds get nothing; for example,
        // delivered at 10:00:00, the secret goes out again no earlier than 10:00:20.
        session.SecretDeliveredAtUtc = now;
        return (session.Id, secret, session.AdminUserName, session.RequireConsent);
    }

    /// <summary>Gibt es für dieses Gerät bereits irgendeine Sitzung (verbunden oder noch nicht)?</summary>
    public bool HasPendingOrActive(Guid deviceId) => _sessions.Values.Any(s => s.DeviceId == deviceId);

    /// <summary>
    /// Prüft einen Beitrittsversuch: Sitzung muss existieren, <paramref name="deviceIdFromToken"/> muss der Besitzer sein,
    /// und das Geheimnis muss passen.
    /// </summary>
    /// <returns>Die Sitzung bei Erfolg; sonst null.</returns>
    internal RemoteSession? Authorize(Guid sessionId, Guid deviceIdFromToken, string secret)
    {
        var session = Get(sessionId);
        if (session is null)
        {
            return null;
        }

        // Checked before the secret, so a token for another device never gets as far as the hash
        // comparison.
        if (session.DeviceId != deviceIdFromToken)
        {
            _logger.LogWarning("Fernwartung: Gerät {Device} wollte der Sitzung {SessionId} beitreten, die zu Gerät {Owner} gehört — abgewiesen.", deviceIdFromToken, sessionId, session.DeviceId);
            return null;
        }

        // Ein zweiter Beitritt zu einer bereits verbundenen Sitzung soll den laufenden Helfer NICHT verdrängen.
        if (session.AgentConnected)
        {
            _logger.LogInformation("Fernwartung: Zweiter Beitritt zur Sitzung {SessionId} abgewiesen — es ist bereits ein Helfer verbunden.", sessionId);
            return null;
        }

        // Ablaufen dürfen hier nur Sitzungen, die noch nie einen Helfer gesehen haben; eine bereits einmal
        // verbundene Sitzung darf unabhängig von der Gesamtdauer zurückkommen.
        if (DateTime.UtcNow - session.CreatedAtUtc > AgentJoinTimeout && session.AgentSocket is null)
        {
            _logger.LogInformation("Fernwartung: Sitzung {SessionId} war abgelaufen.", sessionId);
            // An expired session is removed right here instead of waiting for the next sweep.
            _sessions.TryRemove(sessionId, out _);
            return null;
        }

        // Both sides are hex SHA256 digests, so they always decode to 32 bytes and FixedTimeEquals
        // compares inputs of equal length.
        var expected = Convert.FromHexString(session.SecretHash);
        var candidate = Convert.FromHexString(HashSecret(secret));
        // Constant-time comparison, so the run time does not depend on how many leading bytes
        // match.
        if (!CryptographicOperations.FixedTimeEquals(expected, candidate))
        {
            return null;
        }

        // Einmal-Geheimnis: einmal verwendet, danach nicht mehr zustellbar.
        session.PendingSecret = null;
        // The stored hash stays in place, so the same secret passes Authorize again once the
        // helper has disconnected.
        return session;
    }

    /// <summary>Beendet die Sitzung: schließt die Helfer-Verbindung und räumt die Registry auf.</summary>
    internal async Task EndAsync(Guid sessionId, string reason)
    {
        // TryRemove makes ending idempotent: only the first of several concurrent calls closes the
        // socket and logs.
        if (!_sessions.TryRemove(sessionId, out var session))
        {
            return;
        }

        session.Ended = true;
        // Clears the browser relay callback so later frames are not pushed into a session that has
        // already ended.
        session.OnFrameAsync = null;
        if (session.AgentSocket is { State: WebSocketState.Open } agentSocket)
        {
            try
            {
                // CancellationToken.None: the close handshake is not cut short by the request that
                // triggered the end.
                await agentSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Gegenstelle hat die Verbindung bereits weggebrochen — egal, die Seite ist trotzdem aufgeräumt.
            }
        }

        // Logged even when the close failed or the socket was no longer open, because the session
        // has already left the registry.
        _logger.LogInformation("Fernwartung: Sitzung {SessionId} beendet ({Reason}).", sessionId, reason);
    }

    /// <summary>Die ausstehende Sitzung für dieses Gerät, falls noch kein Helfer-Agent verbunden ist.</summary>
    internal RemoteSession? PendingForDevice(Guid deviceId) => _sessions.Values.FirstOrDefault(s => s.DeviceId == deviceId && !s.AgentConnected);

    /// <summary>Ist für dieses Gerät gerade eine Fernwartungs-Sitzung aktiv, bei der ein Helfer-Agent verbunden ist?</summary>
    public bool HasActiveSession(Guid deviceId) => _sessions.Values.Any(s => s.DeviceId == deviceId && s.AgentConnected);

    /// <summary>Alle Sitzungen, bei denen mindestens einer der beiden Timeouts abgelaufen ist.</summary>
    internal IReadOnlyList<Guid> FindStale()
    {
        var now = DateTime.UtcNow;
        return _sessions.Values
            // Der Beitritts-Timeout gilt nur, solange noch nie ein Helfer verbunden war; sonst zählt nur der Idle-Timeout.
            .Where(s => (s.AgentSocket is null && now - s.CreatedAtUtc > AgentJoinTimeout)
                        || now - s.LastActivityUtc > IdleTimeout)
            .Select(s => s.Id)
            .ToList();
    }

    private static string HashSecret(string secret)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
    }
}
