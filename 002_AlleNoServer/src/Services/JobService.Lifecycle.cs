/*
 * Creates, delivers, fails, cancels, retries, deletes and lists deployment jobs, which are the
 * work items that device agents pick up. Each creation method filters the requested device ids
 * against the database and adds one job plus one history entry per target to the shared `_db`
 * context. It saves once and only then publishes a `JobUpdated` UI event per job. Status
 * transitions go through `ChangeStatus`. `CancelAsync` and `ForceCancelAsync` save first and then
 * call `AdvanceOwningPlanRunAsync`, so a plan run sees the finished state. `ApplyFailure` only
 * changes the tracked entity; its caller must save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlleNo.Server.Services;

/// <summary>
/// Zentrale Auftragslogik. Alle Statuswechsel laufen über ChangeStatus,
/// damit sie atomar in JobHistoryEntry protokolliert werden.
/// </summary>
public sealed partial class JobService
{
    /// <summary>
    /// Prüft, ob ein Gerät (SupportedActions-CSV vom Agenten) eine Aktion ausführen kann.
    /// Ohne Angabe greift <see cref="LegacySupportedActions"/>.
    /// </summary>
    internal static bool DeviceSupportsAction(string? supportedActionsCsv, JobAction action)
    {
        // An empty or whitespace-only CSV falls back to `LegacySupportedActions`. Otherwise the
        // CSV is split on commas with entries trimmed and empties dropped, so " Restart,
        // ShowMessage ,," yields "Restart" and "ShowMessage".
        var supported = string.IsNullOrWhiteSpace(supportedActionsCsv)
            ? LegacySupportedActions
            : supportedActionsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The enum name is compared ignoring case, so "restart" matches `JobAction.Restart`, while
        // a numeric entry such as "3" never matches.
        return supported.Contains(action.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Legt je Gerät einen Nachrichten-Auftrag an.
    /// Alle Aufträge erhalten dieselbe <c>BatchId</c>, damit der Administrator sie gemeinsam sieht.
    /// </summary>
    public async Task<MessageBatchResult> CreateMessageJobsAsync(IReadOnlyCollection<Guid> deviceIds, string title, string body)
    {
        // An empty selection is rejected before any database access.
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.", nameof(deviceIds));

        // A null title or body becomes empty and is then trimmed, so whitespace-only input fails
        // the checks below.
        title = (title ?? "").Trim();
        body = (body ?? "").Trim();
        if (title.Length == 0)
            throw new ArgumentException("Bitte eine Überschrift eingeben.", nameof(title));
        if (body.Length == 0)
            throw new ArgumentException("Bitte einen Nachrichtentext eingeben.", nameof(body));

        // Over-long text is cut to its first `MaxMessageTitleLength` or `MaxMessageBodyLength`
        // characters instead of being rejected; the cut happens after trimming.
        if (title.Length > MaxMessageTitleLength) title = title[..MaxMessageTitleLength];
        if (body.Length > MaxMessageBodyLength) body = body[..MaxMessageBodyLength];

        // Duplicates are removed so that a device selected twice gets one job and does not inflate
        // the skipped count in the result.
        var distinctIds = deviceIds.Distinct().ToList();
        // Only disabled and retired devices are excluded, so other non-active devices still
        // receive messages. Ids unknown to the database simply drop out.
        var targetIds = await _db.Devices
            .Where(d => distinctIds.Contains(d.Id) && d.Status != DeviceStatus.Disabled && d.Status != DeviceStatus.Retired)
            .Select(d => d.Id)
            .ToListAsync();

        // Zero targets throws, which means the call either creates at least one job or none at
        // all.
        if (targetIds.Count == 0)
            throw new InvalidOperationException("Keines der ausgewählten Geräte kann Nachrichten erhalten.");

        // All jobs of this call share one batch id and one creation timestamp.
        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(targetIds.Count);

        foreach (var deviceId in targetIds)
        {
            // With `MaxAttempts` at 1, the first failure in `ApplyFailure` gives attempt 1, which
            // is not below 1, so the job stays Failed instead of being requeued.
            var job = new DeploymentJob
            {
                BatchId = batchId,
                DeviceId = deviceId,
                Action = JobAction.ShowMessage,
                MessageTitle = title,
                MessageBody = body,
                Status = JobStatus.Pending,
                CreatedAtUtc = now,
                MaxAttempts = 1   // Nachrichten werden nicht automatisch wiederholt
            };
            _db.DeploymentJobs.Add(job);
            // A history entry with a null `OldStatus` marks the creation of the job. It reuses
            // `job.Id` as read after `Add`.
            _db.JobHistoryEntries.Add(new JobHistoryEntry
            {
                JobId = job.Id,
                TimestampUtc = now,
                OldStatus = null,
                NewStatus = JobStatus.Pending,
                Message = $"Nachricht angelegt: {title}",
                Source = SourceAdmin
            });
            createdJobIds.Add(job.Id);
        }

        // Jobs and history entries are persisted in one save. Events are published only
        // afterwards, so the UI never reloads a job that is not yet stored.
        await _db.SaveChangesAsync();

        foreach (var jobId in createdJobIds)
            _events.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        _logger.LogInformation("{Count} Nachricht(en) angelegt (Batch {BatchId}): {Title}",
            createdJobIds.Count, batchId, title);

        // The third value counts distinct requested ids that got no job, whether unknown, disabled
        // or retired. Example: 5 ids with one duplicate give 4 distinct ids; one of them is
        // retired, so the result is (batch, 3, 1).
        return new MessageBatchResult(batchId, createdJobIds.Count, distinctIds.Count - targetIds.Count);
    }

    /// <summary>
    /// Legt je Gerät einen Windows-Update-Auftrag an. Vor dem Anlegen wird geprüft, ob das Gerät
    /// beauftragbar ist: nicht aktive, per WSUS verwaltete, zu alte und bereits beauftragte Geräte
    /// erhalten keinen Auftrag.
    /// Das Ergebnis nennt übersprungene Geräte für das UI-Feedback an den Admin.
    /// </summary>
    public async Task<WuJobBatchResult> CreateWindowsUpdateJobsAsync(IReadOnlyCollection<Guid> deviceIds, WuUpdateSelection selection)
    {
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.");

        var distinctIds = deviceIds.Distinct().ToList();
        // The projection runs as one query. `HasOpenJob` is evaluated in the database as a
        // subquery over the four open statuses, for update jobs only.
        var devices = await _db.Devices
            .Where(d => distinctIds.Contains(d.Id))
            .Select(d => new
            {
                d.Id,
                d.Status,
                d.SupportedActionsCsv,
                ManagedByWsus = d.WindowsUpdateStatus != null && d.WindowsUpdateStatus.ManagedByWsus,
                HasOpenJob = _db.DeploymentJobs.Any(j => j.DeviceId == d.Id && j.Action == JobAction.InstallWindowsUpdates
                    && (j.Status == JobStatus.Pending || j.Status == JobStatus.Acknowledged
                        || j.Status == JobStatus.Downloading || j.Status == JobStatus.Installing))
            })
            .ToListAsync();

        var eligibleIds = new List<Guid>();
        int skippedInactive = 0, skippedWsus = 0, skippedOldAgent = 0, skippedAlreadyOpen = 0;
        // Ids missing from the database are not counted. Each device gets at most one reason, the
        // first check that fails.
        foreach (var d in devices)
        {
            // The checks run in a fixed order and only the first failing one counts. Example: an
            // inactive device that is also WSUS-managed adds only to `skippedInactive`.
            if (d.Status != DeviceStatus.Active)
            {
                skippedInactive++;
                continue;
            }

            if (d.ManagedByWsus)
            {
                skippedWsus++;
                continue;
            }

            // Agents that report no action list are judged against `LegacySupportedActions`
            // through `DeviceSupportsAction`.
            if (!DeviceSupportsAction(d.SupportedActionsCsv, JobAction.InstallWindowsUpdates))
            {
                skippedOldAgent++;
                continue;
            }

            // This keeps at most one open Windows Update job per device. Jobs created earlier in
            // the same call cannot collide, because ids were deduplicated.
            if (d.HasOpenJob)
            {
                skippedAlreadyOpen++;
                continue;
            }

            eligibleIds.Add(d.Id);
        }

        // Unlike the message and restart paths, zero eligible devices does not throw. The save
        // then has nothing to write and the result reports 0 created.
        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(eligibleIds.Count);

        foreach (var deviceId in eligibleIds)
        {
            // `MaxAttempts` is not set here, so the entity's default applies and `ApplyFailure`
            // may requeue these jobs with backoff.
            var job = new DeploymentJob
            {
                BatchId = batchId,
                DeviceId = deviceId,
                Action = JobAction.InstallWindowsUpdates,
                WuSelection = selection,
                Status = JobStatus.Pending,
                CreatedAtUtc = now
            };
            _db.DeploymentJobs.Add(job);
            _db.JobHistoryEntries.Add(new JobHistoryEntry
            {
                JobId = job.Id,
                TimestampUtc = now,
                OldStatus = null,
                NewStatus = JobStatus.Pending,
                Message = $"Windows-Update-Auftrag angelegt ({selection})",
                Source = SourceAdmin
            });
            createdJobIds.Add(job.Id);
        }

        await _db.SaveChangesAsync();

        foreach (var jobId in createdJobIds)
            _events.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        _logger.LogInformation("{Count} Windows-Update-Auftrag/Aufträge angelegt (Batch {BatchId}, Auswahl {Selection})",
            createdJobIds.Count, batchId, selection);

        // The batch id is not returned. The result carries only the created count and the four
        // skip counters.
        return new WuJobBatchResult(createdJobIds.Count, skippedInactive, skippedWsus, skippedOldAgent, skippedAlreadyOpen);
    }

    /// <summary>
    /// Legt je Gerät einen Neustart-Auftrag an (zeitgesteuert mit Vorlauf in Minuten).
    /// </summary>
    public async Task<Guid> CreateRestartJobsAsync(IReadOnlyCollection<Guid> deviceIds, int delayMinutes, string? message)
    {
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.", nameof(deviceIds));
        // The delay must exactly match one entry of `AllowedRestartDelays`; any other value,
        // negative ones included, throws with the allowed list in the message.
        if (Array.IndexOf(AllowedRestartDelays, delayMinutes) < 0)
            throw new ArgumentException($"Ungültiger Vorlauf ({delayMinutes} min) — erlaubt sind: {string.Join(", ", AllowedRestartDelays)} Minuten.", nameof(delayMinutes));

        // A blank message is stored as null rather than an empty string. A non-blank one is
        // trimmed and cut to the message body limit.
        message = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        // When `message` is null, the lifted comparison is false, so truncation is skipped.
        if (message?.Length > MaxMessageBodyLength) message = message[..MaxMessageBodyLength];

        var distinctIds = deviceIds.Distinct().ToList();
        // This uses the same filter as messages: everything except disabled and retired devices.
        var targetIds = await _db.Devices
            .Where(d => distinctIds.Contains(d.Id) && d.Status != DeviceStatus.Disabled && d.Status != DeviceStatus.Retired)
            .Select(d => d.Id)
            .ToListAsync();
        if (targetIds.Count == 0)
            throw new InvalidOperationException("Keines der ausgewählten Geräte kann Aufträge erhalten.");

        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(targetIds.Count);
        // The delay text goes into history and the log; 0 gives "sofort" and 15 gives "in 15 min".
        var delayText = delayMinutes == 0 ? "sofort" : $"in {delayMinutes} min";

        foreach (var deviceId in targetIds)
        {
            var job = new DeploymentJob
            {
                BatchId = batchId,
                DeviceId = deviceId,
                Action = JobAction.Restart,
                RestartDelayMinutes = delayMinutes,
                MessageBody = message,
                Status = JobStatus.Pending,
                CreatedAtUtc = now,
                MaxAttempts = 1
            };
            _db.DeploymentJobs.Add(job);
            _db.JobHistoryEntries.Add(new JobHistoryEntry
            {
                JobId = job.Id,
                TimestampUtc = now,
                OldStatus = null,
                NewStatus = JobStatus.Pending,
                Message = $"Neustart angelegt ({delayText})",
                Source = SourceAdmin
            });
            createdJobIds.Add(job.Id);
        }

        await _db.SaveChangesAsync();
        foreach (var jobId in createdJobIds)
            _events.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        _logger.LogInformation("{Count} Neustart-Auftrag/Aufträge angelegt (Batch {BatchId}, {Delay}).",
            createdJobIds.Count, batchId, delayText);
        // Only the batch id is returned, so devices that were filtered out are not reported to the
        // caller.
        return batchId;
    }

    /// <summary>
    /// Löscht Aufträge endgültig samt ihrer Übergangs-Historie. Aktive Aufträge werden
    /// nicht gelöscht (erst abbrechen) — Ziel ist ein aufgeräumtes Protokoll,
    /// keine Umgehung laufender Arbeit.
    /// </summary>
    /// <returns>Anzahl gelöschter Aufträge und eine Fehlermeldung, falls nichts gelöscht werden durfte.</returns>
    public async Task<(int Deleted, string? Error)> DeleteJobsAsync(IReadOnlyCollection<Guid> jobIds)
    {
        // An empty input returns (0, null) without touching the database.
        if (jobIds.Count == 0) return (0, null);

        // Ids that match no job are ignored and do not count as deleted.
        var jobs = await _db.DeploymentJobs.Where(j => jobIds.Contains(j.Id)).ToListAsync();
        // Deletion is all-or-nothing. Example: of 3 selected jobs, 1 is still Installing, so
        // nothing is deleted and the message names 1 job.
        var active = jobs.Where(j => !j.Status.IsTerminal()).ToList();
        if (active.Count > 0)
        {
            return (0, $"{active.Count} der gewählten Aufträge sind noch nicht abgeschlossen. " +
                       "Bitte zuerst abbrechen oder das Beenden erzwingen.");
        }

        var ids = jobs.Select(j => j.Id).ToList();
        // History rows are loaded and removed explicitly in the same save as their jobs, so no
        // history is left pointing to a deleted job.
        var history = await _db.JobHistoryEntries.Where(h => ids.Contains(h.JobId)).ToListAsync();
        _db.JobHistoryEntries.RemoveRange(history);
        _db.DeploymentJobs.RemoveRange(jobs);
        await _db.SaveChangesAsync();

        _logger.LogInformation("{Count} Auftrag/Aufträge gelöscht.", jobs.Count);
        // The event carries no job id because several jobs may have vanished; it only signals a
        // general refresh.
        _events.Publish(new UiEvent(UiEventType.JobUpdated));
        return (jobs.Count, null);
    }

    /// <summary>
    /// Löscht alle abgeschlossenen (abgeschlossen/fehlgeschlagen/abgebrochen) Aufträge.
    /// </summary>
    /// <returns>Anzahl gelöschter Aufträge.</returns>
    public async Task<int> DeleteAllFinishedJobsAsync()
    {
        // The five finished statuses are written out in the query, and all matching jobs and their
        // history are loaded into memory before removal.
        var jobs = await _db.DeploymentJobs.Where(j =>
            j.Status == JobStatus.Succeeded ||
            j.Status == JobStatus.SucceededRebootRequired ||
            j.Status == JobStatus.Failed ||
            j.Status == JobStatus.Cancelled ||
            j.Status == JobStatus.Expired
        ).ToListAsync();

        // With nothing finished, nothing is saved or published and 0 is returned.
        if (jobs.Count > 0)
        {
            var ids = jobs.Select(j => j.Id).ToList();
            var history = await _db.JobHistoryEntries.Where(h => ids.Contains(h.JobId)).ToListAsync();
            _db.JobHistoryEntries.RemoveRange(history);
            _db.DeploymentJobs.RemoveRange(jobs);
            await _db.SaveChangesAsync();

            _logger.LogInformation("{Count} abgeschlossene/fehlgeschlagene/abgebrochene Auftrag/Aufträge gelöscht.", jobs.Count);
            _events.Publish(new UiEvent(UiEventType.JobUpdated));
        }

        return jobs.Count;
    }

    /// <summary>
    /// Aufträge, deren Zeitfenster (NotBeforeUtc/NotAfterUtc) derzeit nicht greift,
    /// werden dem Agenten nicht angeboten.
    /// </summary>
    public async Task<IReadOnlyList<JobDto>> GetDeliverableJobsAsync(Guid deviceId)
    {
        // One timestamp is used for all window comparisons so that they agree with each other.
        var now = DateTime.UtcNow;
        // NotBeforeUtc and NextAttemptNotBeforeUtc are inclusive, NotAfterUtc is exclusive. Oldest
        // jobs come first. Jobs whose action the device's agent cannot run wait for its update.
        var jobs = await _db.DeploymentJobs
            .Include(j => j.Device)
            .Include(j => j.PackageVersion).ThenInclude(v => v!.Package)
            .Include(j => j.Script)
            .Where(j => j.DeviceId == deviceId
                     && j.Status == JobStatus.Pending
                     && (j.NotBeforeUtc == null || j.NotBeforeUtc <= now)
                     && (j.NotAfterUtc == null || j.NotAfterUtc > now)
                     && (j.NextAttemptNotBeforeUtc == null || j.NextAttemptNotBeforeUtc <= now))
            .OrderBy(j => j.CreatedAtUtc)
            .ToListAsync();

        // The sender name is read once and passed to every DTO.
        var sender = await _settings.GetMessageSenderNameAsync();
        // The action filter runs in memory after loading, because `DeviceSupportsAction` is a C#
        // method. Filtered jobs are left Pending and unchanged, and a missing device yields a null
        // CSV and thus the legacy list.
        return jobs.Where(j => DeviceSupportsAction(j.Device?.SupportedActionsCsv, j.Action))
            .Select(j => MapToDto(j, sender)).ToList();
    }

    /// <summary>Prüft, ob für ein Gerät noch aktive Aufträge vorliegen.</summary>
    public async Task<bool> HasActiveJobsAsync(Guid deviceId)
    {
        // "Active" here means the four open statuses Pending, Acknowledged, Downloading and
        // Installing, the same set used when cancelling open jobs.
        return await _db.DeploymentJobs
            .AnyAsync(j => j.DeviceId == deviceId &&
                (j.Status == JobStatus.Pending ||
                 j.Status == JobStatus.Acknowledged ||
                 j.Status == JobStatus.Downloading ||
                 j.Status == JobStatus.Installing));
    }

    /// <summary>
    /// Fehlerbehandlung für Agent-Meldungen: zählt den Versuch und reiht den Auftrag,
    /// solange Versuche übrig sind, mit Backoff neu ein.
    /// </summary>
    private void ApplyFailure(DeploymentJob job, JobStatusReport report, DateTime now)
    {
        // This changes only the tracked entity; the caller has to save. The error text and log
        // excerpt are cut to their maximum lengths.
        job.ExitCode = report.ExitCode;
        job.ErrorMessage = Truncate(report.ErrorMessage, MaxErrorMessageLength);
        job.LogExcerpt = Truncate(report.LogExcerpt, MaxLogExcerptLength);
        job.ProgressPercent = null;

        // The counter is raised before the comparison, so the first failure is attempt 1.
        var attempt = job.AttemptCount + 1;
        job.AttemptCount = attempt;
        var failureText = report.ExitCode is int code
            ? $"Fehlgeschlagen (Exit-Code {code}, Versuch {attempt}/{job.MaxAttempts})"
            : $"Fehlgeschlagen (Versuch {attempt}/{job.MaxAttempts})";
        // Failed is always recorded first, so on a retry the history shows the failure and then
        // the requeue as two entries.
        ChangeStatus(job, JobStatus.Failed, failureText, SourceAgent);

        // Example with `MaxAttempts` 3: attempt 1 retries after 5 min and attempt 2 after 15 min;
        // attempt 3 is not below 3, so the job stays Failed. The 60-minute step is only reached
        // when `MaxAttempts` is at least 4.
        if (attempt < job.MaxAttempts)
        {
            // Backoff: 5 / 15 / 60 …
            var minutes = attempt switch { 1 => 5, 2 => 15, _ => 60 };
            ChangeStatus(job, JobStatus.Pending, $"Automatische Wiederholung in {minutes} min (Versuch {attempt + 1}/{job.MaxAttempts})", SourceServer);
            // `GetDeliverableJobsAsync` withholds the job until this time has passed.
            job.NextAttemptNotBeforeUtc = now.AddMinutes(minutes);
            // Progress timestamps are cleared for the next attempt, but exit code, error message
            // and log excerpt from this failure remain visible.
            job.AcknowledgedAtUtc = null;
            job.StartedAtUtc = null;
            job.FinishedAtUtc = null;
        }
        else
        {
            job.FinishedAtUtc = now;
        }
    }

    /// <summary>
    /// Abbruch: ein abbrechbarer Auftrag wird sofort auf Cancelled gesetzt.
    /// </summary>
    public async Task<bool> CancelAsync(Guid jobId)
    {
        // An unknown id or a non-cancellable status returns false without saving.
        var job = await _db.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        if (job is null || !job.Status.IsCancellable()) return false;

        ChangeStatus(job, JobStatus.Cancelled, "Vom Admin abgebrochen", SourceAdmin);
        job.FinishedAtUtc = DateTime.UtcNow;
        job.ProgressPercent = null;
        // As in `ForceCancelAsync`, the failure notification is marked as already handled for a
        // job the admin ended.
        job.FailureNotifiedAtUtc = DateTime.UtcNow;
        // The save happens before the event and before the plan-run advance, so both see the
        // persisted Cancelled status.
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));
        await AdvanceOwningPlanRunAsync(job);
        return true;
    }

    /// <summary>
    /// Meldet den Schrittfortschritt an den Ablaufplan, sofern der Auftrag einem zugeordnet
    /// und beendet ist.
    /// </summary>
    private async Task AdvanceOwningPlanRunAsync(DeploymentJob job)
    {
        // Only jobs that belong to a plan run and are in a terminal status advance it; the callers
        // in this code pass jobs they have just ended.
        if (job.PlanRunId is { } id && job.Status.IsTerminal()) await AdvancePlanRunAsync(id);
    }

    /// <summary>
    /// Erzwingt das Beenden eines aktiven Auftrags ohne Rückmeldung vom Agenten: setzt ihn
    /// serverseitig auf Fehlgeschlagen. Ist der Auftrag noch abbrechbar, wird stattdessen der
    /// normale Abbruch ausgelöst. Ein auf dem Gerät bereits laufender Vorgang wird dadurch
    /// nicht gestoppt.
    /// </summary>
    public async Task<bool> ForceCancelAsync(Guid jobId)
    {
        var job = await _db.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        // Unknown and already finished jobs return false.
        if (job is null || job.Status.IsTerminal()) return false;

        // Cancellable jobs take the normal cancel path, which loads the job again by id and
        // handles saving, events and plan advance itself.
        if (job.Status.IsCancellable())
            return await CancelAsync(jobId);

        // The status before the change is kept only for the warning log.
        var previousStatus = job.Status;
        ChangeStatus(job, JobStatus.Failed, "Vom Admin erzwungen beendet — eine ggf. laufende Installation auf dem PC lief weiter", SourceAdmin);
        job.FinishedAtUtc = DateTime.UtcNow;
        job.ProgressPercent = null;
        // A job that was flagged as stuck loses that flag once it has been ended.
        job.IsStuck = false;
        // Der Admin hat selbst beendet — keine weitere Fehlerbenachrichtigung.
        job.FailureNotifiedAtUtc = DateTime.UtcNow;
        job.ErrorMessage = "Der Auftrag wurde vom Administrator beendet, während er in der Installation stand. Bitte auf dem PC prüfen, ob die Software installiert ist.";
        await _db.SaveChangesAsync();

        _logger.LogWarning("Auftrag {JobId} wurde vom Admin erzwungen beendet (Status war {Status}).", job.Id, previousStatus);
        _events.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));
        await AdvanceOwningPlanRunAsync(job);
        return true;
    }

    /// <summary>
    /// Wiederholung: zurück auf Pending, Attempt-Zähler auf 0.
    /// </summary>
    public async Task<bool> RetryAsync(Guid jobId)
    {
        var job = await _db.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        // Only finished jobs can be retried; jobs still running return false.
        if (job is null || !job.Status.IsTerminal()) return false;

        // Resetting the counter gives the retried job its full `MaxAttempts` again in
        // `ApplyFailure`, and clearing `NextAttemptNotBeforeUtc` makes it deliverable at once.
        job.AttemptCount = 0;
        job.NextAttemptNotBeforeUtc = null;
        job.ExitCode = null;
        job.ErrorMessage = null;
        job.LogExcerpt = null;
        job.ProgressPercent = null;
        job.IsStuck = false;
        job.AcknowledgedAtUtc = null;
        job.StartedAtUtc = null;
        job.FinishedAtUtc = null;
        job.FailureNotifiedAtUtc = null;
        // The status change comes after the field resets within the same save. No plan run is
        // advanced here.
        ChangeStatus(job, JobStatus.Pending, "Manuell erneut gestartet", SourceAdmin);
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));
        return true;
    }

    /// <summary>
    /// Bricht alle offenen Aufträge eines Geräts ab.
    /// </summary>
    public async Task<int> CancelOpenJobsForDeviceAsync(Guid deviceId, string reason)
    {
        // Unlike `CancelAsync`, `IsCancellable` is not consulted, so jobs in Downloading or
        // Installing are set to Cancelled as well, and owning plan runs are not advanced here.
        var openJobs = await _db.DeploymentJobs
            .Where(j => j.DeviceId == deviceId &&
                (j.Status == JobStatus.Pending ||
                 j.Status == JobStatus.Acknowledged ||
                 j.Status == JobStatus.Downloading ||
                 j.Status == JobStatus.Installing))
            .ToListAsync();

        // With no open jobs, nothing is saved and 0 is returned.
        if (openJobs.Count == 0) return 0;

        var now = DateTime.UtcNow;
        // All jobs get the same finish time and the caller's reason as their history text.
        foreach (var job in openJobs)
        {
            ChangeStatus(job, JobStatus.Cancelled, reason, SourceAdmin);
            job.FinishedAtUtc = now;
            job.ProgressPercent = null;
        }
        await _db.SaveChangesAsync();

        // Events are sent after the save, one per cancelled job, tagged with the device.
        foreach (var job in openJobs)
            _events.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));

        return openJobs.Count;
    }

    /// <summary>Die letzten <paramref name="limit"/> Aufträge, neueste zuerst.</summary>
    public async Task<IReadOnlyList<JobListItem>> GetJobsAsync(int limit = 200)
    {
        // This is a read-only query ordered newest first before `Take`, so the newest `limit` jobs
        // are returned, and the `ToListItem` projection runs in the query.
        return await _db.DeploymentJobs.AsNoTracking()
            .OrderByDescending(j => j.CreatedAtUtc)
            .Take(limit)
            .Select(ToListItem)
            .ToListAsync();
    }

    /// <summary>Aufträge eines Geräts, neueste zuerst.</summary>
    public async Task<IReadOnlyList<JobListItem>> GetJobsForDeviceAsync(Guid deviceId, int limit = 100)
    {
        // This is the same projection as `GetJobsAsync`, narrowed to one device with a smaller
        // default limit.
        return await _db.DeploymentJobs.AsNoTracking()
            .Where(j => j.DeviceId == deviceId)
            .OrderByDescending(j => j.CreatedAtUtc)
            .Take(limit)
            .Select(ToListItem)
            .ToListAsync();
    }
}
