/*
 * Stores each device's Windows Update report as one status row plus a fully replaced set of
 * pending-item rows. It also reads that data back for a single device, for a fleet summary and for
 * a sorted overview list. ApplyReportAsync deletes the device's old pending items, upserts the
 * status row with counts derived from the report, adds the new items, saves, and then publishes a
 * WindowsUpdateChanged UI event. Incoming strings pass through Clip, which trims them, turns blank
 * values into null and cuts them to fixed lengths. The summary and overview consider only Active
 * devices, while GetStatusAsync looks up any device id.
 */
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Shared.Dtos;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Verarbeitet die vom Agent gemeldeten Windows-Update-Berichte. Pro
/// Gerät gibt es höchstens einen Zustand ("Last report wins") sowie — 1:n —
/// die Liste der offenen Updates.
/// </summary>
public sealed class WindowsUpdateService
{
    private readonly AlleNoDbContext _db;
    private readonly UiEventService _events;

    /// <summary>
    /// Character caps that Clip applies before storing; MaxSeverity also caps ServiceStatus.
    /// </summary>
    private const int MaxTitle = 300;
    private const int MaxKb = 40;
    private const int MaxSeverity = 40;
    private const int MaxError = 400;
    private const int MaxWsus = 300;

    public WindowsUpdateService(AlleNoDbContext db, UiEventService events)
    {
        _db = db;
        _events = events;
    }

    /// <summary>
    /// Persistiert einen Windows-Update-Bericht. Überlange Felder werden
    /// gekappt, damit ein fehlerhafter Agent die Ingestion nicht platzen lässt.
    /// </summary>
    public async Task ApplyReportAsync(Guid deviceId, WindowsUpdateReport report)
    {
        // Reports for an unknown device id are dropped without an error and without an event.
        var exists = await _db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == deviceId);
        if (exists is null) return;

        // Liste der offenen Updates des Geräts ersetzen.
        await _db.WindowsUpdatePendingItems
            .Where(i => i.DeviceId == deviceId)
            .ExecuteDeleteAsync();

        // A null Pending list is treated as empty, so the device ends up with no pending items and
        // all counts at zero.
        var pending = report.Pending ?? Array.Empty<PendingUpdateDto>();
        var securityCount = pending.Count(p => p.IsSecurity);
        // Severity is matched case-insensitively, so "critical" counts and a null Severity does
        // not; both counts come from the raw report, before any clipping.
        var criticalCount = pending.Count(p => string.Equals(p.Severity, "Critical", StringComparison.OrdinalIgnoreCase));

        // Tracked lookup, so the assignments below update the existing row on save; a new row is
        // added only on the device's first report.
        var entity = await _db.WindowsUpdateStatuses.FirstOrDefaultAsync(s => s.DeviceId == deviceId);
        if (entity is null)
        {
            entity = new WindowsUpdateStatus { DeviceId = deviceId };
            _db.WindowsUpdateStatuses.Add(entity);
        }

        // An unset timestamp (the DateTime default) is replaced by the server's current UTC time.
        entity.ScannedAtUtc = report.ScannedAtUtc == default ? DateTime.UtcNow : report.ScannedAtUtc;
        entity.ScanSucceeded = report.ScanSucceeded;
        entity.ScanError = Clip(report.ScanError, MaxError);
        entity.ServiceStatus = Clip(report.ServiceStatus, MaxSeverity);
        entity.ManagedByWsus = report.ManagedByWsus;
        entity.WsusServer = Clip(report.WsusServer, MaxWsus);
        entity.RebootPending = report.RebootPending;
        entity.LastInstallUtc = report.LastInstallUtc;
        entity.PendingCount = pending.Count;
        entity.SecurityCount = securityCount;
        entity.CriticalCount = criticalCount;

