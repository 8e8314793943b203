/*
 * Reads a device's stored hardware and software inventory and replaces it when a new report
 * arrives. Hardware lists are stored as JSON strings and turned back into DTO lists when read,
 * with network adapters reduced to their IPv4 addresses. ApplyReportAsync deletes the device's
 * software rows, adds the reported ones, updates or creates its hardware row, and commits
 * everything in one transaction before publishing UI events. It then checks recent successful
 * uninstall jobs against the new software list and adds a one-time note to each job whose software
 * is still reported.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>Liefert die Hard-/Softwareinventur. Schreiben: <see cref="ApplyReportAsync"/>.</summary>
public sealed class InventoryService
{
    /// <summary>
    /// The same options are used for writing in ApplyReportAsync and for reading in Deserialize, so
    /// the stored JSON round-trips with web naming (camelCase, case-insensitive on read).
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = JsonSerializerOptions.Web;
    /// <summary>Zeitfenster, in dem erfolgreiche Deinstallationen gegen neue Inventare nachgeprüft werden.</summary>
    internal static readonly TimeSpan UninstallRecheckWindow = TimeSpan.FromHours(6);
    /// <summary>
    /// Used both as the prefix of the note text and as the StartsWith test for an existing note;
    /// changing the text means older notes are no longer recognised and jobs can be flagged again.
    /// </summary>
    internal const string StillDetectedMarker = "Software wird weiterhin erkannt";
    private readonly AlleNoDbContext _db;
    private readonly UiEventService _events;
    private readonly ILogger<InventoryService> _logger;

    public InventoryService(AlleNoDbContext db, UiEventService events, ILogger<InventoryService> logger)
    {
        _db = db; _events = events; _logger = logger;
    }

    public async Task<DeviceHardwareView?> GetHardwareAsync(Guid deviceId)
    {
        // Returns null when the device has no hardware row yet, for example before its first
        // report.
        var h = await _db.HardwareInventories.AsNoTracking().FirstOrDefaultAsync(x => x.DeviceId == deviceId);
        if (h is null) return null;
        return new DeviceHardwareView
        {
            Manufacturer = h.Manufacturer,
            Model = h.Model,
            BiosVersion = h.BiosVersion,
            CpuName = h.CpuName,
            CpuCores = h.CpuCores,
            CpuLogicalProcessors = h.CpuLogicalProcessors,
            RamTotalMb = h.RamTotalMb,
            OsInstallDateUtc = h.OsInstallDateUtc,
            LastBootUtc = h.LastBootUtc,
            CollectedAtUtc = h.CollectedAtUtc,
            RamModules = Deserialize<RamModuleDto>(h.RamModulesJson),
            PhysicalDisks = Deserialize<PhysicalDiskDto>(h.DisksJson),
            Volumes = Deserialize<VolumeDto>(h.VolumesJson),
            // Nur IPv4-Adressen anzeigen; Adapter ohne IPv4-Adresse entfallen.
            Nics = Deserialize<NicDto>(h.NicsJson)
                .Select(n => n with { IpAddresses = OnlyIpv4(n.IpAddresses) })
                .Where(n => n.IpAddresses.Count > 0)
                .ToList()
        };
    }

    private static IReadOnlyList<string> OnlyIpv4(IReadOnlyList<string> addresses)
    {
        var list = new List<string>();
        list.AddRange(addresses.Where(a => IPAddress.TryParse(a, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork));
        return list;
    }

    /// <summary>
    /// An unknown device or one without any reports gives an empty list, not null.
    /// </summary>
    public async Task<IReadOnlyList<SoftwareInventoryItem>> GetSoftwareAsync(Guid deviceId) =>
        await _db.SoftwareInventoryItems.AsNoTracking().Where(s => s.DeviceId == deviceId)
            .OrderBy(s => s.DisplayName).ToListAsync();

    /// <summary>
    /// A null or blank column, a malformed document and a JSON null literal all give an empty list,
    /// so one damaged column shows as empty instead of failing the whole hardware view.
    /// </summary>
    private static IReadOnlyList<T> Deserialize<T>(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<T>();
        try { return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>(); }
        catch (JsonException) { return Array.Empty<T>(); }
    }

    /// <summary>Übernimmt einen Inventory-Report (Reset-&-Rebuild). False: Gerät nicht gefunden.</summary>
    public async Task<bool> ApplyReportAsync(Guid deviceId, InventoryReport report)
    {
        // The hardware row is loaded together with the device so it is tracked and can be updated
        // in place instead of being inserted a second time.
        var device = await _db.Devices.Include(d => d.HardwareInventory)
            .FirstOrDefaultAsync(d => d.Id == deviceId);
        if (device is null) return false;

        // One timestamp is shared by every software row and the hardware row of this report.
        var now = DateTime.UtcNow;
        // ExecuteDeleteAsync runs at once, outside SaveChanges; the transaction ties that delete
        // to the later inserts, so a failing save does not leave the device with no software rows.
        await using var transaction = await _db.Database.BeginTransactionAsync();

        await _db.SoftwareInventoryItems.Where(s => s.DeviceId == deviceId).ExecuteDeleteAsync();
        foreach (var item in report.Software)
        {
            _db.SoftwareInventoryItems.Add(new SoftwareInventoryItem
            {
                DeviceId = deviceId, DisplayName = item.DisplayName, DisplayVersion = item.DisplayVersion,
                Publisher = item.Publisher, ProductCode = item.ProductCode,
                QuietUninstallString = item.QuietUninstallString, InstallDate = item.InstallDate,
                EstimatedSizeKb = item.EstimatedSizeKb, RegistryHive = item.RegistryHive, CollectedAtUtc = now
            });
        }

        var hw = device.HardwareInventory;
        if (hw is null)
        {
            // First report for this device: the new row is added and then filled like an existing
            // one.
            hw = new HardwareInventory { DeviceId = deviceId };
            _db.HardwareInventories.Add(hw);
        }

        var h = report.Hardware;
        hw.Manufacturer = h.Manufacturer; hw.Model = h.Model; hw.BiosVersion = h.BiosVersion;
        hw.CpuName = h.CpuName; hw.CpuCores = h.CpuCores; hw.CpuLogicalProcessors = h.CpuLogicalProcessors;
        hw.RamTotalMb = h.RamTotalMb;
        // The lists are stored as JSON text; GetHardwareAsync reads them back through Deserialize
        // with the same options.
        hw.RamModulesJson = JsonSerializer.Serialize(h.RamModules, JsonOptions);
        hw.DisksJson = JsonSerializer.Serialize(h.PhysicalDisks, JsonOptions);
        hw.VolumesJson = JsonSerializer.Serialize(h.Volumes, JsonOptions);
        hw.NicsJson = JsonSerializer.Serialize(h.Nics, JsonOptions);
        hw.OsInstallDateUtc = h.OsInstallDateUtc;
        hw.LastBootUtc = h.LastBootUtc;
        hw.CollectedAtUtc = now;

        // A blank serial number in the report keeps the one already stored.
        if (!string.IsNullOrWhiteSpace(h.SerialNumber)) device.SerialNumber = h.SerialNumber;
        device.LastInventoryHash = report.InventoryHash;

        await _db.SaveChangesAsync();
        await transaction.CommitAsync();

        // Events are published only after the commit, so listeners that query the database see the
        // new data.
        _events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, deviceId));
        _events.Publish(new UiEvent(UiEventType.InventoryUpdated, deviceId));
        _logger.LogInformation("Inventar für Gerät {Hostname} ({DeviceId}) übernommen: {SoftwareCount} Softwareeinträge.",
            device.Hostname, deviceId, report.Software.Count);

        // Nachprüfung: enthält das neue Inventar Software, deren Deinstallation kürzlich als erfolgreich gemeldet
        // wurde, erhält der Job einen Hinweis in seiner Historie.
        await FlagStillDetectedUninstallsAsync(deviceId, report);

        return true;
    }

    /// <summary>
    /// Sucht die erfolgreichen Deinstallations-Jobs des Geräts im Nachprüfung-Zeitfenster und hängt an jeden,
    /// dessen Software im soeben eingegangenen Inventar noch vorhanden ist, einen Hinweis an die Jobhistorie
    /// (höchstens einmal pro Job).
    /// </summary>
    private async Task FlagStillDetectedUninstallsAsync(Guid deviceId, InventoryReport report)
    {
        // Example: for a report processed at 14:00 UTC, only jobs finished after 08:00 UTC are
        // checked.
        var cutoff = DateTime.UtcNow - UninstallRecheckWindow;
        // PackageVersion is included because its PackageId is read below; the PackageVersionId
        // filter keeps jobs without a version out of the loop.
        var candidates = await _db.DeploymentJobs.Include(j => j.PackageVersion)
            .Where(j => j.DeviceId == deviceId && j.Action == JobAction.Uninstall
                && (j.Status == JobStatus.Succeeded || j.Status == JobStatus.SucceededRebootRequired)
                && j.FinishedAtUtc != null && j.FinishedAtUtc > cutoff
                && j.PackageVersionId != null)
            .ToListAsync();
        if (candidates.Count == 0) return;

        // Distinct ensures that several jobs for the same package load its detection data only
        // once.
        var packageIds = candidates.Select(j => j.PackageVersion.PackageId).Distinct().ToList();
        // Erkennung über die MSI-Produktcodes aller Paketversionen und das Namensmuster des Pakets;
        // der Abgleich mit dem gemeldeten Inventar erfolgt nach dem Laden in C#.
        var probes = await _db.Packages.AsNoTracking().Where(p => packageIds.Contains(p.Id))
            .Select(p => new
            {
                p.Id,
                p.DetectionNamePattern,
                Codes = p.Versions.Where(v => v.MsiProductCode != null).Select(v => v.MsiProductCode).ToList()
            }).ToDictionaryAsync(p => p.Id);

        var flagged = new List<Guid>();
        foreach (var job in candidates)
        {
            // A job whose package returned no row is skipped.
            if (!probes.TryGetValue(job.PackageVersion.PackageId, out var probe)) continue;
            // The software counts as still present if any reported item matches any MSI product
            // code of any version of the package, or if its display name matches the package's
            // name pattern.
            var lingering = report.Software.Any(item =>
                probe.Codes.Any(code => SoftwareMatcher.ProductCodeMatches(code, item.ProductCode))
                || SoftwareMatcher.NameMatches(item.DisplayName, probe.DetectionNamePattern));
            if (!lingering) continue;

            // This per-job query makes the note appear at most once, even when later reports in
            // the window still list the software.
            var alreadyFlagged = await _db.JobHistoryEntries.AnyAsync(h =>
                h.JobId == job.Id && h.Message != null && h.Message.StartsWith(StillDetectedMarker));
            if (alreadyFlagged) continue;

            // Old and new status are equal because the note records a finding without changing the
            // job's status.
            _db.JobHistoryEntries.Add(new JobHistoryEntry
            {
                JobId = job.Id, TimestampUtc = DateTime.UtcNow,
                OldStatus = job.Status, NewStatus = job.Status,
                Message = $"{StillDetectedMarker} — das neue Inventar dieses PCs enthält die Software noch. " +
                          "Bitte manuell prüfen (Neustart ausstehend? Deinstallation nur teilweise?).",
                Source = "Server"
            });
            flagged.Add(job.Id);
        }

        if (flagged.Count > 0)
        {
            // All notes are saved in one call; this happens after the inventory transaction has
            // committed, so the new inventory stays saved even if this step throws.
            await _db.SaveChangesAsync();
            // One JobUpdated event is published per flagged job, carrying both the device and the
            // job id.
            foreach (var jobId in flagged) _events.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, jobId));
            _logger.LogWarning("Nachprüfung: {Count} Deinstallation(en) auf Gerät {DeviceId} melden Erfolg, " +
                               "die Software wird aber weiterhin erkannt.", flagged.Count, deviceId);
        }
    }
}
