using Microsoft.EntityFrameworkCore;

using AlleNo.Server.Data.Entities;

namespace AlleNo.Server.Services;

public sealed partial class ScheduleService
{
    /// <summary>
    /// Ziel-Geräte eines Laufs: alle aktiven Geräte bzw. nur die der gewählten Art, ohne die,
    /// auf denen derselbe Auftrag (gleiche Paketversion bzw. gleiches Skript) noch offen ist.
    /// </summary>
    private async Task<List<Guid>> ResolveTargetsAsync(ScheduledJob schedule)
    {
        var kind = schedule.TargetKind;
        return await db.Devices
            .Where(d => d.Status == DeviceStatus.Active && (kind == null || d.Kind == kind))
            .Where(d => !db.DeploymentJobs.Any(j => j.DeviceId == d.Id
                && (schedule.PackageVersionId != null
                    ? j.PackageVersionId == schedule.PackageVersionId && j.Action == JobAction.Install
                    : j.ScriptId == schedule.ScriptId)
                && (j.Status == JobStatus.Pending || j.Status == JobStatus.Acknowledged
                    || j.Status == JobStatus.Downloading || j.Status == JobStatus.Installing)))
            .Select(d => d.Id)
            .ToListAsync();
    }
}
