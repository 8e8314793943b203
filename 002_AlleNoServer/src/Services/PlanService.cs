using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Verwaltung von Ablaufplänen.
///
/// Ein Ablaufplan ist eine geordnete Liste von Schritten – jeder Schritt benennt
/// genau ein Paket oder ein Skript. Pro PC gibt es einen Durchlauf; der jeweils
/// nächste Schritt wird über <see cref="JobService.AdvancePlanRunAsync"/> als
/// Auftrag angelegt.
///
/// Änderungen werden per UiEvent an die Oberfläche gemeldet.
/// </summary>
public sealed class PlanService
{
    private readonly AlleNoDbContext db;
    private readonly JobService jobs;
    private readonly UiEventService events;
    private readonly ILogger<PlanService> logger;

    public const int MaxNameLength = 120;

    /// <summary>Obergrenze für die Zahl der Schritte eines Ablaufplans.</summary>
    public const int MaxStepsPerPlan = 50;

    public PlanService(
        AlleNoDbContext db, JobService jobs, UiEventService events, ILogger<PlanService> logger)
    {
        this.db = db;
        this.jobs = jobs;
        this.events = events;
        this.logger = logger;
    }

    // --- Lesen -------------------------------------------------------------

    /// <summary>
    /// Ablaufpläne für die Übersicht: sortiert nach Name, mit Schrittzahl, der
    /// Schrittfolge als Text („Basis → Office → …"), der Zahl fehlerhafter Schritte
    /// und der Zahl laufender Durchläufe.
    /// </summary>
    public async Task<IReadOnlyList<PlanListItem>> GetPlansAsync()
    {
        var rows = await db.Plans
            .AsNoTracking()
            .Where(p => !p.IsDeleted)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Description,
                p.UpdatedAtUtc,
                Steps = p.Steps.OrderBy(s => s.Order).Select(s => new
                {
                    s.Order,
                    PackageName = s.Package != null ? s.Package.Name : null,
                    PackageDeleted = s.Package != null && s.Package.IsDeleted,
                    PackageHasVersion = s.Package != null
                        && s.Package.Versions.Any(v => v.IsEnabled && !v.IsDeleted),
                    ScriptName = s.Script != null ? s.Script.Name : null,
                    ScriptDeleted = s.Script != null && s.Script.IsDeleted
                }).ToList(),
                RunningCount = db.PlanRuns.Count(r =>
                    r.PlanId == p.Id && r.Status == PlanRunStatus.Running)
            })
            .ToListAsync();

        var result = rows.Select(p => new PlanListItem
        {
            Id = p.Id,
            Name = p.Name,
            Description = p.Description,
            StepCount = p.Steps.Count,
            StepSummary = string.Join(" → ", p.Steps.Select(s => s.PackageName ?? s.ScriptName ?? "?")),
            BrokenStepCount = p.Steps.Count(s =>
                (s.PackageName != null && (s.PackageDeleted || !s.PackageHasVersion))
                || (s.ScriptName != null && s.ScriptDeleted)
                || (s.PackageName == null && s.ScriptName == null)),
            RunningCount = p.RunningCount,
            UpdatedAtUtc = p.UpdatedAtUtc
        });

        // Sorting happens in memory with the current culture and ignores case, so "basis" and
        // "Basis" sort together.
        return result.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Ein Ablaufplan samt Schritten, inklusive Verweisen – für den Editor.</summary>
    public Task<Plan?> GetPlanAsync(Guid planId) =>
        db.Plans
            .Include(p => p.Steps.OrderBy(s => s.Order))
                .ThenInclude(s => s.Package)
            .Include(p => p.Steps.OrderBy(s => s.Order))
                .ThenInclude(s => s.Script)
            .FirstOrDefaultAsync(p => p.Id == planId && !p.IsDeleted);

    /// <summary>Die jüngsten Durchläufe (neueste zuerst).</summary>
    public async Task<IReadOnlyList<PlanRunListItem>> GetRunsAsync(int limit = 100) =>
        await db.PlanRuns
            .AsNoTracking()
            .OrderByDescending(r => r.StartedAtUtc)
            .Take(limit)
            .Select(r => new PlanRunListItem
            {
                Id = r.Id,
                PlanName = r.Plan!.Name,
                DeviceId = r.DeviceId,
                DeviceName = r.Device!.DisplayName ?? r.Device.Hostname,
                Status = r.Status,
                CurrentStepOrder = r.CurrentStepOrder,
                TotalSteps = r.TotalSteps,
                FailedSteps = r.FailedSteps,
                Note = r.Note,
                StartedAtUtc = r.StartedAtUtc,
                FinishedAtUtc = r.FinishedAtUtc
            })
            .ToListAsync();

    // --- Schreiben ---------------------------------------------------------

    /// <summary>
    /// Legt einen Ablaufplan neu an (<paramref name="planId"/> = null) oder ersetzt
    /// bei vorhandener Id Namen, Hinweis und die Schrittfolge. Die bisherigen Schritte
    /// werden gelöscht und neu angelegt. Gleichnamige Pläne sind verboten.
    /// </summary>
    public async Task<Plan> SavePlanAsync(
        Guid? planId, string name, string? description, IReadOnlyList<PlanStepDraft> steps)
    {
        name = name?.Trim() ?? string.Empty;
        if (name.Length == 0)
            throw new ArgumentException("Bitte einen Namen für den Ablaufplan angeben.");
        // A name that is too long is cut to 120 characters rather than rejected. The duplicate
        // check below uses the shortened name.
        if (name.Length > MaxNameLength)
            name = name[..MaxNameLength];
        if (steps.Count == 0)
            throw new ArgumentException("Ein Ablaufplan braucht mindestens einen Schritt.");
        if (steps.Count > MaxStepsPerPlan)
            throw new ArgumentException($"Ein Ablaufplan darf höchstens {MaxStepsPerPlan} Schritte haben.");
        foreach (var step in steps)
        {
            // A step must name exactly one of the two. Both null or both set is rejected.
            if ((step.PackageId is null) == (step.ScriptId is null))
                throw new ArgumentException("Jeder Schritt muss genau ein Paket oder ein Skript benennen.");
        }

        // When an existing plan is saved, it is left out of the duplicate check so it can keep its
        // own name. Deleted plans never count.
        if (await db.Plans.AnyAsync(p => !p.IsDeleted && p.Name == name && (planId == null || p.Id != planId)))
            throw new ArgumentException($"Es gibt bereits einen Ablaufplan mit dem Namen „{name}“.");

        var now = DateTime.UtcNow;
        await using var transaction = await db.Database.BeginTransactionAsync();
        Plan plan;
        // A given id that matches no plan, or only a deleted one, throws instead of creating a new
        // plan.
        if (planId is { } existingId)
        {
            plan = await db.Plans.FirstOrDefaultAsync(p => p.Id == existingId && !p.IsDeleted)
                ?? throw new ArgumentException("Dieser Ablaufplan existiert nicht (mehr).");
            // The old steps are deleted directly in the database at this point, before
            // SaveChangesAsync runs. The new steps added below are stored only by that later save;
            // both run in the transaction above, so a failed save keeps the old steps.
            await db.PlanSteps.Where(s => s.PlanId == existingId).ExecuteDeleteAsync();
            plan.Name = name;
            plan.Description = Trimmed(description);
            plan.UpdatedAtUtc = now;
        }
        else
        {
            plan = new Plan
            {
                Name = name,
                Description = Trimmed(description),
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };
            db.Plans.Add(plan);
        }

        // Orders are renumbered from 1 in list order on every save. Three drafts therefore always
        // become 1, 2 and 3, whatever numbers the plan had before.
        var order = 1;
        // ToList runs the projection once, so order++ advances exactly once per step.
        var stepEntities = steps.Select(step => new PlanStep
        {
            PlanId = plan.Id,
            Order = order++,
            PackageId = step.PackageId,
            ScriptId = step.ScriptId,
            ContinueOnError = step.ContinueOnError
        }).ToList();
        db.PlanSteps.AddRange(stepEntities);

        await db.SaveChangesAsync();
        await transaction.CommitAsync();
        events.Publish(new UiEvent(UiEventType.PlanChanged));
        logger.LogInformation(
            "Ablaufplan {Name} mit {Steps} Schritt(en) gespeichert.", plan.Name, stepEntities.Count);
        return plan;
    }

    /// <summary>
    /// Löscht einen Ablaufplan – aber nicht, solange auf einem PC ein Durchlauf läuft.
    /// Der Plan wird nur als gelöscht markiert; abgeschlossene Durchläufe bleiben als
    /// Verlauf erhalten.
    /// </summary>
    public async Task<(bool Ok, string? Error)> DeletePlanAsync(Guid planId)
    {
        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Id == planId && !p.IsDeleted);
        if (plan is null) return (false, "Dieser Ablaufplan existiert nicht (mehr).");

        var running = await db.PlanRuns.CountAsync(r =>
            r.PlanId == planId && r.Status == PlanRunStatus.Running);
        // Only running runs block the delete. Finished runs stay linked to the plan that is now
        // marked deleted.
        if (running > 0)
            return (false, $"Es laufen noch {running} Durchlauf/Durchläufe dieses Plans. " +
                "Bitte abwarten oder unten abbrechen.");

        plan.IsDeleted = true;
        plan.UpdatedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();
        events.Publish(new UiEvent(UiEventType.PlanChanged));
        logger.LogInformation("Ablaufplan {Name} gelöscht.", plan.Name);
        return (true, null);
    }

    /// <summary>
    /// Ergebnis eines Plan-Starts: welche PCs einen Durchlauf bekommen haben
    /// (mit gemeinsamer Batch-Id) und welche übersprungen wurden.
    /// </summary>
    public sealed record StartResult(Guid BatchId, int Started, int Skipped, string? SkipReason);

    /// <summary>
    /// Startet einen Ablaufplan auf den angehakten PCs: je PC ein
    /// <see cref="PlanRun"/> (gemeinsame Batch-Id) und der erste Schritt als
    /// Auftrag. PCs, auf denen dieser Plan schon läuft, werden übersprungen –
    /// ein zweiter Start würde dieselbe Software doppelt installieren.
    /// Stillgelegte und gesperrte PCs werden ebenfalls übersprungen.
    /// </summary>
    public async Task<StartResult> StartAsync(Guid planId, IReadOnlyCollection<Guid> deviceIds)
    {
        if (deviceIds.Count == 0)
            throw new ArgumentException("Mindestens ein PC muss ausgewählt sein.", nameof(deviceIds));

        var plan = await db.Plans
            .Include(p => p.Steps.OrderBy(s => s.Order))
            .FirstOrDefaultAsync(p => p.Id == planId && !p.IsDeleted)
            ?? throw new ArgumentException("Dieser Ablaufplan existiert nicht (mehr).", nameof(planId));
        // Plans saved through SavePlanAsync always have steps. This check covers plans whose steps
        // are gone.
        if (plan.Steps.Count == 0)
            throw new InvalidOperationException("Der Ablaufplan hat keine Schritte.");

        // Duplicates collapse here, so one start gives a PC at most one run.
        var distinctIds = deviceIds.Distinct().ToList();

        // Gesperrte und stillgelegte PCs bekommen keinen Durchlauf.
        var targets = await db.Devices
            .Where(d => distinctIds.Contains(d.Id)
                && d.Status != DeviceStatus.Disabled
                && d.Status != DeviceStatus.Retired)
            .Select(d => d.Id)
            .ToListAsync();

        // Only running runs of this plan block a PC. A running run of another plan does not.
        var alreadyRunning = await db.PlanRuns
            .Where(r => r.PlanId == planId && r.Status == PlanRunStatus.Running
                && targets.Contains(r.DeviceId))
            .Select(r => r.DeviceId)
            .ToListAsync();
        var startable = targets.Except(alreadyRunning).ToList();

        // The message points to already running runs if any selected PC had one. Otherwise every
        // PC was locked, retired or unknown.
        if (startable.Count == 0)
            throw new InvalidOperationException(alreadyRunning.Count > 0
                ? "Auf allen gewählten PCs läuft dieser Ablaufplan bereits."
                : "Keiner der gewählten PCs kann Aufträge erhalten.");

        var batchId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var runs = new List<PlanRun>(startable.Count);
        foreach (var deviceId in startable)
        {
            var run = new PlanRun
            {
                PlanId = plan.Id,
                DeviceId = deviceId,
                BatchId = batchId,
                CurrentStepOrder = 0,
                TotalSteps = plan.Steps.Count,
                Status = PlanRunStatus.Running,
                StartedAtUtc = now
            };
            db.PlanRuns.Add(run);
            runs.Add(run);
        }
        // The runs are saved before AdvancePlanRunAsync is called, because that method receives
        // only the run id.
        await db.SaveChangesAsync();

        // Erst nach dem Speichern den ersten Schritt je Durchlauf anstoßen.
        foreach (var run in runs)
            await jobs.AdvancePlanRunAsync(run.Id);

        events.Publish(new UiEvent(UiEventType.PlanChanged));
        logger.LogInformation(
            "Ablaufplan {Name} auf {Count} PC(s) gestartet (Batch {BatchId}); {Skipped} übersprungen.",
            plan.Name, runs.Count, batchId, distinctIds.Count - startable.Count);

        // This counts distinct ids, so a PC ticked twice counts once. Ids that match no device
        // count as skipped too. With 5 distinct ids, one retired PC and one PC already running
        // this plan, 3 runs start and 2 are skipped.
        var skipped = distinctIds.Count - startable.Count;
        // When both kinds of skip happen in one start, the reason given is "läuft dort bereits" as
        // soon as at least one PC was skipped for that.
        var skipReason = skipped == 0 ? null
            : alreadyRunning.Count > 0 ? "läuft dort bereits" : "stillgelegt oder gesperrt";
        return new StartResult(batchId, runs.Count, skipped, skipReason);
    }

    /// <summary>
    /// Bricht einen Durchlauf ab: der offene Schritt-Auftrag wird storniert
    /// und der Durchlauf steht bei <see cref="PlanRunStatus.Cancelled"/>.
    /// Ein bereits abgeschlossener Durchlauf bleibt unberührt.
    /// </summary>
    public async Task<bool> CancelRunAsync(Guid runId)
    {
        var run = await db.PlanRuns.FirstOrDefaultAsync(r => r.Id == runId);
        // Unknown runs and runs that are no longer Running return false and change nothing.
        if (run is null || run.Status != PlanRunStatus.Running) return false;

        // The job id is kept before it is cleared on the run, so the step job can still be
        // cancelled afterwards.
        var currentJobId = run.CurrentJobId;
        run.Status = PlanRunStatus.Cancelled;
        run.Note = "Vom Administrator abgebrochen.";
        run.CurrentJobId = null;
        run.FinishedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync();

        // The job is cancelled only after the run is stored as Cancelled.
        if (currentJobId is { } jobId)
            await jobs.CancelAsync(jobId);

        events.Publish(new UiEvent(UiEventType.PlanChanged, run.DeviceId));
        logger.LogInformation("Ablaufplan-Durchlauf {RunId} abgebrochen.", runId);
        return true;
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as null, never as an empty string.
    /// </summary>
    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
