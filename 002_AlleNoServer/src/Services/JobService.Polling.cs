/*
 * Returns the pending jobs a device should run now, as DTOs, oldest first. It reads the device's
 * status and supported actions, loads its due pending jobs with package and script data, drops
 * actions the device can't run, then maps each job. The sender name and failure-notification flag
 * are looked up once per poll, only when a job needs them. All reads are untracked.
 */
using AlleNo.Shared.Dtos;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

public sealed partial class JobService
{
    public async Task<IReadOnlyList<JobDto>> PollPendingJobsForDeviceAsync(Guid deviceId)
    {
        var device = await _db.Devices
            .AsNoTracking()
            .Where(d => d.Id == deviceId)
            .Select(d => new { d.Status, d.SupportedActionsCsv })
            .FirstOrDefaultAsync();

        // An unknown or non-online device gets an empty list, not an error.
        if (device is null || device.Status != DeviceStatus.Online)
        {
            return Array.Empty<JobDto>();
        }

        // Captured once, so every job is compared against one instant; a job with a later
        // NextAttemptNotBeforeUtc waits for a later poll.
        var now = DateTime.UtcNow;

        var jobs = await _db.DeploymentJobs
            .AsNoTracking()
            .Include(j => j.PackageVersion)
                .ThenInclude(v => v.Package)
            .Include(j => j.Script)
            .Where(j => j.DeviceId == deviceId
                && j.Status == JobStatus.Pending
                && (j.NextAttemptNotBeforeUtc == null || j.NextAttemptNotBeforeUtc <= now))
            .OrderBy(j => j.CreatedAtUtc)
            .ToListAsync();

        // Jobs whose action the device's agent cannot run wait for its update.
        var filtered = jobs.Where(j => DeviceSupportsAction(device.SupportedActionsCsv, j.Action)).ToList();

        var addUpdatePending = filtered.Any(j => j.Action == JobAction.AddUpdate);
        string? messageSender = null;
        // Without an AddUpdate job the lookup is skipped and every DTO carries a null sender.
        if (addUpdatePending)
        {
            messageSender = await _agentLifecycleService.GetMessageSenderNameAsync();
        }

        var hasPackageChangeJob = filtered.Any(j =>
            j.Action is JobAction.Install or JobAction.Retry or JobAction.Uninstall);
        // The && short-circuit skips the SMTP check when no install, retry or uninstall job
        // exists; the flag is copied onto every DTO.
        var notifyItOnFailure = hasPackageChangeJob && await _agentLifecycleService.IsSmtpConfiguredAsync();

        // Package and script fields come out null for jobs lacking either.
        return filtered.Select(j => new JobDto(
            j.Id,
            j.DeviceId,
            j.Action,
            j.PackageVersionId,
            j.PackageVersion?.Package?.PackageId,
            j.PackageVersion?.Package?.Name,
            j.PackageVersion?.Version,
            j.PackageVersion?.FileName,
            j.PackageVersion?.Sha256,
            j.PackageVersion?.FileSizeBytes,
            j.Script?.Language,
            j.Script?.Timeout,
            j.Script?.ExecuteAsSystem,
            j.RunAsLoggedInUser,
            j.Script?.FileUrl,
            j.ScriptId,
            messageSender,
            notifyItOnFailure
        )).ToList();
    }
}
