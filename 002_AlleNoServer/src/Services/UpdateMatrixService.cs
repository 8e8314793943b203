using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Gleicht die Software-Inventur der PCs mit den Paketen ab: erkannt wird ein Paket am
/// MSI-Produktcode einer seiner Versionen oder an seinem Erkennungsmuster, verglichen wird die
/// gemeldete Version mit der neuesten freigegebenen Paketversion.
/// </summary>
public sealed class UpdateMatrixService
{
    private readonly AlleNoDbContext _db;

    public UpdateMatrixService(AlleNoDbContext db) => _db = db;

    /// <summary>Die auf dem PC erkannten Pakete.</summary>
    public async Task<IReadOnlyList<PackageStateOnDevice>> GetForDeviceAsync(Guid deviceId)
    {
        // The device's own inventory is read even if the device is retired, unlike the fleet views
        // below.
        var software = await _db.SoftwareInventoryItems.AsNoTracking().Where(s => s.DeviceId == deviceId).ToListAsync();
        var states = new List<PackageStateOnDevice>();
        foreach (var package in await LoadPackagesAsync(null))
        {
            var state = Evaluate(package, deviceId, software);
            // Undetected packages are left out, so the list holds only what was found on this PC.
            if (state.State != InstallState.NotInstalled)
                states.Add(state);
        }
        return states;
    }

    /// <summary>Der Zustand des Pakets auf jedem nicht stillgelegten PC.</summary>
    public async Task<IReadOnlyList<PackageStateOnDevice>> GetForPackageAsync(Guid packageId)
    {
        var package = (await LoadPackagesAsync(packageId)).FirstOrDefault();
        // An unknown or deleted package yields an empty list rather than an error.
        if (package is null)
            return [];
        var (devices, software) = await LoadFleetAsync();
        // ILookup returns an empty sequence for a missing key, so a PC without inventory rows
        // evaluates as NotInstalled instead of throwing.
        return devices.Select(d => Evaluate(package, d.Id, software[d.Id])).ToList();
    }

