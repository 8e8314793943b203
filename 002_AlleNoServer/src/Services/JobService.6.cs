using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using AlleNo.Shared.Models;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

public sealed partial class JobService
{
    /// <summary>
    /// Computes the uninstall the UI should offer for a given (device, package). A trusted command
    /// comes from the installed package version: its own uninstall command, or an msiexec call
    /// built from its MSI product code. The registry's quiet uninstall string is offered
    /// alongside, flagged when it looks interactive. Also reports whether an uninstall job for
    /// this package is already open on the device.
    /// </summary>
    /// <param name="packageId">The package to uninstall.</param>
    /// <param name="deviceId">The device the package is installed on.</param>
    /// <returns>The uninstall plan; <c>IsInstalled</c> is false when the device does not report the package.</returns>
    public async Task<UninstallPlan> GetUninstallPlanAsync(Guid packageId, Guid deviceId)
    {
        IReadOnlyList<PackageStateOnDevice> states = await atd.GetForDeviceAsync(deviceId);
        PackageStateOnDevice? state = states.FirstOrDefault(s => s.PackageId == packageId);
        if (state == null)
        {
            return new UninstallPlan { IsInstalled = false };
        }
        var versions = await ata.PackageVersions
            .AsNoTracking()
            .Where(v => v.PackageId == packageId && v.IsDeleted == false)
            .Select(v => new { v.Id, v.Version, v.MsiProductCode, v.UninstallCommand })
            .ToListAsync();
        // There is no trusted command when the reported version was deleted or is unknown.
        var installed = versions.FirstOrDefault(v => v.Id == state.InstalledVersionId);
        string? trustedCommand = null;
        string? trustedVersionLabel = null;
        if (installed != null)
        {
            // A package version's own uninstall command wins, and the msiexec line built from its
            // MSI product code is only the fallback when that command is empty or whitespace.
            string command = !string.IsNullOrWhiteSpace(installed.UninstallCommand) ? installed.UninstallCommand : $"msiexec /x {ToBracedProductCode(installed.MsiProductCode)} /qn /norestart";
            trustedCommand = command;
            trustedVersionLabel = installed.Version;
        }
        // When the installed version isn't among the non-deleted versions, the highest version by
        // VersionComparer is used instead, so VersionId can be set even without a trusted command.
        // It is null when the package has no live versions.
        Guid? versionId = installed == null
            ? versions.OrderByDescending(v => v.Version, Comparer<string>.Create(VersionComparer.Compare)).FirstOrDefault()?.Id
            : new Guid?(installed.Id);
        // These four statuses are the same open set HasOpenJobsAsync uses, so the two views of
        // "open" stay consistent.
        bool hasOpenUninstallJob = await ata.DeploymentJobs.AnyAsync(j => j.DeviceId == deviceId
            && j.Action == JobAction.Uninstall
            && j.PackageVersion.PackageId == packageId
            && (j.Status == JobStatus.Idle || j.Status == JobStatus.InProgress || j.Status == JobStatus.InstallQueued || j.Status == JobStatus.ReinstallRequired));
        return new UninstallPlan
        {
            IsInstalled = true,
            InstalledDisplayName = state.InstalledDisplayName,
            InstalledVersion = state.InstalledVersion,
            TrustedCommand = trustedCommand,
            TrustedVersionLabel = trustedVersionLabel,
            RegistryCommand = string.IsNullOrWhiteSpace(state.InstalledQuietUninstallString)
                ? null
                : state.InstalledQuietUninstallString.Trim(),
            RegistryCommandLooksInteractive = LooksInteractive(state.InstalledQuietUninstallString),
            VersionId = versionId,
            HasOpenUninstallJob = hasOpenUninstallJob
        };
    }

    private async Task<bool> HasOpenJobsAsync(Guid deviceId)
    {
        var jobs = await (from j in ata.DeploymentJobs
                          where j.DeviceId == deviceId && (j.Status == JobStatus.Idle || j.Status == JobStatus.InProgress || j.Status == JobStatus.InstallQueued || j.Status == JobStatus.ReinstallRequired)
                          select new { j.Action, j.Status }).ToListAsync();
        // Returning early here skips the device query when nothing is open.
        if (jobs.Count == 0)
        {
            return false;
        }
        // Any open job that isn't Idle makes the device busy, whatever actions it supports.
        if (jobs.Any(j => j.Status != JobStatus.Idle))
        {
            return true;
        }
        // The result is null when the device row is absent, and the null goes to
        // GetSupportedActionsForDevice unchanged.
        string? supportedActionsCsv = await (from d in ata.Devices.AsNoTracking()
                                             where d.Id == deviceId
                                             select d.SupportedActionsCsv).FirstOrDefaultAsync();
        // Only Idle jobs are left: they count as open when the device can actually run one of them.
        return jobs.Any(j => GetSupportedActionsForDevice(supportedActionsCsv).Contains(j.Action));
    }
}
