/*
 * Serves device data to the UI and applies the device side of agent check-ins. The read methods
 * load devices without change tracking and project them into list or detail DTOs. In those DTOs,
 * online state comes from the last-seen time and a threshold read from SettingsService, and stored
 * addresses are filtered down to IPv4. CheckinAsync and the approval, re-enrollment, retirement
 * and edit methods load tracked rows, change fields and save through the shared context. Every
 * DeviceStatusChanged event is published only after SaveChangesAsync has completed, so listeners
 * always see saved state.
 */
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>UI-facing operations on devices (list, detail, approval).</summary>
public sealed class DeviceService
{
    /// <summary>
    /// Shared context; the write methods load tracked entities from it, so their plain field
    /// assignments are persisted by SaveChangesAsync.
    /// </summary>
    private readonly AlleNoDbContext db;
    private readonly SettingsService settings;
    private readonly JobService jobs;
    private readonly UiEventService events;
    private readonly ILogger<DeviceService> logger;

    public DeviceService(AlleNoDbContext db, SettingsService settings, JobService jobs, UiEventService events, ILogger<DeviceService> logger)
    {
        this.db = db;
        this.settings = settings;
        this.jobs = jobs;
        this.events = events;
        this.logger = logger;
    }

    /// <summary>Liefert die Geräte nach Hostname sortiert; stillgelegte nur auf Wunsch.</summary>
    public async Task<IReadOnlyList<DeviceListItem>> GetDevicesAsync(bool includeRetired = false)
    {
        // No tracking because these rows are only projected into DTOs and never saved.
        var query = db.Devices.AsNoTracking();
        if (!includeRetired)
        {
            query = query.Where(d => d.Status != DeviceStatus.Retired);
        }

        var devices = await query.OrderBy(d => d.Hostname).ToListAsync();
        // Loads all BitLocker rows in one query, keyed by DeviceId, instead of one lookup per
        // device. ToDictionaryAsync throws if two rows share a DeviceId. Devices without a row get
        // null state and 0 percent below.
        var bitLocker = await db.BitLockerStatuses.AsNoTracking().ToDictionaryAsync(b => b.DeviceId);

        // Threshold and now are read once, so every item in the list is judged against the same
        // instant.
        var offlineThresholdSeconds = await settings.GetOfflineThresholdSecondsAsync();
        var now = DateTime.UtcNow;

        // The projection runs in memory after both queries, so IsOnline, OnlyIpv4 and
        // SupportsFeature execute in C#, not SQL. SupportsBitLocker holds when
        // VersionComparer.Compare of the agent version against 1.19.0 returns zero or more.
        return devices.Select(d => new DeviceListItem
        {
            Id = d.Id,
            // Sprechender Name hat Vorzug vor dem technischen Hostnamen; beide bleiben zusätzlich getrennt erhalten.
            Name = string.IsNullOrWhiteSpace(d.DisplayName) ? d.Hostname : d.DisplayName!,
            Hostname = d.Hostname,
            DisplayName = d.DisplayName,
            Owner = d.Owner,
            Kind = d.Kind,
            RequireRemoteConsent = d.RequireRemoteConsent,
            Status = d.Status,
            IsOnline = IsOnline(d.LastSeenUtc, now, offlineThresholdSeconds),
            LastSeenUtc = d.LastSeenUtc,
            EnrolledAtUtc = d.EnrolledAtUtc,
            // Nur IPv4: ältere Datensätze können aus dem Heartbeat-Peer eine IPv6-Adresse tragen.
            IpAddress = OnlyIpv4(d.IpAddress),
            OsName = d.OsName,
            AgentVersion = d.AgentVersion,
            PendingReboot = d.PendingReboot,
            ReEnrollRequestedAtUtc = d.ReEnrollRequestedAtUtc,
            ReEnrollWasOnline = d.ReEnrollWasOnline,
            Notes = d.Notes,
            AgentUpdateFailedVersion = d.AgentUpdateFailedVersion,
            LastLoggedOnUser = d.LastLoggedOnUser,
            SupportsRemote = SupportsFeature(d.SupportedFeaturesCsv, AgentFeature.Remote),
            BitLockerState = bitLocker.GetValueOrDefault(d.Id)?.SystemDriveState,
            BitLockerPercent = bitLocker.GetValueOrDefault(d.Id)?.SystemDrivePercent ?? 0,
            BitLockerSummary = bitLocker.GetValueOrDefault(d.Id)?.Summary,
            BitLockerReportedAtUtc = bitLocker.GetValueOrDefault(d.Id)?.ReportedAtUtc,
            SupportsBitLocker = VersionComparer.Compare(d.AgentVersion, "1.19.0") >= 0
        }).ToList();
    }

