using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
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
    /// <param name="deviceId">The device the package is installed on.</param>
    /// <param name="packageId">The package to uninstall.</param>
    /// <returns>The uninstall plan; <c>IsInstalled</c> is false when the device does not report the package.</returns>
    public async Task<UninstallPlan> GetUninstallPlanAsync(Guid deviceId, Guid packageId)
    {
        IReadOnlyList<PackageStateOnDevice> states = await _matrix.GetForDeviceAsync(deviceId);
        PackageStateOnDevice? state = states.FirstOrDefault(s => s.PackageId == packageId);
        if (state == null)
        {
            return new UninstallPlan { IsInstalled = false };
        }
        var versions = await _db.PackageVersions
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
            // MSI product code is only the fallback when that command is empty or whitespace; with
            // neither there is no trusted command.
            trustedCommand = !string.IsNullOrWhiteSpace(installed.UninstallCommand) ? installed.UninstallCommand
                : string.IsNullOrWhiteSpace(installed.MsiProductCode) ? null : $"msiexec /x {ToBracedProductCode(installed.MsiProductCode)} /qn /norestart";
            trustedVersionLabel = installed.Version;
        }
        // When the installed version isn't among the non-deleted versions, the highest version by
        // VersionComparer is used instead, so VersionId can be set even without a trusted command.
        // It is null when the package has no live versions.
        Guid? versionId = installed == null
            ? versions.OrderByDescending(v => v.Version, Comparer<string>.Create(VersionComparer.Compare)).FirstOrDefault()?.Id
            : installed.Id;
        // These four statuses are the same open set HasActiveJobsAsync uses, so the two views of
        // "open" stay consistent.
        bool hasOpenUninstallJob = await _db.DeploymentJobs.AnyAsync(j => j.DeviceId == deviceId
            && j.Action == JobAction.Uninstall
            && j.PackageVersion!.PackageId == packageId
            && (j.Status == JobStatus.Pending || j.Status == JobStatus.Acknowledged || j.Status == JobStatus.Downloading || j.Status == JobStatus.Installing));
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
}
