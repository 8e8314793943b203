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
/// Zentrale Auftragslogik (US-005). Alle Statuswechsel laufen über ChangeStatus,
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
        var supported = string.IsNullOrWhiteSpace(supportedActionsCsv)
            ? LegacySupportedActions
            : supportedActionsCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Entries must match the enum names, ignoring case. A CSV of only commas is not blank, so
        // it splits to nothing and supports no action.
        return supported.Contains(action.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Legt je Gerät einen Nachrichten-Auftrag an.
    /// Alle Aufträge erhalten dieselbe <c>BatchId</c>, damit der Administrator sie gemeinsam sieht.
    /// </summary>
    public async Task<MessageBatchResult> CreateMessageJobsAsync(IReadOnlyCollection<Guid> deviceIds, string title, string body)
    {
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.", nameof(deviceIds));

        // Trimming before the empty check rejects whitespace-only input. Truncating afterwards
        // keeps stored values within the maximum lengths.
        title = (title ?? "").Trim();
        body = (body ?? "").Trim();
        if (title.Length == 0)
            throw new ArgumentException("Bitte eine Überschrift eingeben.", nameof(title));
        if (body.Length == 0)
            throw new ArgumentException("Bitte einen Nachrichtentext eingeben.", nameof(body));

        if (title.Length > MaxMessageTitleLength) title = title[..MaxMessageTitleLength];
        if (body.Length > MaxMessageBodyLength) body = body[..MaxMessageBodyLength];

        // Duplicate ids yield one job per device. Unknown ids drop out of the query.
        var distinctIds = deviceIds.Distinct().ToList();
        var targetIds = await ata.Devices
            .Where(d => distinctIds.Contains(d.Id) && d.Status != DeviceStatus.Disabled && d.Status != DeviceStatus.Retired)
            .Select(d => d.Id)
            .ToListAsync();

        if (targetIds.Count == 0)
            throw new InvalidOperationException("Keines der ausgewählten Geräte kann Nachrichten erhalten.");

        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(targetIds.Count);

        foreach (var deviceId in targetIds)
        {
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
            ata.DeploymentJobs.Add(job);
            // job.Id is read before SaveChangesAsync, so the new entity must already hold its
            // final Id for the history entry and the published events.
            ata.JobHistoryEntries.Add(new JobHistoryEntry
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

        // One save persists all jobs and their history entries together. Events are published only
        // afterwards, so the UI never sees unsaved jobs.
        await ata.SaveChangesAsync();

        foreach (var jobId in createdJobIds)
            atb.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        atf.LogInformation("{Count} Nachricht(en) angelegt (Batch {BatchId}): {Title}",
            createdJobIds.Count, batchId, title);

        // The skipped count includes both unknown and blocked devices. Example: 5 ids with one
        // duplicate, one unknown and one deactivated give 4 distinct ids, 2 targets and 2 skipped.
        return new MessageBatchResult(batchId, createdJobIds.Count, distinctIds.Count - targetIds.Count);
    }

    /// <summary>
    /// Legt je Gerät einen Windows-Update-Auftrag an. Der Agenttyp wird VOR dem Anlegen
    /// geprüft: für Geräte, die Update-Suche/Installation nicht ausführen können,
    /// wird kein Auftrag erzeugt.
    /// Das Ergebnis nennt übersprungene Geräte für das UI-Feedback an den Admin.
    /// </summary>
    public async Task<WuJobBatchResult> CreateWindowsUpdateJobsAsync(IReadOnlyCollection<Guid> deviceIds, WuUpdateSelection selection)
    {
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.");

        var distinctIds = deviceIds.Distinct().ToList();
        var devices = await ata.Devices
            .Where(d => distinctIds.Contains(d.Id))
            .Select(d => new
            {
                d.Id,
                d.AgentType,
                d.Status,
                d.SupportedActions
            })
            .ToListAsync();

        var eligibleIds = new List<Guid>();
        var skipped = new List<(Guid DeviceId, string Reason)>();
        // Ids missing from the database appear neither here nor in skipped. Each device gets at
        // most one reason, the first check that fails.
        foreach (var d in devices)
        {
            if (d.Status == DeviceStatus.Disabled || d.Status == DeviceStatus.Retired)
            {
                skipped.Add((d.Id, "nicht beauftragbar (deaktiviert/deinstalliert)"));
                continue;
            }

            if (d.AgentType != AgentType.PowerShell)
            {
                skipped.Add((d.Id, $"nicht PowerShell-Agent ({d.AgentType})"));
                continue;
            }

            if (!DeviceSupportsAction(d.SupportedActions, JobAction.InstallWindowsUpdates))
            {
                skipped.Add((d.Id, "Agent unterstützt Windows Update nicht (Update alte Agenten-Version auf 0.17.0+)"));
                continue;
            }

            eligibleIds.Add(d.Id);
        }

        // No jobs are created when every device was skipped, and the skip reasons are not returned
        // in that case.
        if (eligibleIds.Count == 0)
            throw new InvalidOperationException("Mindestens ein Gerät muss ein PowerShell-Agent ≥ 0.17.0 sein (Scripted/DSC-Agenten können keine Updates ausführen).");

        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(eligibleIds.Count);

        foreach (var deviceId in eligibleIds)
        {
            // MaxAttempts is not set here, unlike message and restart jobs, so the entity default
            // decides automatic retries.
            var job = new DeploymentJob
            {
                BatchId = batchId,
                DeviceId = deviceId,
                Action = JobAction.InstallWindowsUpdates,
                WuSelection = selection,
                Status = JobStatus.Pending,
                CreatedAtUtc = now
            };
            ata.DeploymentJobs.Add(job);
            ata.JobHistoryEntries.Add(new JobHistoryEntry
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

        await ata.SaveChangesAsync();

        foreach (var jobId in createdJobIds)
            atb.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        atf.LogInformation("{Count} Windows-Update-Auftrag/Aufträge angelegt (Batch {BatchId}, Auswahl {Selection})",
            createdJobIds.Count, batchId, selection);

        return new WuJobBatchResult(batchId, createdJobIds.Count, skipped);
    }

    /// <summary>
    /// Legt je Gerät einen Neustart-Auftrag an (zeitgesteuert mit Vorlauf in Minuten).
    /// </summary>
    public async Task<Guid> CreateRestartJobsAsync(IReadOnlyCollection<Guid> deviceIds, int delayMinutes, string? message)
    {
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.", nameof(deviceIds));
        // The delay must equal one of AllowedRestartDelays exactly. 0 means an immediate restart.
        if (Array.IndexOf(AllowedRestartDelays, delayMinutes) < 0)
            throw new ArgumentException($"Ungültiger Vorlauf ({delayMinutes} min) — erlaubt sind: {string.Join(", ", AllowedRestartDelays)} Minuten.", nameof(delayMinutes));

        // A blank message becomes null. A restart, unlike a message job, needs no text.
        message = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
        // When message is null, the lifted comparison is false, so no truncation is attempted.
        if (message?.Length > MaxMessageBodyLength) message = message[..MaxMessageBodyLength];

        var distinctIds = deviceIds.Distinct().ToList();
        var targetIds = await ata.Devices
            .Where(d => distinctIds.Contains(d.Id) && d.Status != DeviceStatus.Disabled && d.Status != DeviceStatus.Retired)
            .Select(d => d.Id)
            .ToListAsync();
        if (targetIds.Count == 0)
            throw new InvalidOperationException("Keines der ausgewählten Geräte kann Aufträge erhalten.");

        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(targetIds.Count);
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
            ata.DeploymentJobs.Add(job);
            ata.JobHistoryEntries.Add(new JobHistoryEntry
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

        await ata.SaveChangesAsync();
        foreach (var jobId in createdJobIds)
            atb.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        atf.LogInformation("{Count} Neustart-Auftrag/Aufträge angelegt (Batch {BatchId}, {Delay}).",
            createdJobIds.Count, batchId, delayText);
        // Only the batch id is returned. The caller gets no count of skipped devices.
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
        // An empty selection deletes nothing and is not an error.
        if (jobIds.Count == 0) return (0, null);

        var jobs = await ata.DeploymentJobs.Where(j => jobIds.Contains(j.Id)).ToListAsync();
        // One active job blocks the whole selection, so deletion is all or nothing. Ids that no
        // longer exist are ignored.
        var active = jobs.Where(j => !j.Status.IsTerminal()).ToList();
        if (active.Count > 0)
        {
            return (0, $"{active.Count} der gewählten Aufträge sind noch nicht abgeschlossen. " +
                       "Bitte zuerst abbrechen oder das Beenden erzwingen.");
        }

        var ids = jobs.Select(j => j.Id).ToList();
        // History entries are removed in the same save as their jobs, so no orphaned history
        // remains.
        var history = await ata.JobHistoryEntries.Where(h => ids.Contains(h.JobId)).ToListAsync();
        ata.JobHistoryEntries.RemoveRange(history);
        ata.DeploymentJobs.RemoveRange(jobs);
        await ata.SaveChangesAsync();

        atf.LogInformation("{Count} Auftrag/Aufträge gelöscht.", jobs.Count);
        // An event without an id signals a general list change. It is published even when none of
        // the ids existed.
        atb.Publish(new UiEvent(UiEventType.JobUpdated));
        return (jobs.Count, null);
    }

    /// <summary>
    /// Löscht alle abgeschlossenen (abgeschlossen/fehlgeschlagen/abgebrochen) Aufträge.
    /// </summary>
    /// <returns>Anzahl gelöschter Aufträge.</returns>
    public async Task<int> DeleteAllFinishedJobsAsync()
    {
        var jobs = await ata.DeploymentJobs.Where(j =>
            j.Status == JobStatus.Succeeded ||
            j.Status == JobStatus.Failed ||
            j.Status == JobStatus.Cancelled
        ).ToListAsync();

        if (jobs.Count > 0)
        {
            var ids = jobs.Select(j => j.Id).ToList();
            var history = await ata.JobHistoryEntries.Where(h => ids.Contains(h.JobId)).ToListAsync();
            ata.JobHistoryEntries.RemoveRange(history);
            ata.DeploymentJobs.RemoveRange(jobs);
            await ata.SaveChangesAsync();

            atf.LogInformation("{Count} abgeschlossene/fehlgeschlagene/abgebrochene Auftrag/Aufträge gelöscht.", jobs.Count);
            atb.Publish(new UiEvent(UiEventType.JobUpdated));
        }

        return jobs.Count;
    }

    /// <summary>
    /// Aufträge, deren Zeitfenster (NotBeforeUtc/NotAfterUtc) derzeit nicht greift,
    /// werden dem Agenten nicht angeboten (Agenten-Vertrag v2, US-008).
    /// </summary>
    public async Task<IReadOnlyList<JobDto>> GetDeliverableJobsAsync(Guid deviceId)
    {
        var now = DateTime.UtcNow;
        // Cancelling jobs are delivered too, so the agent learns of the cancellation. NotBeforeUtc
        // and NextAttemptNotBeforeUtc are inclusive, NotAfterUtc is exclusive. Oldest jobs come
        // first.
        var jobs = await ata.DeploymentJobs
            .Where(j => j.DeviceId == deviceId
                     && (j.Status == JobStatus.Pending || j.Status == JobStatus.Cancelling)
                     && (j.NotBeforeUtc == null || j.NotBeforeUtc <= now)
                     && (j.NotAfterUtc == null || j.NotAfterUtc > now)
                     && (j.NextAttemptNotBeforeUtc == null || j.NextAttemptNotBeforeUtc <= now))
            .OrderBy(j => j.CreatedAtUtc)
            .ToListAsync();

        return jobs.Select(JobMapper.ToDto).ToList();
    }

    /// <summary>Prüft, ob für ein Gerät noch aktive Aufträge vorliegen.</summary>
    public async Task<bool> HasActiveJobsAsync(Guid deviceId)
    {
        // This status set must stay the same as the one in CancelOpenJobsForDeviceAsync.
        return await ata.DeploymentJobs
            .AnyAsync(j => j.DeviceId == deviceId &&
                (j.Status == JobStatus.Pending ||
                 j.Status == JobStatus.Acknowledged ||
                 j.Status == JobStatus.Running ||
                 j.Status == JobStatus.Cancelling));
    }

    /// <summary>
    /// Agent bestätigt Übernahme in die Ausführung (atomar — einziger erlaubter
    /// Weg von Pending nach Acknowledged).
    /// </summary>
    public async Task<JobOpResult> AcknowledgeAsync(Guid jobId, Guid deviceId)
    {
        // Matching on deviceId as well means one device cannot acknowledge another device's job. A
        // mismatch is reported as NotFound.
        var job = await ata.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId && j.DeviceId == deviceId);
        if (job is null) return JobOpResult.NotFound;
        if (job.Status == JobStatus.Cancelled) return JobOpResult.Cancelled;
        // Every status other than Pending and Cancelled, including Cancelling and terminal ones,
        // returns Ok without any change, so repeated acknowledgements are harmless.
        if (job.Status != JobStatus.Pending) return JobOpResult.Ok; // bereits bestätigt — idempotent

        ChangeStatus(job, JobStatus.Acknowledged, "Vom Agent übernommen", SourceAgent);
        job.AcknowledgedAtUtc = DateTime.UtcNow;
        await ata.SaveChangesAsync();
        atb.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));
        return JobOpResult.Ok;
    }

    /// <summary>
    /// Agent meldet einen Ausführungsstatus (Running, Completed, Failed).
    /// Abbruch hat Vorrang: Cancelling bleibt bestehen; Folgemeldungen werden zu
    /// Cancelled/Cancelling-Quittierung oder ignoriert (US-007-Rest).
    /// </summary>
    public async Task<JobOpResult> ReportStatusAsync(Guid jobId, Guid deviceId, JobStatusReport report)
    {
        var job = await ata.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId && j.DeviceId == deviceId);
        if (job is null) return JobOpResult.NotFound;

        // Agent quittiert den Abbruch
        if (report.Status == JobStatus.Cancelled)
        {
            // A cancel acknowledgement is accepted from Cancelling or any cancellable status. From
            // anything else it is a Conflict and nothing changes.
            if (job.Status != JobStatus.Cancelling && !job.Status.IsCancellable()) return JobOpResult.Conflict;
            ChangeStatus(job, JobStatus.Cancelled, report.Message ?? "Vom Agent abgebrochen", SourceAgent);
            job.FinishedAtUtc = DateTime.UtcNow;
            job.ProgressPercent = null;
            await ata.SaveChangesAsync();
            atb.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));
            await AdvanceOwningPlanRunAsync(job);
            return JobOpResult.Ok;
        }

        // Nachgemeldete/alte Statusmeldungen werden bei laufendem Abbruch ignoriert
        if (job.Status == JobStatus.Cancelling)
            return JobOpResult.Cancelled;

        // Ein beendeter Auftrag bleibt beendet — verspätete Meldungen werden ignoriert.
        if (job.Status.IsTerminal())
            return JobOpResult.Ok;

        if (report.Status == JobStatus.Succeeded)
        {
            ChangeStatus(job, JobStatus.Succeeded, report.Message ?? "Erfolgreich abgeschlossen", SourceAgent);
            // A missing exit code is stored as 0 on success. On failure it stays null.
            job.ExitCode = report.ExitCode ?? 0;
            job.ProgressPercent = 100;
            job.FinishedAtUtc = DateTime.UtcNow;
            job.LogExcerpt = Truncate(report.LogExcerpt, MaxLogExcerptLength);
            await ata.SaveChangesAsync();
            atb.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));
            await AdvanceOwningPlanRunAsync(job);
            return JobOpResult.Ok;
        }

        if (report.Status == JobStatus.Failed)
        {
            ApplyFailure(job, report, DateTime.UtcNow);
            await ata.SaveChangesAsync();
            atb.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));
            // AdvanceOwningPlanRunAsync acts only on terminal jobs, so a failure that ApplyFailure
            // requeued as Pending does not advance the plan run.
            await AdvanceOwningPlanRunAsync(job);
            return JobOpResult.Ok;
        }

        // Running (oder jeder andere laufende Status)
        ChangeStatus(job, JobStatus.Running, report.Message ?? "In Ausführung", SourceAgent);
        // Repeated Running reports keep the first start time.
        job.StartedAtUtc = job.StartedAtUtc ?? DateTime.UtcNow;
        job.ProgressPercent = report.ProgressPercent;
        // Each Running report replaces the excerpt, and a report without one clears it.
        job.LogExcerpt = Truncate(report.LogExcerpt, MaxLogExcerptLength);
        // An explicit IsStuck from the agent wins. Otherwise it is derived from an exact,
        // case-sensitive match of the message text.
        job.IsStuck = report.IsStuck ?? string.Equals(report.Message, "Installationsassistent reagiert nicht", StringComparison.Ordinal);
        await ata.SaveChangesAsync();
        atb.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));
        return JobOpResult.Ok;
    }

    /// <summary>
    /// Fehlerbehandlung für Agent-Meldungen: zählt den Versuch und reiht den Auftrag,
    /// solange Versuche übrig sind, mit Backoff neu ein (Agenten-Vertrag v2).
    /// </summary>
    private void ApplyFailure(DeploymentJob job, JobStatusReport report, DateTime now)
    {
        job.ExitCode = report.ExitCode;
        job.ErrorMessage = Truncate(report.ErrorMessage, MaxErrorMessageLength);
        job.LogExcerpt = Truncate(report.LogExcerpt, MaxLogExcerptLength);
        job.ProgressPercent = null;

        var attempt = job.AttemptCount + 1;
        job.AttemptCount = attempt;
        var failureText = report.ExitCode is int code
            ? $"Fehlgeschlagen (Exit-Code {code}, Versuch {attempt}/{job.MaxAttempts})"
            : $"Fehlgeschlagen (Versuch {attempt}/{job.MaxAttempts})";
        // Failed is recorded first and Pending second, so a retried failure leaves two history
        // entries and the failure itself is never lost from the log.
        ChangeStatus(job, JobStatus.Failed, failureText, SourceAgent);

        // attempt counts failures so far. With MaxAttempts 3, the first failure requeues after 5
        // min, the second after 15 min and the third stays Failed. With MaxAttempts 1, as for
        // message and restart jobs, the first failure is final.
        if (attempt < job.MaxAttempts)
        {
            // Backoff: 5 / 15 / 60 …
            var minutes = attempt switch { 1 => 5, 2 => 15, _ => 60 };
            ChangeStatus(job, JobStatus.Pending, $"Automatische Wiederholung in {minutes} min (Versuch {attempt + 1}/{job.MaxAttempts})", SourceServer);
            job.NextAttemptNotBeforeUtc = now.AddMinutes(minutes);
            // A requeued job must look like a fresh Pending job, so the timestamps of the failed
            // run are cleared. NextAttemptNotBeforeUtc keeps it from being delivered before the
            // backoff ends.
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
    /// Abbruch (US-007): ein abbrechbarer Auftrag wird sofort auf Cancelled gesetzt.
    /// </summary>
    public async Task<bool> CancelAsync(Guid jobId)
    {
        var job = await ata.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        // Non-cancellable and unknown jobs both return false.
        if (job is null || !job.Status.IsCancellable()) return false;

        ChangeStatus(job, JobStatus.Cancelled, "Vom Admin abgebrochen", SourceAdmin);
        job.FinishedAtUtc = DateTime.UtcNow;
        job.ProgressPercent = null;
        // The job is marked as notified, as in ForceCancelAsync, because the admin ended it
        // personally.
        job.FailureNotifiedAtUtc = DateTime.UtcNow;
        await ata.SaveChangesAsync();
        atb.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));
        await AdvanceOwningPlanRunAsync(job);
        return true;
    }

    /// <summary>
    /// Meldet den Schrittfortschritt an den Ablaufplan, sofern der Auftrag einem zugeordnet
    /// und beendet ist.
    /// </summary>
    private async Task AdvanceOwningPlanRunAsync(DeploymentJob job)
    {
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
        var job = await ata.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        if (job is null || job.Status.IsTerminal()) return false;

        // A job that is still cancellable takes the normal cancel path, which loads it again.
        if (job.Status.IsCancellable())
            return await CancelAsync(jobId);

        // The previous status is captured before ChangeStatus overwrites it, for the warning
        // below.
        var previousStatus = job.Status;
        ChangeStatus(job, JobStatus.Failed, "Vom Admin erzwungen beendet — eine ggf. laufende Installation auf dem PC lief weiter", SourceAdmin);
        job.FinishedAtUtc = DateTime.UtcNow;
        job.ProgressPercent = null;
        job.IsStuck = false;
        // Der Admin hat selbst beendet — keine weitere Fehlerbenachrichtigung.
        job.FailureNotifiedAtUtc = DateTime.UtcNow;
        job.ErrorMessage = "Der Auftrag wurde vom Administrator beendet, während er in der Installation stand. Bitte auf dem PC prüfen, ob die Software installiert ist.";
        await ata.SaveChangesAsync();

        atf.LogWarning("Auftrag {JobId} wurde vom Admin erzwungen beendet (Status war {Status}).", job.Id, previousStatus);
        atb.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));
        await AdvanceOwningPlanRunAsync(job);
        return true;
    }

    /// <summary>
    /// Wiederholung (US-005): zurück auf Pending, Attempt-Zähler auf 0.
    /// </summary>
    public async Task<bool> RetryAsync(Guid jobId)
    {
        var job = await ata.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId);
        // Only terminal jobs can be retried. The reset gives the job its full MaxAttempts again.
        // NotBeforeUtc and NotAfterUtc are kept, so the original delivery window still applies.
        if (job is null || !job.Status.IsTerminal()) return false;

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
        // The status changes last, after every leftover from the earlier run has been cleared.
        ChangeStatus(job, JobStatus.Pending, "Manuell erneut gestartet", SourceAdmin);
        await ata.SaveChangesAsync();
        atb.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));
        return true;
    }

    /// <summary>
    /// Bricht alle offenen Aufträge eines Geräts ab.
    /// </summary>
    public async Task<int> CancelOpenJobsForDeviceAsync(Guid deviceId, string reason)
    {
        var openJobs = await ata.DeploymentJobs
            .Where(j => j.DeviceId == deviceId &&
                (j.Status == JobStatus.Pending ||
                 j.Status == JobStatus.Acknowledged ||
                 j.Status == JobStatus.Running ||
                 j.Status == JobStatus.Cancelling))
            .ToListAsync();

        if (openJobs.Count == 0) return 0;

        var now = DateTime.UtcNow;
        foreach (var job in openJobs)
        {
            // Running jobs are set to Cancelled right away, without waiting for the agent to
            // acknowledge.
            ChangeStatus(job, JobStatus.Cancelled, reason, SourceAdmin);
            job.FinishedAtUtc = now;
            job.ProgressPercent = null;
        }
        await ata.SaveChangesAsync();

        foreach (var job in openJobs)
            atb.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));

        return openJobs.Count;
    }

    /// <summary>Die letzten <paramref name="limit"/> Aufträge, neueste zuerst.</summary>
    public async Task<IReadOnlyList<JobListItem>> GetJobsAsync(int limit = 200)
    {
        // These are read-only lists, so entities are not tracked.
        return await ata.DeploymentJobs.AsNoTracking()
            .OrderByDescending(j => j.CreatedAtUtc)
            .Take(limit)
            .Select(ToListItem)
            .ToListAsync();
    }

    /// <summary>Aufträge eines Geräts, neueste zuerst.</summary>
    public async Task<IReadOnlyList<JobListItem>> GetJobsForDeviceAsync(Guid deviceId, int limit = 100)
    {
        return await ata.DeploymentJobs.AsNoTracking()
            .Where(j => j.DeviceId == deviceId)
            .OrderByDescending(j => j.CreatedAtUtc)
            .Take(limit)
            .Select(ToListItem)
            .ToListAsync();
    }
}
