using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Packaging;

/// <summary>
/// Pakete und ihre Versionen: anlegen, bearbeiten, freigeben/zurückziehen und (weich) löschen.
/// Hochgeladene Dateien wandern dabei aus dem Upload-Ordner in den <see cref="PackageStore"/>.
/// </summary>
public sealed partial class PackageService
{
    private readonly AlleNoDbContext _db;
    private readonly PackageStore _store;
    private readonly SecretProtector _secrets;
    private readonly UiEventService _events;

    public PackageService(AlleNoDbContext db, PackageStore store, SecretProtector secrets, UiEventService events)
    {
        _db = db;
        _store = store;
        _secrets = secrets;
        _events = events;
    }

    /// <summary>Alle nicht gelöschten Pakete mit ihren Versionen, je Paket die neueste zuerst.</summary>
    public async Task<IReadOnlyList<Package>> GetPackagesAsync()
    {
        // The filtered Include keeps soft-deleted versions out. AsNoTracking means the reordered
        // Versions list is never saved back.
        var packages = await _db.Packages.AsNoTracking()
            .Include(p => p.Versions.Where(v => !v.IsDeleted))
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.Name)
            .ToListAsync();
        packages.ForEach(SortVersions);
        return packages;
    }

    public async Task<Package?> GetPackageAsync(Guid id)
    {
        var package = await _db.Packages.AsNoTracking()
            .Include(p => p.Versions.Where(v => !v.IsDeleted))
            .FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted);
        if (package is not null)
            SortVersions(package);
        return package;
    }

    /// <summary>
    /// Null and empty group names are excluded.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetGroupNamesAsync()
        => await _db.Packages.Where(p => !p.IsDeleted && p.GroupName != null && p.GroupName != "")
            .Select(p => p.GroupName!).Distinct().OrderBy(g => g).ToListAsync();

    public async Task<PackageVersion> CreatePackageWithVersionAsync(
        string name, string? vendor, string? description, CreatePackageVersionRequest request, string? groupName)
    {
        // Validation runs before anything is added to the context, so rejected input leaves
        // nothing tracked.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Bitte einen Paketnamen angeben.", nameof(name));
        ValidateVersion(request);
        var now = DateTime.UtcNow;
        var package = new Package
        {
            Name = name.Trim(),
            Vendor = Clean(vendor),
            Description = Clean(description),
            GroupName = Clean(groupName),
            MsiUpgradeCode = Clean(request.MsiUpgradeCode),
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        };
        // Add assigns the Guid key, which AddVersionToAsync reads as PackageId. The package is
        // saved together with its first version.
        _db.Packages.Add(package);
        try
        {
            return await AddVersionToAsync(package, request);
        }
        catch
        {
            // The context lives as long as the page: an unsaved package must not be stored by a later save.
            _db.Entry(package).State = EntityState.Detached;
            throw;
        }
    }

    public async Task<PackageVersion> AddVersionAsync(Guid packageId, CreatePackageVersionRequest request)
    {
        var package = await _db.Packages.FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted)
                      ?? throw new ArgumentException("Das Paket existiert nicht (mehr).", nameof(packageId));
        // Validation comes after the lookup, so an unknown package is reported before invalid
        // version input.
        ValidateVersion(request);
        package.UpdatedAtUtc = DateTime.UtcNow;
        return await AddVersionToAsync(package, request);
    }

    /// <summary>
    /// A network-share version keeps only its path and credentials. An uploaded version moves its
    /// temp file into a folder named after the version Id.
    /// </summary>
    private async Task<PackageVersion> AddVersionToAsync(Package package, CreatePackageVersionRequest request)
    {
        var version = new PackageVersion
        {
            Id = Guid.NewGuid(),
            PackageId = package.Id,
            Version = request.Version.Trim(),
            VersionNormalized = Normalize(request.Version),
            SourceType = request.SourceType,
            InstallerType = InstallerTypeOf(request.OriginalFileName),
            OriginalFileName = request.OriginalFileName,
            Sha256 = Clean(request.Sha256)?.ToLowerInvariant(),
            InstallArgs = request.InstallArgs?.Trim() ?? "",
            UninstallCommand = Clean(request.UninstallCommand),
            SuccessExitCodes = Clean(request.SuccessExitCodes),
            TimeoutMinutes = request.TimeoutMinutes,
            RebootBehavior = RebootBehavior.Never,
            MsiProductCode = Clean(request.MsiProductCode),
            MsiUpgradeCode = Clean(request.MsiUpgradeCode),
            MsiProductVersion = Clean(request.MsiProductVersion),
            Notes = Clean(request.Notes),
            IsEnabled = request.IsEnabled,
            CreatedAtUtc = DateTime.UtcNow,
        };

        if (request.SourceType == PackageSourceType.NetworkShare)
        {
            if (string.IsNullOrWhiteSpace(request.NetworkPath))
                throw new ArgumentException("Bitte den Netzwerkpfad der Installationsdatei angeben.");
            version.NetworkPath = request.NetworkPath.Trim();
            version.NetworkUser = Clean(request.NetworkUser);
            // The share password is stored only in protected form. A blank password becomes null
            // before protection.
            version.NetworkPasswordEncrypted = _secrets.Protect(Clean(request.NetworkPassword));
        }
        else
        {
            var temp = _store.GetUploadTempPath(request.TempUploadId);
            if (!File.Exists(temp))
                throw new InvalidOperationException("Die hochgeladene Datei ist nicht mehr vorhanden — bitte erneut hochladen.");
            // A folder per version Id ("N" = 32 hex digits) keeps equal file names of different
            // versions apart. GetFileName strips any directory part from the uploaded name.
            version.StorageRelativePath = Path.Combine(version.Id.ToString("N"), Path.GetFileName(request.OriginalFileName));
            var target = _store.GetAbsolutePath(version.StorageRelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // File.Move fails if the target exists. The new version Id makes the folder fresh.
            File.Move(temp, target);
            version.FileSizeBytes = new FileInfo(target).Length;
            // The hash is computed only when none was supplied. A supplied hash is not checked
            // against the file.
            if (version.Sha256 is null)
            {
                await using var stream = File.OpenRead(target);
                version.Sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
            }
        }

        // Only an empty pattern is filled. An existing detection pattern is never overwritten
        // here.
        if (string.IsNullOrWhiteSpace(package.DetectionNamePattern))
            package.DetectionNamePattern = DetectionPatternFrom(request.DetectionNameSource);

        _db.PackageVersions.Add(version);
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
        return version;
    }

    public async Task<bool> SetVersionEnabledAsync(Guid versionId, bool enabled)
    {
        var version = await _db.PackageVersions.FirstOrDefaultAsync(v => v.Id == versionId && !v.IsDeleted);
        if (version is null)
            return false;
        version.IsEnabled = enabled;
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
        return true;
    }

    /// <summary>Löscht ein Paket, solange kein offener Auftrag, Ablaufplan oder Zeitplan es nutzt.</summary>
    public async Task<(bool Ok, string? Error)> DeletePackageAsync(Guid id)
    {
        var package = await _db.Packages.FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted);
        if (package is null)
            return (false, "Das Paket existiert nicht (mehr).");
        if (await HasOpenJobsAsync(j => j.PackageVersion!.PackageId == id))
            return (false, "Für dieses Paket sind noch Aufträge offen. Bitte erst abwarten oder abbrechen.");
        // Only steps of plans that are not deleted block the deletion.
        if (await _db.PlanSteps.AnyAsync(s => s.PackageId == id && _db.Plans.Any(p => p.Id == s.PlanId && !p.IsDeleted)))
            return (false, "Das Paket ist Schritt eines Ablaufplans. Bitte erst dort entfernen.");
        // Scheduled jobs block regardless of whether they are enabled.
        if (await _db.ScheduledJobs.AnyAsync(s => s.PackageVersion!.PackageId == id))
            return (false, "Das Paket wird von einem wiederkehrenden Auftrag verteilt. Bitte diesen erst löschen.");
        package.IsDeleted = true;
        package.UpdatedAtUtc = DateTime.UtcNow;
        // The soft delete is saved before any file is removed.
        await _db.SaveChangesAsync();
        // The package's versions are not flagged as deleted here; they only lose their stored
        // files.
        foreach (var version in await _db.PackageVersions.Where(v => v.PackageId == id && !v.IsDeleted).ToListAsync())
            DeleteStoredFile(version);
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
        return (true, null);
    }

    /// <summary>Löscht eine Version, solange kein offener Auftrag oder Zeitplan sie nutzt.</summary>
    public async Task<(bool Ok, string? Error)> DeleteVersionAsync(Guid versionId)
    {
        var version = await _db.PackageVersions.FirstOrDefaultAsync(v => v.Id == versionId && !v.IsDeleted);
        if (version is null)
            return (false, "Die Version existiert nicht (mehr).");
        if (await HasOpenJobsAsync(j => j.PackageVersionId == versionId))
            return (false, "Für diese Version sind noch Aufträge offen. Bitte erst abwarten oder abbrechen.");
        if (await _db.ScheduledJobs.AnyAsync(s => s.PackageVersionId == versionId))
            return (false, "Die Version wird von einem wiederkehrenden Auftrag verteilt. Bitte diesen erst löschen.");
        // The row is kept and only flagged, then its file is removed after the save.
        version.IsDeleted = true;
        await _db.SaveChangesAsync();
        DeleteStoredFile(version);
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
        return (true, null);
    }

    public async Task UpdatePackageAsync(Guid id, string name, string? vendor, string? description, string? detectionPattern, string? groupName)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Bitte einen Paketnamen angeben.", nameof(name));
        var package = await _db.Packages.FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted)
                      ?? throw new ArgumentException("Das Paket existiert nicht (mehr).", nameof(id));
        package.Name = name.Trim();
        package.Vendor = Clean(vendor);
        package.Description = Clean(description);
        package.DetectionNamePattern = Clean(detectionPattern);
        package.GroupName = Clean(groupName);
        package.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
    }

    public async Task<(bool Ok, string? Error)> UpdateVersionAsync(Guid versionId, string? installArgs, string? uninstallCommand,
        string? successExitCodes, int timeoutMinutes, string? notes)
    {
        var version = await _db.PackageVersions.FirstOrDefaultAsync(v => v.Id == versionId && !v.IsDeleted);
        if (version is null)
            return (false, "Die Version existiert nicht (mehr).");
        // Edits are refused while jobs for this version are pending or running.
        if (await HasOpenJobsAsync(j => j.PackageVersionId == versionId))
            return (false, "Für diese Version sind noch Aufträge offen. Bitte erst abwarten oder abbrechen.");
        // 1440 minutes = 24 hours.
        if (timeoutMinutes is < 1 or > 1440)
            return (false, "Die Zeitbegrenzung muss zwischen 1 und 1440 Minuten liegen.");
        // Only commas separate codes: "0, 3010" passes, while "0;3010" and "0,,3010" fail.
        if (!string.IsNullOrWhiteSpace(successExitCodes)
            && successExitCodes.Split(',', StringSplitOptions.TrimEntries).Any(c => !int.TryParse(c, out _)))
            return (false, "Die Erfolgs-Exit-Codes müssen ganze Zahlen sein, durch Komma getrennt.");
        version.InstallArgs = installArgs?.Trim() ?? "";
        version.UninstallCommand = Clean(uninstallCommand);
        version.SuccessExitCodes = Clean(successExitCodes);
        version.TimeoutMinutes = timeoutMinutes;
        version.Notes = Clean(notes);
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
        return (true, null);
    }

    /// <summary>Setzt das Erkennungsmuster; leer = Erkennung nur über den MSI-Produktcode.</summary>
    public async Task SetDetectionPatternAsync(Guid packageId, string? pattern)
    {
        var package = await _db.Packages.FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted)
                      ?? throw new ArgumentException("Das Paket existiert nicht (mehr).", nameof(packageId));
        package.DetectionNamePattern = Clean(pattern);
        package.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
    }

    /// <summary>
    /// Open means Pending, Acknowledged, Downloading or Installing. All other statuses do not
    /// block.
    /// </summary>
    private Task<bool> HasOpenJobsAsync(System.Linq.Expressions.Expression<Func<DeploymentJob, bool>> filter)
        => _db.DeploymentJobs.Where(filter).AnyAsync(j => j.Status == JobStatus.Pending || j.Status == JobStatus.Acknowledged
            || j.Status == JobStatus.Downloading || j.Status == JobStatus.Installing);

    /// <summary>Die hochgeladene Datei einer gelöschten Version wird entfernt (schafft Platz); die Zeile bleibt.</summary>
    private void DeleteStoredFile(PackageVersion version)
    {
        // Network-share versions have no stored file.
        if (version.StorageRelativePath is null)
            return;
        var path = _store.GetAbsolutePath(version.StorageRelativePath);
        if (File.Exists(path))
            File.Delete(path);
        var folder = Path.GetDirectoryName(path)!;
        // The version folder is removed only once it is empty.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder);
    }

    private static void ValidateVersion(CreatePackageVersionRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Version))
            throw new ArgumentException("Bitte eine Version angeben.");
        if (request.TimeoutMinutes is < 1 or > 1440)
            throw new ArgumentException("Die Zeitbegrenzung muss zwischen 1 und 1440 Minuten liegen.");
    }

    private static void SortVersions(Package package)
        => package.Versions = package.Versions.OrderByDescending(v => v.Version, Comparer<string>.Create(VersionComparer.Compare)).ToList();

    /// <summary>
    /// Anything not recognised, including a missing extension, is treated as Exe.
    /// </summary>
    private static InstallerType InstallerTypeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".msi" => InstallerType.Msi,
        ".bat" or ".cmd" => InstallerType.Batch,
        _ => InstallerType.Exe,
    };

    /// <summary>Sortierschlüssel: Zahlenteile auf zehn Stellen aufgefüllt („1.10“ → „0000000001.0000000010“).</summary>
    private static string Normalize(string version)
        => NumberPart().Replace(version.Trim().ToLowerInvariant(), m => m.Value.TrimStart('0').PadLeft(10, '0'));

    /// <summary>Aus dem Produktnamen ohne Versionsnummer und Klammerzusatz wird ein „enthält“-Muster.</summary>
    private static string? DetectionPatternFrom(string? productName)
    {
        if (string.IsNullOrWhiteSpace(productName))
            return null;
        // Example: "Foo App 2.4.1 (x64)" becomes "Foo App". A bare number such as "7" is kept,
        // because a version needs at least one dot.
        var pattern = Spaces().Replace(VersionOrBracket().Replace(productName, " "), " ").Trim(' ', '-', ',');
        return pattern.Length == 0 ? null : pattern;
    }

    /// <summary>
    /// Whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Used by Normalize. "007" and "7" both become 0000000007, and "0" becomes ten zeros. Runs
    /// longer than ten digits stay unpadded.
    /// </summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex NumberPart();

    [GeneratedRegex(@"\([^)]*\)|\bv?\d+(\.\d+)+\b", RegexOptions.IgnoreCase)]
    private static partial Regex VersionOrBracket();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
