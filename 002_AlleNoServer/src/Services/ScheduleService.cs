/*
 * Manages recurring jobs. Create, enable and delete calls each save at once and publish a
 * SchedulesChanged UI event. The background service calls RunDueSchedulesAsync, which loads
 * enabled schedules whose NextRunUtc has passed and moves each one's run times forward. It then
 * resolves the target devices for each schedule and has JobService create install or script jobs
 * for them. All schedule changes are saved together in one final SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;

using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;

/// <summary>
/// Wiederkehrende Aufträge: Verwaltung der Zeitpläne und das Auslösen fälliger
/// Pläne durch den Hintergrunddienst.
/// </summary>
public sealed partial class ScheduleService(
    AlleNoDbContext db,
    JobService jobs,
    UiEventService events,
    ILogger<ScheduleService> logger)
{
    /// <summary>Intervall-Vorgaben für das UI (Stunden).</summary>
    public static readonly (int Hours, string Label)[] IntervalPresets =
    [
        (1, "Stündlich"),
        (6, "Alle 6 Stunden"),
        (24, "Täglich"),
        (168, "Wöchentlich"),
    ];

    public async Task<IReadOnlyList<ScheduledJob>> GetSchedulesAsync()
        => await db.ScheduledJobs.AsNoTracking()
            .Include(s => s.PackageVersion).ThenInclude(v => v!.Package)
            .Include(s => s.Script)
            .OrderBy(s => s.Name)
            .ToListAsync();

    public async Task<ScheduledJob> CreateAsync(ScheduledJobRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Bitte einen Namen für den Plan eingeben.");
        }

        // The two null checks compare equal when both IDs are null or both are set, so exactly one
        // must be given. For example, with both null, true == true and the request is rejected.
        if ((request.PackageVersionId is null) == (request.ScriptId is null))
        {
            throw new ArgumentException("Bitte genau ein Paket ODER ein Skript auswählen.");
        }

        // 2160 hours is 90 days × 24. The list pattern also rejects zero and negative intervals.
        if (request.IntervalHours is < 1 or > 2160)
        {
            throw new ArgumentException("Das Intervall muss zwischen 1 Stunde und 90 Tagen liegen.");
        }

        var schedule = new ScheduledJob
        {
            Name = request.Name.Trim(),
            PackageVersionId = request.PackageVersionId,
            ScriptId = request.ScriptId,
            TargetKind = request.TargetKind,
            IntervalHours = request.IntervalHours,
            IsEnabled = true,
            CreatedAtUtc = DateTime.UtcNow,
            // Sofort fällig — der erste Lauf geschieht beim nächsten Dienst-Zyklus.
            NextRunUtc = DateTime.UtcNow,
        };

        db.ScheduledJobs.Add(schedule);
        await db.SaveChangesAsync();

        events.Publish(new UiEvent(UiEventType.SchedulesChanged));
        logger.LogInformation("Wiederkehrender Auftrag „{Name}“ angelegt (alle {Hours} h).",
            schedule.Name, schedule.IntervalHours);
        return schedule;
    }

    public async Task<bool> SetEnabledAsync(Guid id, bool enabled)
    {
        var schedule = await db.ScheduledJobs.FirstOrDefaultAsync(s => s.Id == id);
        if (schedule is null)
        {
            return false;
        }

        schedule.IsEnabled = enabled;
        // Enabling makes the schedule due at once. Disabling leaves NextRunUtc as it is, but the
        // due query skips disabled schedules.
        if (enabled)
        {
            schedule.NextRunUtc = DateTime.UtcNow;
        }
        await db.SaveChangesAsync();

        events.Publish(new UiEvent(UiEventType.SchedulesChanged));
        return true;
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        var schedule = await db.ScheduledJobs.FirstOrDefaultAsync(s => s.Id == id);
        if (schedule is null)
        {
            return false;
        }

        db.ScheduledJobs.Remove(schedule);
        await db.SaveChangesAsync();

        events.Publish(new UiEvent(UiEventType.SchedulesChanged));
        logger.LogInformation("Wiederkehrender Auftrag „{Name}“ gelöscht.", schedule.Name);
        return true;
    }

    /// <summary>
    /// Löst alle Pläne aus, deren Fälligkeit erreicht ist. Wird vom
    /// Hintergrunddienst aufgerufen. Rückgabewert: Anzahl neu angelegter Aufträge.
    /// </summary>
    public async Task<int> RunDueSchedulesAsync()
    {
        var now = DateTime.UtcNow;
        // This query is tracked, unlike the read query above, so the LastRunUtc and NextRunUtc
        // changes made in RunScheduleAsync are written by the save below.
        var due = await db.ScheduledJobs
            .Where(s => s.IsEnabled && s.NextRunUtc <= now)
            .ToListAsync();

        var created = 0;
        foreach (var schedule in due)
        {
            created += await RunScheduleAsync(schedule, now);
        }

        if (due.Count > 0)
        {
            // One save covers all due schedules. It is skipped when nothing was due.
            await db.SaveChangesAsync();
        }
        return created;
    }

    private async Task<int> RunScheduleAsync(ScheduledJob schedule, DateTime now)
    {
        // The times advance before targets are resolved or jobs are created. A schedule with no
        // targets, or one whose job creation fails, therefore waits a full interval instead of
        // firing again next cycle.
        schedule.LastRunUtc = now;
        // The next run is counted from the actual run time, not from the old NextRunUtc. Example:
        // a 6‑hour plan due at 08:00 but run at 08:20 is next due at 14:20.
        schedule.NextRunUtc = now.AddHours(schedule.IntervalHours);

        var targets = await ResolveTargetsAsync(schedule);
        if (targets.Count == 0)
        {
            logger.LogInformation("Plan „{Name}“: keine Ziel-Geräte ohne offenen gleichen Auftrag — nichts angelegt.",
                schedule.Name);
            return 0;
        }

        try
        {
            if (schedule.PackageVersionId is { } versionId)
            {
                await jobs.CreateJobsAsync(targets, versionId, JobAction.Install);
            }
            else if (schedule.ScriptId is { } scriptId)
            {
                await jobs.CreateScriptJobsAsync(targets, scriptId);
            }
            logger.LogInformation("Plan „{Name}“: {Count} Auftrag/Aufträge angelegt.", schedule.Name, targets.Count);
            return targets.Count;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            logger.LogWarning("Plan „{Name}“ konnte nicht ausgeführt werden: {Message}", schedule.Name, ex.Message);
            return 0;
        }
    }
}
