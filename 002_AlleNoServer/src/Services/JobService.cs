/*
 * Creates deployment jobs and moves plan runs forward step by step. Each job-creating method
 * checks its input, keeps only devices that are neither retired nor disabled, and stages one
 * DeploymentJob plus one Pending history entry per device under a fresh batch id. All rows are
 * committed by a single SaveChangesAsync, and the UI events are published only after that.
 * AdvancePlanRunAsync looks at the run's current job and then waits, stops or starts the next step
 * through CreateJobForPlanStepAsync. FinishRunAsync closes the run. All methods share the one
 * DbContext, so staged entities stay pending until the caller's next save.
 */
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Anlage und Lebenszyklus von Deployment-Aufträgen.
///
/// Pro (Gerät × Version × Aktion) entsteht genau ein queued-Auftrag — für alle gewählten Geräte
/// gemeinsam, erkennbar an der Batch-Id.
/// </summary>
public sealed partial class JobService
{
    // Herkunftskennzeichnung der Verlaufseinträge.
    private const string SourceServer = "Server";
    private const string SourceAgent = "Agent";
    private const string SourceAdmin = "Admin";

    // Obergrenzen der Agent-Berichte.
    private const int MaxErrorMessageLength = 4000;
    private const int MaxLogExcerptLength = 60000;

    internal const int MaxMessageTitleLength = 120;
    internal const int MaxMessageBodyLength = 2000;

    /// <summary>
    /// Unit of work for every method here. The Add* helpers only stage entities, and the public
    /// methods decide when to save.
    /// </summary>
    private readonly AlleNoDbContext _db;
    private readonly UiEventService _events;
    private readonly SecretProtector _secrets;
    private readonly UpdateMatrixService _matrix;
    private readonly SettingsService _settings;
    private readonly ILogger<JobService> _logger;