    public async Task<DeviceDetail?> GetDeviceAsync(Guid id)
    {
        // Returns null for an unknown id, and callers must handle that.
        var d = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == id);
        if (d == null)
        {
            return null;
        }

        var offlineThresholdSeconds = await settings.GetOfflineThresholdSecondsAsync();
        return new DeviceDetail
        {
            Id = d.Id,
            Name = string.IsNullOrWhiteSpace(d.DisplayName) ? d.Hostname : d.DisplayName!,
            Hostname = d.Hostname,
            DisplayName = d.DisplayName,
            Owner = d.Owner,
            Kind = d.Kind,
            RequireRemoteConsent = d.RequireRemoteConsent,
            MachineUuid = d.MachineUuid,
            SerialNumber = d.SerialNumber,
            Status = d.Status,
            IsOnline = IsOnline(d.LastSeenUtc, DateTime.UtcNow, offlineThresholdSeconds),
            SupportsRemote = SupportsFeature(d.SupportedFeaturesCsv, AgentFeature.Remote),
            SupportsWindowsUpdateInstall = JobService.DeviceSupportsAction(d.SupportedActionsCsv, JobAction.InstallWindowsUpdates),
            LastSeenUtc = d.LastSeenUtc,
            EnrolledAtUtc = d.EnrolledAtUtc,
            // Nur IPv4 (siehe Liste).
            IpAddress = OnlyIpv4(d.IpAddress),
            OsName = d.OsName,
            OsVersion = d.OsVersion,
            AgentVersion = d.AgentVersion,
            LastLoggedOnUser = d.LastLoggedOnUser,
            PendingReboot = d.PendingReboot,
            LastInventoryHash = d.LastInventoryHash,
            ReEnrollRequestedAtUtc = d.ReEnrollRequestedAtUtc,
            ReEnrollWasOnline = d.ReEnrollWasOnline,
            ReEnrollApprovedAtUtc = d.ReEnrollApprovedAtUtc,
            Notes = d.Notes
        };
    }

    /// <summary>
    /// Nimmt den Check-in eines Agents an: übernimmt die gemeldeten Gerätedaten und antwortet mit
    /// dem Inventar-Wunsch und, für freigegebene PCs, den auslieferbaren Aufträgen.
    /// </summary>
    public async Task<CheckinResponse> CheckinAsync(Guid deviceId, CheckinRequest request, string? peerAddress)
    {
        // FirstAsync throws when no device has this id, so the caller must pass an existing id.
        var device = await db.Devices.FirstAsync(d => d.Id == deviceId);
        var now = DateTime.UtcNow;
        // Online state is taken before LastSeenUtc is overwritten below. With a threshold of 120 s
        // and a last check-in 300 s ago, wasOnline is false, so changed becomes true even if no
        // reported value differs.
        var wasOnline = IsOnline(device.LastSeenUtc, now, await settings.GetOfflineThresholdSecondsAsync());
        // Lists are joined to match the stored CSV columns. A null list stays null, while an empty
        // list becomes an empty string, which differs from null and counts as a change.
        var supportedActions = request.SupportedActions is null ? null : string.Join(",", request.SupportedActions);
        var supportedFeatures = request.SupportedFeatures is null ? null : string.Join(",", request.SupportedFeatures);
        // Must be computed before the assignments below, which make every compared field equal to
        // the request.
        var changed = !wasOnline
            || device.Hostname != request.Hostname || device.AgentVersion != request.AgentVersion
            || device.LastLoggedOnUser != request.LastLoggedOnUser || device.PendingReboot != request.PendingReboot
            || device.OsName != request.OsName || device.OsVersion != request.OsVersion
            || device.AgentUpdateFailedVersion != request.AgentUpdateFailedVersion || device.IpAddress != peerAddress
            || device.SupportedActionsCsv != supportedActions || device.SupportedFeaturesCsv != supportedFeatures;

        device.Hostname = request.Hostname;
        device.AgentVersion = request.AgentVersion;
        device.LastLoggedOnUser = request.LastLoggedOnUser;
        device.PendingReboot = request.PendingReboot;
        device.OsName = request.OsName;
        device.OsVersion = request.OsVersion;
        device.AgentUpdateFailedVersion = request.AgentUpdateFailedVersion;
        // The peer address is stored as given; IPv6 values are only filtered when read back
        // through OnlyIpv4.
        device.IpAddress = peerAddress;
        device.SupportedActionsCsv = supportedActions;
        device.SupportedFeaturesCsv = supportedFeatures;
        // LastSeenUtc is refreshed on every check-in, so the save happens even when changed is
        // false.
        device.LastSeenUtc = now;
        await db.SaveChangesAsync();
        // The event fires only on a real difference or a return to online, so routine check-ins
        // stay silent for the UI.
        if (changed)
            events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, DeviceId: deviceId));

        // InventoryRequested compares the reported hash with LastInventoryHash, which this method
        // never updates. Jobs are fetched only for Active devices; any other status gets an empty
        // list.
        return new CheckinResponse
        {
            InventoryRequested = request.InventoryHash != device.LastInventoryHash,
            // Aufträge erst, wenn das Gerät freigegeben ist.
            Jobs = device.Status == DeviceStatus.Active ? await jobs.GetDeliverableJobsAsync(deviceId) : [],
        };
    }

    /// <summary>Gibt ein Gerät frei (PendingApproval → Active).</summary>
    public async Task<bool> ApproveDeviceAsync(Guid id)
    {
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
        // Only PendingApproval moves to Active. An unknown id or any other status returns false,
        // so a repeated approval changes nothing.
        if (device == null || device.Status != DeviceStatus.PendingApproval)
        {
            return false;
        }
        device.Status = DeviceStatus.Active;
        await db.SaveChangesAsync();
        events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, DeviceId: id));
        logger.LogInformation("Gerät {Hostname} ({DeviceId}) wurde freigegeben.", device.Hostname, id);
        return true;
    }

    /// <summary>Gibt eine angeforderte Neu-Anmeldung frei: beim nächsten Enroll-Versuch bekommt der Client ein neues Token.</summary>
    public async Task<bool> ApproveReEnrollAsync(Guid id)
    {
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
        // Requires a pending request. Only the approval time is set; the request timestamp stays
        // in place.
        if (device == null || !device.ReEnrollRequestedAtUtc.HasValue)
        {
            return false;
        }
        device.ReEnrollApprovedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, DeviceId: id));
        logger.LogInformation("Re-Enrollment für Gerät {Hostname} ({DeviceId}) bestätigt — neues Token beim nächsten Enroll-Versuch.", device.Hostname, id);
        return true;
    }

    /// <summary>Lehnt eine angeforderte Neu-Anmeldung ab (Anforderung wird verworfen).</summary>
    public async Task<bool> RejectReEnrollAsync(Guid id)
    {
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
        // Verworfen werden Anforderung und eine bereits erteilte Bestätigung.
        if (device == null || (device.ReEnrollRequestedAtUtc is null && device.ReEnrollApprovedAtUtc is null))
        {
            return false;
        }
        // All three re-enrollment fields are cleared together, so no leftover approval survives a
        // rejection.
        device.ReEnrollRequestedAtUtc = null;
        device.ReEnrollWasOnline = false;
        device.ReEnrollApprovedAtUtc = null;
        await db.SaveChangesAsync();
        events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, DeviceId: id));
        logger.LogInformation("Re-Enrollment für Gerät {Hostname} ({DeviceId}) abgelehnt.", device.Hostname, id);
        return true;
    }

    /// <summary>Legt ein Gerät still (Endstatus): offene Aufträge storniert, API-Token entzogen, Neu-Anmeldung verworfen.</summary>
    public async Task<bool> RetireDeviceAsync(Guid id)
    {
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
        // Retired is terminal: a second call for the same device returns false without touching
        // jobs or settings.
        if (device == null || device.Status == DeviceStatus.Retired)
        {
            return false;
        }

        // Open jobs are cancelled with this reason; the returned count is used only in the log
        // message below.
        var cancelled = await jobs.CancelOpenJobsForDeviceAsync(id, "Gerät stillgelegt");
        // The token hash is cleared in the same save as the Retired status and the reset
        // re-enrollment fields.
        device.ApiTokenHash = null;
        device.Status = DeviceStatus.Retired;
        device.ReEnrollRequestedAtUtc = null;
        device.ReEnrollWasOnline = false;
        device.ReEnrollApprovedAtUtc = null;
        await db.SaveChangesAsync();

        // Ein stillgelegter PC darf nicht länger als Test-PC für Agent-Updates eingestellt bleiben.
        if (await settings.GetAgentUpdateTestDeviceIdAsync() == id)
        {
            await settings.SetAgentUpdateTestDeviceIdAsync(null);
            logger.LogInformation("Der stillgelegte PC war als Test-PC für Agent-Updates eingestellt — die Einstellung wurde entfernt.");
        }

        // Published after the test-device setting is cleared, so the UI event follows both
        // changes.
        events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, DeviceId: id));
        logger.LogInformation("Gerät {Hostname} ({DeviceId}) stillgelegt; {CancelledCount} offene(r) Auftrag/Aufträge storniert.", device.Hostname, id, cancelled);
        return true;
    }

    /// <summary>Aktualisiert Anzeigename, Eigentümer, Notizen und optional Gerätetyp und Remote-Zustimmungspflicht eines Geräts.</summary>
    public async Task<bool> UpdateDeviceAsync(Guid id, string? displayName, string? owner, string? notes, DeviceKind? kind = null, bool? requireRemoteConsent = null)
    {
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == id);
        if (device == null)
        {
            return false;
        }
        // The three text fields are always overwritten, so null or whitespace clears them; e.g. "
        // Lab PC " becomes "Lab PC". Kind and consent change only when a value is passed.
        device.DisplayName = Normalize(displayName);
        device.Owner = Normalize(owner);
        device.Notes = Normalize(notes);
        if (kind.HasValue)
        {
            device.Kind = kind.Value;
        }
        if (requireRemoteConsent.HasValue)
        {
            device.RequireRemoteConsent = requireRemoteConsent.Value;
        }
        await db.SaveChangesAsync();
        // Published even when none of the values actually differed.
        events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, DeviceId: id));
        return true;
    }

    /// <summary>
    /// A device never seen is offline. The comparison is strict: with a threshold of 120, a device
    /// seen 119.9 s ago is online, and one seen exactly 120 s ago is offline. A last-seen time in
    /// the future gives a negative span and counts as online.
    /// </summary>
    private static bool IsOnline(DateTime? lastSeenUtc, DateTime nowUtc, int offlineThresholdSeconds)
        => lastSeenUtc.HasValue && (nowUtc - lastSeenUtc.Value).TotalSeconds < offlineThresholdSeconds;

    /// <summary>Enthält die kommagetrennte Feature-Liste das Feature? Groß-/Kleinschreibung wird ignoriert.</summary>
    internal static bool SupportsFeature(string? csv, AgentFeature feature)
        => !string.IsNullOrWhiteSpace(csv)
           && csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .Any(f => string.Equals(f, feature.ToString(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Liefert die Adresse nur, wenn sie eine IPv4-Adresse ist; IPv6-Peer-Adressen können aus dem Heartbeat in älteren Datensätzen liegen.</summary>
    internal static string? OnlyIpv4(string? address)
    {
        // Null, whitespace or text that does not parse as an address yields null.
        if (string.IsNullOrWhiteSpace(address) || !System.Net.IPAddress.TryParse(address, out var ip))
        {
            return null;
        }
        // Returns the parsed form, not the raw input, so equivalent spellings come out identical.
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return ip.ToString();
        }
        return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : null;
    }

    /// <summary>
    /// Whitespace-only or null becomes null and anything else is trimmed, so empty UI inputs are
    /// stored as null rather than as blanks.
    /// </summary>
    internal static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