        // Every report entry becomes a new row; a blank title falls back to a placeholder, and a
        // negative size such as -5 is stored as 0.
        foreach (var p in pending)
        {
            _db.WindowsUpdatePendingItems.Add(new WindowsUpdatePendingItem
            {
                DeviceId = deviceId,
                Title = Clip(p.Title, MaxTitle) ?? "(ohne Titel)",
                Kb = Clip(p.Kb, MaxKb),
                Severity = Clip(p.Severity, MaxSeverity),
                IsSecurity = p.IsSecurity,
                SizeBytes = p.SizeBytes < 0 ? 0 : p.SizeBytes,
            });
        }

        // Writes the status upsert and the new items in one save; the earlier delete already ran
        // as its own statement when ExecuteDeleteAsync was awaited.
        await _db.SaveChangesAsync();
        // Raised only after the save has completed.
        _events.Publish(new UiEvent(UiEventType.WindowsUpdateChanged, deviceId));
    }

    /// <summary>Aktueller Update-Zustand inkl. offener Updates (null wenn noch nie gemeldet).</summary>
    public async Task<WindowsUpdateStatus?> GetStatusAsync(Guid deviceId) =>
        await _db.WindowsUpdateStatuses
            .AsNoTracking()
            .Include(s => s.PendingItems)
            .FirstOrDefaultAsync(s => s.DeviceId == deviceId);

    /// <summary>Flotten-Aggregat für das Kennzahlen-Band.</summary>
    public async Task<WindowsUpdateSummary> GetSummaryAsync()
    {
        // Deferred query used as a subquery, so the total counts only active devices that have
        // reported at least once.
        var active = _db.Devices.Where(d => d.Status == DeviceStatus.Active).Select(d => d.Id);
        var query = _db.WindowsUpdateStatuses.Where(s => active.Contains(s.DeviceId));
        // Each CountAsync is a separate database query.
        var withSecurity = await query.CountAsync(s => s.SecurityCount > 0);
        var withReboot = await query.CountAsync(s => s.RebootPending);
        var total = await query.CountAsync();
        return new WindowsUpdateSummary(withSecurity, withReboot, total);
    }

    /// <summary>Geräteliste für die /updates-Übersicht, nach Handlungsbedarf sortiert.</summary>
    public async Task<IReadOnlyList<WindowsUpdateOverviewRow>> GetOverviewAsync()
    {
        // Active devices without a report still get a row, with the reported flag false and zero
        // counts; the name falls back to Hostname when DisplayName is null or empty.
        var devices = await _db.Devices.AsNoTracking()
            .Where(d => d.Status == DeviceStatus.Active)
            .Select(d => new WindowsUpdateOverviewRow(
                d.Id, d.DisplayName != null && d.DisplayName != "" ? d.DisplayName : d.Hostname, d.Owner,
                d.WindowsUpdateStatus != null,
                d.WindowsUpdateStatus != null && d.WindowsUpdateStatus.ScanSucceeded,
                d.WindowsUpdateStatus != null ? d.WindowsUpdateStatus.ScannedAtUtc : null,
                d.WindowsUpdateStatus != null ? d.WindowsUpdateStatus.PendingCount : 0,
                d.WindowsUpdateStatus != null ? d.WindowsUpdateStatus.SecurityCount : 0,
                d.WindowsUpdateStatus != null ? d.WindowsUpdateStatus.CriticalCount : 0,
                d.WindowsUpdateStatus != null && d.WindowsUpdateStatus.RebootPending,
                d.WindowsUpdateStatus != null && d.WindowsUpdateStatus.ManagedByWsus,
                d.WindowsUpdateStatus != null ? d.WindowsUpdateStatus.ServiceStatus : null))
            .ToListAsync();

        // Sorted in memory after ToListAsync, using a .NET StringComparer; for example, a device
        // with 1 security update ranks above one with 0 security and 12 pending, and ties fall
        // back to the case-insensitive name.
        return devices
            .OrderByDescending(r => r.SecurityCount)
            .ThenByDescending(r => r.PendingCount)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string? Clip(string? value, int max)
    {
        // Null, empty and whitespace-only input all become null, which lets callers supply
        // defaults with ??.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // Trims first, then cuts: "  KB123  " with max 40 becomes "KB123", and a 500-character
        // error keeps its first 400.
        return trimmed.Length > max ? trimmed[..max] : trimmed;
    }
}