    public JobService(
        AlleNoDbContext db,
        UiEventService events,
        SecretProtector secrets,
        UpdateMatrixService matrix,
        SettingsService settings,
        ILogger<JobService> logger)
    {
        _db = db;
        _events = events;
        _secrets = secrets;
        _matrix = matrix;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Zulässige Wartezeiten in Minuten: 5 Minuten über 1/4/12 Stunden bis 3 Tage.
    /// </summary>
    public static readonly int[] AllowedRestartDelays = [5, 60, 240, 720, 4320];

    /// <summary>Altbestand-Schlüsselwörter der Aktionen (ohne Version).</summary>
    internal static readonly string[] LegacySupportedActions = ["Install", "Uninstall"];

    /// <summary>
    /// Projektion eines Auftrags auf die Listenzeile.
    /// </summary>
    private static readonly System.Linq.Expressions.Expression<System.Func<DeploymentJob, JobListItem>> ToListItem = j =>
        new JobListItem
        {
            Id = j.Id,
            BatchId = j.BatchId,
            DeviceId = j.DeviceId,
            DeviceName = j.Device!.DisplayName ?? j.Device.Hostname,
            // Names and version texts as MapToDto sends them to the agent.
            PackageName = j.PackageVersion != null ? j.PackageVersion.Package!.Name
                : j.Script != null ? j.Script.Name
                : j.Action == JobAction.Restart ? "Neustart"
                : j.Action == JobAction.InstallWindowsUpdates ? "Windows-Updates"
                : j.MessageTitle ?? "Nachricht",
            Version = j.PackageVersion != null ? j.PackageVersion.Version
                : j.Script != null ? (j.Script.Kind == ScriptKind.PowerShell ? "PowerShell" : "Eingabeaufforderung")
                : j.Action == JobAction.Restart ? (j.RestartDelayMinutes == null || j.RestartDelayMinutes == 0 ? "sofort" : "in " + j.RestartDelayMinutes + " min")
                : j.Action == JobAction.InstallWindowsUpdates ? (j.WuSelection == WuUpdateSelection.All ? "alle Qualitätsupdates" : "Sicherheit + kritisch")
                : "",
            Action = j.Action,
            Status = j.Status,
            ProgressPercent = j.ProgressPercent,
            ExitCode = j.ExitCode,
            ErrorMessage = j.ErrorMessage,
            CreatedAtUtc = j.CreatedAtUtc,
            FinishedAtUtc = j.FinishedAtUtc,
            AttemptCount = j.AttemptCount,
            MaxAttempts = j.MaxAttempts,
            IsStuck = j.IsStuck,
            DeviceSupportedActionsCsv = j.Device.SupportedActionsCsv,
        };

    // ---------------------------------------------------------------------------------------
    //  Ablaufpläne: schrittweise Weitergabe
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// Gibt einem laufenden Plandurchlauf den nächsten Schritt frei.
    ///
    /// <para>Idempotent und schrittweise: solange der aktuelle Schritt-Auftrag offen ist, passiert nichts;
    /// ist er erfolgreich beendet, folgt der nächste Schritt; fehlgeschlagen ⇒ weitermachen (wenn der Schritt
    /// es so vorsieht) oder den Durchlauf dort anhalten. Nicht ausführbare Schritte (Paket/Skript gelöscht)
    /// werden ebenso behandelt.</para>
    /// </summary>
    public async Task AdvancePlanRunAsync(Guid planRunId)
    {
        // Steps are included in ascending Order, so each later FirstOrDefault(s => s.Order >
        // current) returns the immediately following step.
        var run = await _db.PlanRuns
            .Include(r => r.Plan).ThenInclude(p => p!.Steps.OrderBy(s => s.Order))
            .FirstOrDefaultAsync(r => r.Id == planRunId);
        // Nothing happens for a missing run, a run without a plan, or a run that is no longer
        // Running. After FinishRunAsync, repeated calls therefore do nothing.
        if (run is not { Status: PlanRunStatus.Running, Plan: not null }) return;

        // Ist der aktuelle Schritt ein offener Auftrag, wartet der Durchlauf (Anstoß vom Jobabschluss).
        if (run.CurrentJobId is { } currentJobId)
        {
            // The job is only read for its status, so it is not tracked.
            var job = await _db.DeploymentJobs.AsNoTracking().FirstOrDefaultAsync(j => j.Id == currentJobId);
            // A job that still exists and is not terminal means the step is still in progress. The
            // run waits and nothing is changed.
            if (job is not null && !job.Status.IsTerminal()) return;

            // A deleted job (null) counts as failed, because a null status is neither success
            // value. SucceededRebootRequired counts as success.
            if (job?.Status is not JobStatus.Succeeded and not JobStatus.SucceededRebootRequired)
            {
                // If no step matches the current order, step is null and ContinueOnError != true
                // holds, so the run stops.
                var step = run.Plan.Steps.FirstOrDefault(s => s.Order == run.CurrentStepOrder);
                if (step?.ContinueOnError != true)
                {
                    await FinishRunAsync(run, PlanRunStatus.Failed,
                        $"Schritt {run.CurrentStepOrder} von {run.TotalSteps} ist fehlgeschlagen — " +
                        "der Ablaufplan wurde dort angehalten.");
                    return;
                }

                // This increment is not saved here. It is persisted by the save at 145 or inside
                // FinishRunAsync. Example: step 1 fails with ContinueOnError, so FailedSteps
                // becomes 1 and step 2 is released.
                run.FailedSteps++;
            }
        }

        // Den nächsten ausführbaren Schritt freigeben; nicht ausführbare Schritte werden bei
        // 'continue on error' übersprungen, sonst hält der Durchlauf an.
        var next = run.Plan.Steps.FirstOrDefault(s => s.Order > run.CurrentStepOrder);
        // Each pass either releases a step and returns, stops the run, or skips one step. It ends
        // once no step has a higher Order.
        while (next is not null)
        {
            // A null id means no job could be created for this step.
            var jobId = await CreateJobForPlanStepAsync(run, next);
            if (jobId is not null)
            {
                run.CurrentStepOrder = next.Order;
                run.CurrentJobId = jobId;
                // Saves the new current step and job id, so the next call waits on this job.
                await _db.SaveChangesAsync();
                // Published after saving, so listeners read the updated run.
                _events.Publish(new UiEvent(UiEventType.PlanChanged, run.DeviceId));  // Live-Zwischenstand
                return;
            }

            // An unrunnable step with ContinueOnError counts as failed. The pointer moves past it
            // and the search continues.
            if (next.ContinueOnError)
            {
                run.FailedSteps++;
                run.CurrentStepOrder = next.Order;
                next = run.Plan.Steps.FirstOrDefault(s => s.Order > run.CurrentStepOrder);
                continue;
            }

            // The pointer stays on the step that could not run, so the stored state names it.
            run.CurrentStepOrder = next.Order;  // der Hang-Zustand nennt den betroffenen Schritt
            await FinishRunAsync(run, PlanRunStatus.Failed,
                $"Schritt {next.Order} lässt sich nicht ausführen (Paket oder Skript gelöscht " +
                "bzw. keine freigegebene Version) — der Ablaufplan wurde dort angehalten.");
            return;
        }

        // Running out of steps gives Completed even when steps failed. Example: FailedSteps 2
        // gives the note "2 Schritt(e) sind fehlgeschlagen und wurden übersprungen.", and 0 gives
        // no note.
        await FinishRunAsync(run, PlanRunStatus.Completed,
            run.FailedSteps == 0 ? null : $"{run.FailedSteps} Schritt(e) sind fehlgeschlagen "
                + "und wurden übersprungen.");
    }

    /// <summary>
    /// Marks the run as finished so the check at 112 ignores it from now on. CurrentJobId is
    /// cleared so no later call waits on that job. The save comes before the event and the log.
    /// </summary>
    private async Task FinishRunAsync(PlanRun run, PlanRunStatus status, string? note)
    {
        run.Status = status;
        run.Note = note;
        run.CurrentJobId = null;
        run.FinishedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.PlanChanged, run.DeviceId));
        _logger.LogInformation("Ablaufplan-Durchlauf {RunId} beendet: {Status}. {Note}", run.Id, status, note);
    }

    /// <summary>
    /// Legt je Gerät einen Auftrag an (ein Batch je Aufruf). Geräte, die bereits einen offenen Auftrag
    /// für dieselbe Version und Aktion haben, werden übersprungen.
    /// </summary>
    public async Task<JobCreateResult> CreateJobsAsync(
        IReadOnlyCollection<Guid> deviceIds,
        Guid packageVersionId,
        JobAction action)
    {
        // An empty selection is a caller error, not an empty result.
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.", nameof(deviceIds));

        // A missing version and a soft-deleted one produce the same error.
        var version = await _db.PackageVersions.Include(v => v.Package)
                          .FirstOrDefaultAsync(v => v.Id == packageVersionId)
                      ?? throw new ArgumentException("Die Paketversion existiert nicht (mehr).", nameof(packageVersionId));
        if (version.IsDeleted) throw new ArgumentException("Die Paketversion existiert nicht (mehr).", nameof(packageVersionId));
        // A withdrawn (disabled) version only blocks Install. Uninstall jobs for it can still be
        // created.
        if (action == JobAction.Install && !version.IsEnabled)
            throw new InvalidOperationException(
                $"Die Version {version.Version} von „{version.Package?.Name}“ ist zurückgezogen und kann nicht verteilt werden.");

        // Duplicate ids collapse here. Ids with no matching device drop out silently, because the
        // query returns only existing, usable devices.
        var distinctIds = deviceIds.Distinct().ToList();
        var activeIds = await _db.Devices
            .Where(d => distinctIds.Contains(d.Id) && d.Status != DeviceStatus.Retired && d.Status != DeviceStatus.Disabled)
            .Select(d => d.Id)
            .ToListAsync();
        // If no selected device is usable, the call fails instead of returning zero created jobs.
        if (activeIds.Count == 0)
            throw new InvalidOperationException("Keines der ausgewählten Geräte kann Aufträge erhalten.");

        // Idempotenz: Geräte mit gleichem, noch offenem (Version × Aktion)-Auftrag werden übersprungen.
        var openOnDevices = await _db.DeploymentJobs
            .Where(j => activeIds.Contains(j.DeviceId)
                        && j.PackageVersionId == version.Id
                        && j.Action == action
                        && (j.Status == JobStatus.Pending || j.Status == JobStatus.Acknowledged
                            || j.Status == JobStatus.Downloading || j.Status == JobStatus.Installing))
            .Select(j => j.DeviceId)
            .Distinct()
            .ToListAsync();

        // Example: 5 usable devices, 2 of them with an open job for the same version and action.
        // That gives 3 to create and 2 skipped. Only Pending, Acknowledged, Downloading and
        // Installing count as open.
        var openSet = openOnDevices.ToHashSet();
        var toCreate = activeIds.Where(id => !openSet.Contains(id)).ToList();
        var skippedAlreadyOpen = activeIds.Count - toCreate.Count;

        // If every device already has an open job, no batch is made and the batch id is null.
        if (toCreate.Count == 0)
            return new JobCreateResult(null, 0, skippedAlreadyOpen);

        // All jobs from this call share one batch id and one creation timestamp.
        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(toCreate.Count);
        foreach (var deviceId in toCreate)
        {
            var job = new DeploymentJob
            {
                BatchId = batchId,
                DeviceId = deviceId,
                PackageVersionId = version.Id,
                Action = action,
                Status = JobStatus.Pending,
                CreatedAtUtc = now,
            };
            // The history entry and the id list read job.Id before any save. Jobs and entries are
            // committed together by the single save below.
            _db.DeploymentJobs.Add(job);
            // Verlaufseintrag am Auftrag.
            _db.JobHistoryEntries.Add(new JobHistoryEntry
            {
                JobId = job.Id,
                TimestampUtc = now,
                OldStatus = null,
                NewStatus = JobStatus.Pending,
                Message = action == JobAction.Install
                    ? $"Installationsauftrag angelegt: {version.Package?.Name} {version.Version}"
                    : $"Deinstallationsauftrag angelegt: {version.Package?.Name} {version.Version}",
                Source = SourceAdmin,
            });
            createdJobIds.Add(job.Id);
        }
        // Publishing comes after the commit, so UI listeners can load the new rows.
        await _db.SaveChangesAsync();
        foreach (var jobId in createdJobIds)
            _events.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        _logger.LogInformation("{Count} Auftrag/Aufträge angelegt (Batch {BatchId}): {Action} {Package} {Version} ({Skipped} übersprungen — bereits offen).",
            createdJobIds.Count, batchId, action, version.Package?.Name, version.Version, skippedAlreadyOpen);
        return new JobCreateResult(batchId, createdJobIds.Count, skippedAlreadyOpen);
    }

    // --- Deinstallation je Paket ---------------------------------------------------------------

    /// <summary>
    /// Legt für ein Paket je ausgewähltem PC einen Deinstallationsauftrag mit dem vertrauenswürdigen Befehl an.
    /// PCs ohne erkannte Installation, ohne Befehl oder mit offenem Deinstallationsauftrag werden gezählt und
    /// übersprungen.
    /// </summary>
    public async Task<UninstallBatchResult> CreateUninstallJobsForPackageAsync(Guid packageId, IReadOnlyCollection<Guid> deviceIds)
    {
        // An empty selection is a caller error.
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein PC muss ausgewählt sein.", nameof(deviceIds));

        // Only the package name is needed later, so the package is read without tracking.
        var package = await _db.Packages.AsNoTracking().FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted)
                      ?? throw new ArgumentException("Das Paket existiert nicht (mehr).", nameof(packageId));

        // Loads the ids of all usable devices into a set for per-device lookup, not only the
        // selected ones.
        var activeIds = (await _db.Devices.AsNoTracking()
            .Where(d => d.Status != DeviceStatus.Retired && d.Status != DeviceStatus.Disabled)
            .Select(d => d.Id)
            .ToListAsync()).ToHashSet();

        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var created = 0;
        var notInstalled = 0;
        var noCommand = 0;
        var skipped = 0;
        var createdJobs = new List<DeploymentJob>();
        // Each distinct device lands in exactly one counter, checked in this order: unusable or
        // already open goes to skipped, no detected installation to notInstalled, missing command
        // or version to noCommand, otherwise created. Example: one disabled, one undetected and
        // one ready gives 0/1/1 with 1 created. Unlike CreateJobsAsync, a batch id is returned
        // even when nothing was created.
        foreach (var deviceId in deviceIds.Distinct())
        {
            if (!activeIds.Contains(deviceId))
            {
                skipped++;
                continue;
            }

            // Runs one uninstall-plan lookup per device.
            var plan = await GetUninstallPlanAsync(deviceId, packageId);
            if (!plan.IsInstalled)
            {
                notInstalled++;
                continue;
            }
            if (plan.HasOpenUninstallJob)
            {
                skipped++;
                continue;
            }
            if (plan.TrustedCommand is null || plan.VersionId is not { } versionId)
            {
                noCommand++;
                continue;
            }

            // Passing false selects the plain history wording, which appends the truncated
            // command.
            var job = AddUninstallJob(batchId, deviceId, versionId, plan.TrustedCommand, now);
            AddUninstallHistory(job, package.Name, plan, plan.TrustedCommand, false, now);
            createdJobs.Add(job);
            created++;
        }
        // One save commits every staged job and history entry.
        await _db.SaveChangesAsync();
        // These events carry the device id as well as the job id.
        foreach (var job in createdJobs)
            _events.Publish(new UiEvent(UiEventType.JobUpdated, job.DeviceId, job.Id));

        _logger.LogInformation("Paket-Deinstallation {Package}: {Created} Auftrag/Aufträge angelegt (Batch {BatchId}); {NotInstalled} nicht erkannt, {NoCommand} ohne vertrauenswürdigen Befehl, {Skipped} übersprungen.",
            package.Name, created, batchId, notInstalled, noCommand, skipped);
        return new UninstallBatchResult(batchId, created, notInstalled, noCommand, skipped);
    }

    /// <summary>
    /// Only stages the job and does not save. The uninstall command is stored on the job itself.
    /// </summary>
    private DeploymentJob AddUninstallJob(Guid batchId, Guid deviceId, Guid versionId, string command, DateTime now)
    {
        var job = new DeploymentJob
        {
            BatchId = batchId,
            DeviceId = deviceId,
            PackageVersionId = versionId,
            Action = JobAction.Uninstall,
            UninstallCommand = command,
            Status = JobStatus.Pending,
            CreatedAtUtc = now,
        };
        _db.DeploymentJobs.Add(job);
        return job;
    }

    private void AddUninstallHistory(DeploymentJob job, string packageName, UninstallPlan plan, string command, bool useRegistryCommand, DateTime now)
    {
        // The installed version is appended when known. Example: "Tool" and "1.2" give "Tool 1.2".
        var label = plan.InstalledVersion is null ? packageName : $"{packageName} {plan.InstalledVersion}";
        // Both wordings cut the command to 300 characters with Truncate. True selects the text
        // saying the command came from the PC's registry and was confirmed by the administrator.
        var message = useRegistryCommand
            ? $"Deinstallationsauftrag angelegt: {label}. Der Befehl stammt aus der Registry "
              + $"des PCs und wurde vom Administrator ausdrücklich bestätigt: {Truncate(command, 300)}"
            : $"Deinstallationsauftrag angelegt: {label} ({Truncate(command, 300)})";
        _db.JobHistoryEntries.Add(new JobHistoryEntry
        {
            JobId = job.Id, TimestampUtc = now,
            OldStatus = null, NewStatus = JobStatus.Pending,
            Message = message, Source = SourceAdmin,
        });
    }

    /// <summary>
    /// Ob ein Befehl ohne Stillschalter wie ein interaktiver Installer aussieht.
    /// </summary>
    internal static bool LooksInteractive(string command)
    {
        // Empty or whitespace input is never reported as interactive.
        if (string.IsNullOrWhiteSpace(command)) return false;
        // Trimming lets EndsWith below see a trailing "/q" or "/s" even when spaces follow.
        var t = command.Trim();
        // Matched as case-insensitive substrings. "/q " carries a space because a bare "/q" would
        // also match inside unrelated switches. A trailing "/q" is handled at 371.
        string[] quiet = ["/qn", "/quiet", "/passive", "/q ", "/silent", "/verysilent", "-silent", "--silent"];
        if (quiet.Any(m => t.Contains(m, StringComparison.OrdinalIgnoreCase))) return false;
        // Example: "msiexec /x {A} /qn" gives false, "setup.exe /S" gives false, "uninstall.exe"
        // gives true.
        return !(t.EndsWith("/q", StringComparison.OrdinalIgnoreCase) || t.EndsWith("/s", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ein Produktcode in geschweifter Schreibweise.
    /// </summary>
    private static string ToBracedProductCode(string code)
    {
        // Whitespace is trimmed first, then any braces at either end. " {A} ", "A" and "{{A}}" all
        // become "{A}".
        var bare = code.Trim().Trim('{', '}');
        return "{" + bare + "}";
    }

    /// <summary>
    /// Skript-Aufträge: je Gerät ein Auftrag.
    /// </summary>
    public async Task<Guid> CreateScriptJobsAsync(IReadOnlyCollection<Guid> deviceIds, Guid scriptId)
    {
        // An empty selection is a caller error.
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein Gerät muss ausgewählt sein.", nameof(deviceIds));

        var script = await _db.Scripts.FirstOrDefaultAsync(s => s.Id == scriptId)
                     ?? throw new ArgumentException("Das Skript existiert nicht (mehr).", nameof(scriptId));
        // A missing script and a soft-deleted one produce the same error. A disabled script is
        // rejected separately.
        if (script.IsDeleted) throw new ArgumentException("Das Skript existiert nicht (mehr).", nameof(scriptId));
        if (!script.IsEnabled)
            throw new InvalidOperationException($"Das Skript „{script.Name}“ ist zurückgezogen und kann nicht verteilt werden.");

        // Duplicates and unknown ids drop out as in CreateJobsAsync.
        var distinctIds = deviceIds.Distinct().ToList();
        var activeIds = await _db.Devices
            .Where(d => distinctIds.Contains(d.Id) && d.Status != DeviceStatus.Retired && d.Status != DeviceStatus.Disabled)
            .Select(d => d.Id)
            .ToListAsync();
        if (activeIds.Count == 0)
            throw new InvalidOperationException("Keines der ausgewählten Geräte kann Aufträge erhalten.");

        // There is no check for open jobs here. Each call gives every usable device a new job in
        // one new batch.
        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var createdJobIds = new List<Guid>(activeIds.Count);
        foreach (var deviceId in activeIds)
        {
            var job = new DeploymentJob
            {
                BatchId = batchId,
                DeviceId = deviceId,
                ScriptId = script.Id,
                Action = JobAction.RunScript,
                Status = JobStatus.Pending,
                CreatedAtUtc = now,
            };
            _db.DeploymentJobs.Add(job);
            _db.JobHistoryEntries.Add(new JobHistoryEntry
            {
                JobId = job.Id, TimestampUtc = now,
                OldStatus = null, NewStatus = JobStatus.Pending,
                Message = $"Skript-Auftrag angelegt: {script.Name} ({script.Kind})", Source = SourceAdmin,
            });
            createdJobIds.Add(job.Id);
        }
        // Jobs and history entries are committed together before any event is published.
        await _db.SaveChangesAsync();
        foreach (var jobId in createdJobIds)
            _events.Publish(new UiEvent(UiEventType.JobUpdated, JobId: jobId));

        _logger.LogInformation("{Count} Skript-Auftrag/Aufträge angelegt (Batch {BatchId}): {Script} ({Kind}).",
            createdJobIds.Count, batchId, script.Name, script.Kind);
        // Only the batch id is returned, with no counts.
        return batchId;
    }
}
