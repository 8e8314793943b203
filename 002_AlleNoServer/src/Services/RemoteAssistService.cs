using Microsoft.EntityFrameworkCore;

using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Remote;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;

/// <summary>
/// Fernsitzungs-Orchestrierung: startet eine Sitzung (legt das Log an, gibt den
/// Einmal-Code zur Auslieferung an den Agenten frei) und beendet sie (schreibt das Log
/// zu).
/// </summary>
public sealed class RemoteAssistService(
    AlleNoDbContext db,
    RemoteSessionRegistry registry,
    SettingsService settings,
    ILogger<RemoteAssistService> logger)
{
    /// <summary>
    /// Startet eine Fernsitzung.
    /// </summary>
    public async Task<RemoteStartResult> StartAsync(Guid deviceId, string adminUserName, string? adminIp, RemoteSessionMode mode)
    {
        // Ordering of the checks sets which message the admin sees; a missing PC is reported
        // before any status, feature or version problem.
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == deviceId);
        if (device is null)
        {
            return new RemoteStartResult(false, Guid.Empty, Guid.Empty, "Dieser PC existiert nicht (mehr).");
        }

        if (device.Status != DeviceStatus.Active)
        {
            return new RemoteStartResult(false, Guid.Empty, Guid.Empty, "Dieser PC ist nicht freigegeben oder stillgelegt.");
        }

        // Only a PC whose agent reports the remote feature can take part; the device status alone
        // is not enough.
        if (!DeviceService.SupportsFeature(device.SupportedFeaturesCsv, AgentFeature.Remote))
        {
            return new RemoteStartResult(false, Guid.Empty, Guid.Empty,
                "Der Agent auf diesem PC meldet keine Fernwartungs-Unterstützung (Agent-Update auf Version 0.9.0 oder neuer nötig).");
        }

        // „Nur mit Rückfrage“: der Agent muss die Rückfrage selbst anzeigen. Ein älterer
        // Agent kann die Frage noch nicht stellen: dann kommt die Sitzung gar nicht erst
        // zustande.
        if (device.RequireRemoteConsent && !AgentSupportsConsent(device.AgentVersion))
        {
            return new RemoteStartResult(false, Guid.Empty, Guid.Empty,
                $"Für diesen PC ist „Fernwartung nur mit Zustimmung“ eingestellt, aber der Agent (Version {device.AgentVersion ?? "unbekannt"}) " +
                "kann noch nicht fragen. Bitte den Agent auf 0.12.0 oder neuer aktualisieren — ohne Frage kein Zugriff.");
        }

        // At most one active session per PC in the registry; a second start is refused rather than
        // replacing the running one.
        if (registry.HasActiveSession(deviceId))
        {
            return new RemoteStartResult(false, Guid.Empty, Guid.Empty,
                "Auf diesem PC läuft bereits eine Fernwartungssitzung.");
        }

        var operatorName = await settings.GetRemoteOperatorNameAsync();
        // A configured operator name replaces the admin's account name, both toward the agent and
        // in the log; blank or whitespace falls back to the account name.
        var displayName = string.IsNullOrWhiteSpace(operatorName) ? adminUserName : operatorName;

        // The consent flag is fixed into the session at creation, so changing the PC setting later
        // does not affect a running session.
        var (sessionId, secret) = registry.Create(deviceId, displayName, device.RequireRemoteConsent, mode);

        // Den Code liefert die Relaisverbindung aus.
        registry.SetSecretForDelivery(sessionId, secret);

        var log = new RemoteSessionLog
        {
            Id = Guid.NewGuid(),
            DeviceId = deviceId,
            HostnameSnapshot = device.Hostname,
            OwnerSnapshot = device.Owner,
            AdminUserName = displayName,
            AdminIp = adminIp,
            SessionKind = RemoteSessionKind.RemoteAssist,
            Mode = mode,
            StartedAtUtc = DateTime.UtcNow,
        };
        // The log row is saved before its id is attached to the session, so EndAsync can only find
        // a log that already exists in the database.
        db.RemoteSessionLogs.Add(log);
        await db.SaveChangesAsync();
        registry.AttachLog(sessionId, log.Id);

        logger.LogInformation("Fernwartung auf {Hostname} von {Admin} angefragt (Sitzung {SessionId}).",
            device.Hostname, displayName, sessionId);

        return new RemoteStartResult(true, sessionId, log.Id, null);
    }

    /// <summary>
    /// Beendet eine Fernsitzung und schreibt das Log fertig. Wurde das Log bereits
    /// geschlossen, ist hier nichts mehr zu tun.
    /// </summary>
    public async Task EndAsync(Guid sessionId, RemoteSessionEndReason reason, string? note = null)
    {
        // Session details are read before registry.EndAsync runs, since the registry entry may no
        // longer hold them afterwards.
        var session = registry.Get(sessionId);
        var logId = session?.LogId;
        var connected = session?.EverConnected ?? false;
        var desktop = session?.ScreenInfo?.DesktopName;

        await registry.EndAsync(sessionId, reason.ToString());

        // A session without an attached log (unknown id, or ended before the log was saved) has
        // nothing to write back.
        if (logId is null)
        {
            return;
        }

        var log = await db.RemoteSessionLogs.FirstOrDefaultAsync(l => l.Id == logId.Value);
        // A log that already has an end time stays untouched, so a second end call cannot
        // overwrite the first reason or note.
        if (log is null || log.EndedAtUtc is not null)
        {
            return;
        }

        log.EndedAtUtc = DateTime.UtcNow;
        log.EndReason = reason;
        log.AgentConnected = connected;
        log.DesktopSnapshot = desktop;
        // An explicit note wins; without one, a session the agent never joined gets a standard
        // note and a connected one gets none.
        log.Note = note ?? (connected ? null : "Der PC hat sich nicht gemeldet.");

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Kann dieser Agent selbst um Zustimmung fragen? Das geht erst ab Version 0.12.0.
    /// </summary>
    internal static bool AgentSupportsConsent(string? agentVersion)
        => !string.IsNullOrWhiteSpace(agentVersion) && !AgentUpdateService.IsNewer("0.12.0", agentVersion);

    /// <summary>Jüngste Fernsitzungen über alle PCs.</summary>
    public Task<List<RemoteSessionLog>> GetLogAsync(int take = 200)
        => db.RemoteSessionLogs.AsNoTracking()
            .OrderByDescending(l => l.StartedAtUtc)
            .Take(Math.Clamp(take, 1, 1000))
            .ToListAsync();

    /// <summary>Jüngste Fernsitzungen zu einem einzelnen PC.</summary>
    public Task<List<RemoteSessionLog>> GetLogForDeviceAsync(Guid deviceId, int take = 50)
        => db.RemoteSessionLogs.AsNoTracking()
            .Where(l => l.DeviceId == deviceId)
            .OrderByDescending(l => l.StartedAtUtc)
            .Take(take)
            .ToListAsync();
}