    /// <summary>Je Paket: installiert, veraltet und mit unbekannter Version.</summary>
    public async Task<IReadOnlyList<PackageUpdateSummary>> GetSummaryAsync()
    {
        var (devices, software) = await LoadFleetAsync();
        var summaries = new List<PackageUpdateSummary>();
        foreach (var package in await LoadPackagesAsync(null))
        {
            var states = devices.Select(d => (Device: d, State: Evaluate(package, d.Id, software[d.Id]))).ToList();
            var outdated = states.Where(s => s.State.State == InstallState.UpdateAvailable).ToList();
            var newest = Newest(package);
            summaries.Add(new PackageUpdateSummary
            {
                PackageId = package.Id,
                PackageName = package.Name,
                Vendor = package.Vendor,
                NewestVersion = newest?.Version,
                NewestVersionId = newest?.Id,
                DetectionNamePattern = package.DetectionNamePattern,
                CanDetect = CanDetect(package),
                InstalledCount = states.Count(s => s.State.State != InstallState.NotInstalled),
                OutdatedCount = outdated.Count,
                UnknownVersionCount = states.Count(s => s.State.State == InstallState.InstalledUnknownVersion),
                OutdatedDeviceIds = outdated.Select(s => s.Device.Id).ToList(),
                OutdatedDevices = outdated
                    .Select(s => new OutdatedDeviceInfo(s.Device.Id, s.Device.DisplayName ?? s.Device.Hostname, s.State.InstalledVersion))
                    .ToList(),
            });
        }
        // Sorted here by name, ignoring case in the current culture; the database order is not
        // used.
        return summaries.OrderBy(s => s.PackageName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Deleted versions are filtered in the Include, so they neither detect a product code nor
    /// become the newest version. A null id loads every non-deleted package.
    /// </summary>
    private Task<List<Package>> LoadPackagesAsync(Guid? packageId)
        => _db.Packages.AsNoTracking()
            .Include(p => p.Versions.Where(v => !v.IsDeleted))
            .Where(p => !p.IsDeleted && (packageId == null || p.Id == packageId))
            .ToListAsync();

    private async Task<(List<Device> Devices, ILookup<Guid, SoftwareInventoryItem> Software)> LoadFleetAsync()
    {
        // Retired PCs are left out of every fleet view.
        var devices = await _db.Devices.AsNoTracking().Where(d => d.Status != DeviceStatus.Retired).ToListAsync();
        var ids = devices.Select(d => d.Id).ToList();
        // One query for the whole fleet's inventory instead of one per device.
        var software = await _db.SoftwareInventoryItems.AsNoTracking().Where(s => ids.Contains(s.DeviceId)).ToListAsync();
        return (devices, software.ToLookup(s => s.DeviceId));
    }

    /// <summary>
    /// A package is detectable with a name pattern or with at least one non-deleted version
    /// carrying a product code, enabled or not.
    /// </summary>
    private static bool CanDetect(Package package)
        => !string.IsNullOrWhiteSpace(package.DetectionNamePattern)
           || package.Versions.Any(v => !string.IsNullOrWhiteSpace(v.MsiProductCode));

    /// <summary>Die höchste freigegebene Version.</summary>
    private static PackageVersion? Newest(Package package)
        => package.Versions.Where(v => v.IsEnabled)
            .OrderByDescending(v => v.Version, Comparer<string>.Create(VersionComparer.Compare))
            .FirstOrDefault();

    private static PackageStateOnDevice Evaluate(Package package, Guid deviceId, IEnumerable<SoftwareInventoryItem> software)
    {
        var newest = Newest(package);
        // A product-code hit names the exact version; a pattern hit only the product.
        SoftwareInventoryItem? item = null;
        PackageVersion? matchedVersion = null;
        // The first product-code hit ends the search and overrides an earlier name hit, because it
        // also names the version. Among name hits the first one wins. Disabled versions still
        // match by product code. After the loop matchedVersion is non-null only after a break,
        // since each iteration overwrites it.
        foreach (var candidate in software)
        {
            matchedVersion = package.Versions.FirstOrDefault(v => SoftwareMatcher.ProductCodeMatches(v.MsiProductCode, candidate.ProductCode));
            if (matchedVersion is not null)
            {
                item = candidate;
                break;
            }
            if (item is null && SoftwareMatcher.NameMatches(candidate.DisplayName, package.DetectionNamePattern))
                item = candidate;
        }

        if (item is null)
        {
            return new PackageStateOnDevice
            {
                DeviceId = deviceId, PackageId = package.Id, PackageName = package.Name,
                State = InstallState.NotInstalled, NewestVersion = newest?.Version, NewestVersionId = newest?.Id,
            };
        }

        // Without a product-code hit, the version is looked up by comparing the reported
        // DisplayVersion with each version string.
        matchedVersion ??= string.IsNullOrWhiteSpace(item.DisplayVersion) ? null
            : package.Versions.FirstOrDefault(v => VersionComparer.Compare(v.Version, item.DisplayVersion) == 0);
        // A missing DisplayVersion gives InstalledUnknownVersion even after a product-code hit.
        // With no enabled version, any known version counts as UpToDate. Otherwise the sign of the
        // comparison against the newest version decides.
        var state = string.IsNullOrWhiteSpace(item.DisplayVersion) ? InstallState.InstalledUnknownVersion
            : newest is null ? InstallState.UpToDate
            : VersionComparer.Compare(item.DisplayVersion, newest.Version) switch
            {
                < 0 => InstallState.UpdateAvailable,
                0 => InstallState.UpToDate,
                _ => InstallState.NewerThanPackage,
            };
        return new PackageStateOnDevice
        {
            DeviceId = deviceId,
            PackageId = package.Id,
            PackageName = package.Name,
            State = state,
            InstalledDisplayName = item.DisplayName,
            InstalledVersion = item.DisplayVersion,
            InstalledProductCode = item.ProductCode,
            InstalledQuietUninstallString = item.QuietUninstallString,
            InstalledVersionId = matchedVersion?.Id,
            NewestVersion = newest?.Version,
            NewestVersionId = newest?.Id,
        };
    }
}
