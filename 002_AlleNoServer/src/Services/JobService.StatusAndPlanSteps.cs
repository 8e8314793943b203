/*
 * Applies agent status reports to deployment jobs and creates the job for a single plan step.
 * ApplyAgentStatusAsync loads the job for the reporting device and ignores reports that do not
 * move the status forward, except for download progress. Otherwise it records the transition,
 * saves, and publishes a UI event. Once a job that belongs to a plan run reaches a terminal
 * status, it advances that run. CreateJobForPlanStepAsync builds a pending job for either the
 * highest enabled version of a package or a script, and returns null when neither can be resolved.
 */
using Microsoft.EntityFrameworkCore;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;
public sealed partial class JobService
{
    /// <summary>
    /// Verarbeitet einen Statusbericht des Agenten: aktualisiert deklarative Felder (Progress, Exit-Code, Log), protokolliert Statusänderungen.
    /// </summary>
    public async Task<JobOpResult> ApplyAgentStatusAsync(Guid jobId, Guid deviceId, JobStatusReport report)
    {
        // The lookup also matches on deviceId, so a report naming another device's job returns
        // NotFound.
        var job = await _db.DeploymentJobs.FirstOrDefaultAsync(j => j.Id == jobId && j.DeviceId == deviceId);
        if (job is null) return JobOpResult.NotFound;
        if (job.Status == JobStatus.Cancelled) return JobOpResult.Cancelled;
        // A job that is already finished is left unchanged and the call returns Ok, so repeated
        // final reports do no harm.
        if (job.Status.IsTerminal()) return JobOpResult.Ok; // Idempotent

        var now = DateTime.UtcNow;
        // This relies on the numeric order of the JobStatus values. For example, a Downloading
        // report for a job that is already Installing counts as no progress and is dropped.
        if (report.Status <= job.Status)
        {
            // Kein Statusfortschritt: nur Download-Fortschritt innerhalb desselben Status übernehmen.
            if (report.Status == JobStatus.Downloading && job.Status == JobStatus.Downloading
                && report.ProgressPercent is { } progressPct)
            {
                // Out-of-range values are clamped, so 130 becomes 100 and -5 becomes 0.
                job.ProgressPercent = Math.Clamp(progressPct, 0, 100);
                await _db.SaveChangesAsync();
                _events.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));
            }
            return JobOpResult.Ok;
        }

        switch (report.Status)
        {
            case JobStatus.Acknowledged:
                ChangeStatus(job, JobStatus.Acknowledged, "Vom Agent übernommen", SourceAgent);
                // The ??= keeps the first acknowledgement time if this status is somehow reached
                // again.
                job.AcknowledgedAtUtc ??= now;
                break;
            case JobStatus.Downloading:
                ChangeStatus(job, JobStatus.Downloading, "Download gestartet", SourceAgent);
                // Installing also sets StartedAtUtc with ??=, so the start time stays the moment
                // the first active phase began.
                job.StartedAtUtc ??= now;
                if (report.ProgressPercent is { } downloadPct)
                    job.ProgressPercent = Math.Clamp(downloadPct, 0, 100);
                break;
            case JobStatus.Installing:
                ChangeStatus(job, JobStatus.Installing, "Installation gestartet", SourceAgent);
                job.StartedAtUtc ??= now;
                job.ProgressPercent = null; // Installation liefert keinen sinnvollen Fortschritt
                break;
            case JobStatus.Succeeded:
            case JobStatus.SucceededRebootRequired:
                // The exit code is added to the history message only when present, so an exit code
                // of 0 adds " (Exit-Code 0)" and null adds nothing.
                ChangeStatus(job, report.Status, $"Erfolgreich abgeschlossen{(report.ExitCode is { } e ? $" (Exit-Code {e})" : "")}", SourceAgent);
                job.ExitCode = report.ExitCode;
                job.FinishedAtUtc = now;
                job.ProgressPercent = null;
                // An empty excerpt keeps any earlier log text, and longer text is cut to
                // MaxLogExcerptLength.
                if (!string.IsNullOrEmpty(report.LogExcerpt)) job.LogExcerpt = Truncate(report.LogExcerpt, MaxLogExcerptLength);
                break;
            case JobStatus.Failed:
                ApplyFailure(job, report, now);
                break;
            // Any other status that is higher than the current one is recorded without a message
            // and stamped as finished.
            default:
                ChangeStatus(job, report.Status, null, SourceAgent);
                job.FinishedAtUtc = now;
                break;
        }

        // The job is saved and the UI notified before the plan run is advanced, so the plan step
        // sees the persisted terminal status.
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));

        // Ablaufpläne: den Lauf weitertakten, sobald der Job abgeschlossen ist.
        if (job.PlanRunId is { } runId && job.Status.IsTerminal())
            await AdvancePlanRunAsync(runId);

        return JobOpResult.Ok;
    }

    /// <summary>
    /// Erstellt ein <see cref="DeploymentJob"/> für einen einzelnen Schritt eines Ablaufplans.
    /// Der Ablaufplan-Lauf wird sequenziell von einer Steuerlogik geführt – der Job selbst bleibt ein normaler Deploy-Job.
    /// </summary>
    public async Task<Guid?> CreateJobForPlanStepAsync(PlanRun run, PlanStep step)
    {
        var now = DateTime.UtcNow;
        var job = new DeploymentJob
        {
            BatchId = run.BatchId,
            DeviceId = run.DeviceId,
            PlanRunId = run.Id,
            Status = JobStatus.Pending,
            CreatedAtUtc = now
        };

        string stepTarget;
        if (step.PackageId is { } pkgId)
        {
            // „Neueste verfügbare Version" wählen – wie beim Deploy/„Neueste" (höchste Version gewinnt).
            var candidates = await _db.PackageVersions.AsNoTracking()
                .Where(v => v.PackageId == pkgId && v.IsEnabled && !v.IsDeleted
                            && !v.Package.IsDeleted)
                .Select(v => new { v.Id, v.Version, PackageName = v.Package.Name })
                .ToListAsync();
            // Versions are ordered in memory with VersionComparer rather than by plain string
            // order, which is why the candidates are loaded first.
            var latest = candidates.OrderByDescending(v => v.Version, Comparer<string>.Create(VersionComparer.Compare)).FirstOrDefault();
            // If the package has no enabled, undeleted version, no job is created and the caller
            // receives null.
            if (latest is null) return null;
            job.PackageVersionId = latest.Id;
            job.Action = JobAction.Install;
            stepTarget = $"{latest.PackageName} {latest.Version}";
        }
        else if (step.ScriptId is { } scriptId)
        {
            var script = await _db.Scripts.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == scriptId && !s.IsDeleted);
            // A deleted or unknown script also yields null, and so does a step that has neither a
            // package nor a script.
            if (script is null) return null;
            job.ScriptId = script.Id;
            job.Action = JobAction.RunScript;
            stepTarget = script.Name;
        }
        else return null;

        // The job and its initial Pending history entry are stored in the same SaveChangesAsync
        // call.
        _db.DeploymentJobs.Add(job);
        // The message uses run.Plan?.Name, so the plan name is left out when Plan is not loaded.
        _db.JobHistoryEntries.Add(new JobHistoryEntry
        {
            JobId = job.Id,
            TimestampUtc = now,
            OldStatus = null,
            NewStatus = JobStatus.Pending,
            Message = $"Ablaufplan „{run.Plan?.Name}“, Schritt {step.Order} von {run.TotalSteps}: {stepTarget}",
            Source = SourceServer
        });
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.JobUpdated, run.DeviceId, job.Id));
        return job.Id;
    }
}

/// <summary>Eine Schritt-Vorlage für <see cref="PlanService.SavePlanAsync"/>: entweder ein Paket (inkl. aktueller Version zur Laufzeit) oder ein Skript, plus „Fortfahren bei Fehler“.</summary>
public sealed record PlanStepDraft(Guid? PackageId, Guid? ScriptId, bool ContinueOnError);
