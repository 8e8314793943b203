/*
 * Packs a package (its non-deleted versions plus their uploaded installer files) or a script into
 * a ZIP stream with a manifest.json, and imports such an archive back. Export builds an
 * ExportManifest from the database, writes it first, then adds one files/{versionId}.bin entry per
 * uploaded version that has a stored path. Import opens the ZIP, checks the manifest's size and
 * format version, and dispatches on its Type. Package import saves the package row first, then
 * turns each manifest version into a create request for PackageService, streaming upload files
 * into temp uploads while hashing them and drawing on one shared byte budget. Most failures come
 * back as an ImportResultDto with Success false instead of being thrown.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Exportiert Pakete/Skripte samt Metadaten und Installationsbefehlen in eine
/// portable .dcx-Datei (ZIP-Container mit manifest.json) und importiert diese
/// wieder — auf dieser oder einer anderen Installation.
/// Netzwerkfreigabe-Passwörter werden bewusst NICHT exportiert.
/// </summary>
public sealed class ImportExportService
{
    /// <summary>
    /// Written into every manifest; import rejects only higher numbers, so a manifest with no
    /// formatVersion (read as 0) passes.
    /// </summary>
    private const int CurrentFormatVersion = 1;
    /// <summary>
    /// Checked against the entry's declared uncompressed length before any JSON is read.
    /// </summary>
    private const long MaxManifestBytes = 8L * 1024 * 1024;
    private const int MaxVersionsPerImport = 500;
    /// <summary>
    /// 10 GiB across all files of one import, not per file; enforced by ByteBudget.
    /// </summary>
    private const long MaxTotalExtractBytes = 10L * 1024 * 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read; null
    /// members are left out, so an upload version carries no networkPath key at all.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly AlleNoDbContext _db;
    private readonly PackageService _packages;
    private readonly ScriptService _scripts;
    private readonly PackageStore _store;
    private readonly SettingsService _settings;
    private readonly UiEventService _events;
    private readonly ILogger<ImportExportService> _logger;

    public ImportExportService(AlleNoDbContext db, PackageService packages, ScriptService scripts,
        PackageStore store, SettingsService settings, UiEventService events, ILogger<ImportExportService> logger)
    {
        _db = db;
        _packages = packages;
        _scripts = scripts;
        _store = store;
        _settings = settings;
        _events = events;
        _logger = logger;
    }

    // ------------------------------------------------------------------ Export

    public Task<string?> GetPackageNameAsync(Guid packageId) =>
        _db.Packages.AsNoTracking().Where(p => p.Id == packageId && !p.IsDeleted)
            .Select(p => (string?)p.Name).FirstOrDefaultAsync();

    public Task<string?> GetScriptNameAsync(Guid scriptId) =>
        _db.Scripts.AsNoTracking().Where(s => s.Id == scriptId && !s.IsDeleted)
            .Select(s => (string?)s.Name).FirstOrDefaultAsync();

    /// <summary>Schreibt ein Paket (inkl. aktiver Versionen und deren Dateien) als .dcx.</summary>
    public async Task WritePackageArchiveAsync(Guid packageId, Stream output, CancellationToken ct)
    {
        // The filtered Include loads only non-deleted versions; a deleted or unknown package
        // surfaces to the caller as FileNotFoundException.
        var package = await _db.Packages.AsNoTracking()
                          .Include(p => p.Versions.Where(v => !v.IsDeleted))
                          .FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted, ct)
                      ?? throw new FileNotFoundException("Paket nicht gefunden.");
        // Stored as ExportedFrom for information only; the import code in this class never reads
        // it.
        var origin = await _settings.GetInstallationNameAsync();

        // FileEntry must use the same files/{Id:D}.bin name as the entry created in the loop
        // below, because import looks the file up by that exact string.
        var manifest = new ExportManifest
        {
            FormatVersion = CurrentFormatVersion,
            Type = "package",
            ExportedAtUtc = DateTime.UtcNow,
            ExportedFrom = origin,
            Package = new ExportPackage
            {
                Name = package.Name,
                Vendor = package.Vendor,
                Description = package.Description,
                GroupName = package.GroupName,
                DetectionNamePattern = package.DetectionNamePattern,
                MsiUpgradeCode = package.MsiUpgradeCode,
                Versions = package.Versions.OrderBy(v => v.VersionNormalized).Select(v => new ExportPackageVersion
                {
                    Version = v.Version,
                    SourceType = v.SourceType.ToString(),
                    OriginalFileName = v.OriginalFileName,
                    FileSizeBytes = v.FileSizeBytes,
                    Sha256 = v.Sha256,
                    InstallArgs = v.InstallArgs,
                    UninstallCommand = v.UninstallCommand,
                    SuccessExitCodes = v.SuccessExitCodes,
                    TimeoutMinutes = v.TimeoutMinutes,
                    MsiProductCode = v.MsiProductCode,
                    MsiUpgradeCode = v.MsiUpgradeCode,
                    MsiProductVersion = v.MsiProductVersion,
                    Notes = v.Notes,
                    IsEnabled = v.IsEnabled,
                    NetworkPath = v.SourceType == PackageSourceType.NetworkShare ? v.NetworkPath : null,
                    NetworkUser = v.SourceType == PackageSourceType.NetworkShare ? v.NetworkUser : null,
                    FileEntry = v.SourceType == PackageSourceType.Upload && v.StorageRelativePath != null
                        ? $"files/{v.Id:D}.bin" : null,
                }).ToList(),
            },
        };

        // leaveOpen keeps the caller's stream usable; the central directory is written when the
        // archive is disposed at method end, so output holds a valid ZIP only after this method
        // returns.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        // ZipArchive in Create mode allows one open entry at a time, so each entry stream is
        // disposed before the next CreateEntry.
        await WriteManifestAsync(zip, manifest, ct);

        foreach (var v in package.Versions.Where(v => v.SourceType == PackageSourceType.Upload
                                                      && v.StorageRelativePath != null))
        {
            string absolute;
            // A path the store refuses is skipped without logging; the manifest still names its
            // FileEntry, so import later skips that version with a missing-file warning.
            try { absolute = _store.GetAbsolutePath(v.StorageRelativePath!); }
            catch { continue; }
            // Same effect as above: the version stays in the manifest but has no file entry.
            if (!File.Exists(absolute))
            {
                _logger.LogWarning("Export {Package}: Datei zu Version {Version} fehlt auf der Platte.", package.Name, v.Version);
                continue;
            }
            // Stored without compression, so the entry's uncompressed length equals the file size.
            var entry = zip.CreateEntry($"files/{v.Id:D}.bin", CompressionLevel.NoCompression);
            await using var target = entry.Open();
            await using var file = File.OpenRead(absolute);
            await file.CopyToAsync(target, ct);
        }
    }

    /// <summary>Schreibt ein Skript (inkl. Inhalt) als .dcx.</summary>
    public async Task WriteScriptArchiveAsync(Guid scriptId, Stream output, CancellationToken ct)
    {
        var script = await _db.Scripts.AsNoTracking()
                         .FirstOrDefaultAsync(s => s.Id == scriptId && !s.IsDeleted, ct)
                     ?? throw new FileNotFoundException("Skript nicht gefunden.");
        var origin = await _settings.GetInstallationNameAsync();

        var manifest = new ExportManifest
        {
            FormatVersion = CurrentFormatVersion,
            Type = "script",
            ExportedAtUtc = DateTime.UtcNow,
            ExportedFrom = origin,
            Script = new ExportScript
            {
                Name = script.Name,
                Description = script.Description,
                Kind = script.Kind.ToString(),
                Content = script.Content,
                SuccessExitCodes = script.SuccessExitCodes,
                TimeoutMinutes = script.TimeoutMinutes,
                NetworkPath = script.NetworkPath,
                NetworkUser = script.NetworkUser,
            },
        };

        // A script archive holds only the manifest; the script body travels inline in Content.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        await WriteManifestAsync(zip, manifest, ct);
    }

    private static async Task WriteManifestAsync(ZipArchive zip, ExportManifest manifest, CancellationToken ct)
    {
        var entry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, manifest, Json, ct);
    }

    // ------------------------------------------------------------------ Import

    /// <summary>Importiert eine .dcx-Datei. Bearbeitet die übergebene Datei nicht — der Aufrufer räumt auf.</summary>
    public async Task<ImportResultDto> ImportAsync(string dcxPath, CancellationToken ct)
    {
        try
        {
            // A file that is not a ZIP makes OpenRead throw InvalidDataException, which the first
            // catch turns into a readable error.
            using var zip = ZipFile.OpenRead(dcxPath);
            var manifestEntry = zip.GetEntry("manifest.json");
            if (manifestEntry == null)
            {
                return Fail("Das ist keine AlleNo-Exportdatei (manifest.json fehlt).");
            }

            // Length is the uncompressed size from the ZIP directory, so oversized manifests are
            // refused before inflation.
            if (manifestEntry.Length > MaxManifestBytes)
            {
                return Fail("Das Manifest ist ungewöhnlich groß — Datei wird abgelehnt.");
            }

            ExportManifest? manifest;
            await using (var mStream = manifestEntry.Open())
            {
                manifest = await JsonSerializer.DeserializeAsync<ExportManifest>(mStream, Json, ct);
            }
            if (manifest == null)
            {
                return Fail("Das Manifest konnte nicht gelesen werden.");
            }
            if (manifest.FormatVersion > CurrentFormatVersion)
            {
                return Fail($"Die Datei stammt aus einer neueren AlleNo-Version. Bitte den Server aktualisieren.");
            }

            // Type is compared case-sensitively, and the matching section must be present;
            // "package" without a Package object falls through to the generic error.
            if (manifest.Type == "package" && manifest.Package != null)
            {
                return await ImportPackageAsync(manifest, zip, ct);
            }
            if (manifest.Type == "script" && manifest.Script != null)
            {
                return await ImportScriptAsync(manifest, ct);
            }
            return Fail("Unbekannter oder unvollständiger Export-Inhalt.");
        }
        catch (InvalidDataException)
        {
            return Fail("Die Datei ist keine gültige ZIP/.dcx-Datei.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Import fehlgeschlagen.");
            return Fail("Import fehlgeschlagen: " + ex.Message);
        }
    }

    private async Task<ImportResultDto> ImportPackageAsync(ExportManifest manifest, ZipArchive zip, CancellationToken ct)
    {
        var src = manifest.Package!;
        // Checked before anything is saved, so an over-long version list leaves no trace in the
        // database.
        if (src.Versions.Count > MaxVersionsPerImport)
        {
            return Fail($"Die Exportdatei enthält zu viele Versionen ({src.Versions.Count}).");
        }

        // A missing or whitespace-only name falls back to a default instead of failing.
        var desiredName = string.IsNullOrWhiteSpace(src.Name) ? "Importiertes Paket" : src.Name!.Trim();
        var uniqueName = await UniquePackageNameAsync(desiredName);
        // True only when MakeUnique appended a suffix; the comparison ignores case like MakeUnique
        // itself.
        var renamed = !string.Equals(uniqueName, desiredName, StringComparison.OrdinalIgnoreCase);

        var package = new Package
        {
            Name = uniqueName,
            Vendor = Clean(src.Vendor),
            Description = Clean(src.Description),
            GroupName = Clean(src.GroupName),
            MsiUpgradeCode = Clean(src.MsiUpgradeCode),
            DetectionNamePattern = Clean(src.DetectionNamePattern),
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
        };
        _db.Packages.Add(package);
        // The package exists in the database for the whole loop; the imported == 0 branch deletes
        // it again.
        await _db.SaveChangesAsync(ct); // Id wird für Versionen benötigt

        var imported = 0;
        var skipped = 0;
        var warnings = new List<string>();
        var hasShare = false;

        // Gesamtschreibbudget über alle Versionen — Schutz vor überdimensionierten .dcx-Dateien.
        var budget = new ByteBudget(MaxTotalExtractBytes);

        foreach (var v in src.Versions)
        {
            // Set only after a request was built; BuildVersionRequestAsync removes its own temp
            // file when it fails or the checksum mismatches.
            Guid? tempId = null;
            try
            {
                var built = await BuildVersionRequestAsync(v, zip, budget, warnings, ct);
                if (built == null)
                {
                    skipped++;
                    continue;
                }
                tempId = built.Value.TempId;
                if (built.Value.Request.SourceType == PackageSourceType.NetworkShare)
                {
                    hasShare = true;
                }

                // Whether this succeeds or throws, the finally below deletes whatever is still at
                // the temp path.
                await _packages.AddVersionAsync(package.Id, built.Value.Request);
                imported++;
            }
            catch (Exception ex)
            {
                // A cancelled import stops here; the package is removed below if it got no version.
                if (ct.IsCancellationRequested) break;
                // Per-version errors, including the budget's InvalidDataException or an error from
                // AddVersionAsync, become skipped versions with a warning instead of aborting the
                // import.
                skipped++;
                warnings.Add($"Version {v.Version}: {ex.Message}");
            }
            finally
            {
                if (tempId is { } id)
                {
                    TryDeleteTempUpload(id);
                }
            }
        }

        // Covers all versions skipped and a cancellation before the first success; a cancellation
        // after some successes keeps the partial package and reports success.
        if (imported == 0)
        {
            // Leeres Paket wieder entfernen — auch nach einem Abbruch, daher ohne ct.
            _db.Packages.Remove(package);
            await _db.SaveChangesAsync();
            return new ImportResultDto
            {
                Success = false, Type = "package", Name = uniqueName,
                Error = "Keine Version konnte importiert werden.", Warnings = warnings,
            };
        }
        // Added after the loop so it appears once, however many share versions were imported.
        if (hasShare)
        {
            warnings.Add("Für Freigabe-Pakete muss das Passwort auf diesem Server neu eingegeben werden (Sicherheitsgründe).");
        }

        // Raised only on success; the empty-package removal above publishes nothing.
        _events.Publish(new UiEvent(UiEventType.PackageChanged));
        _logger.LogInformation("Paket „{Name}“ importiert ({Imported} Version(en), {Skipped} übersprungen).",
            uniqueName, imported, skipped);
        return new ImportResultDto
        {
            Success = true, Type = "package", Name = uniqueName, Renamed = renamed,
            VersionsImported = imported, VersionsSkipped = skipped, Warnings = warnings,
        };
    }

    /// <summary>Übersetzt eine Exportversion in einen Create-Request.</summary>
    private async Task<(CreatePackageVersionRequest Request, Guid? TempId)?> BuildVersionRequestAsync(
        ExportPackageVersion v, ZipArchive zip, ByteBudget budget, List<string> warnings, CancellationToken ct)
    {
        // An unknown or missing source type is treated as Upload, so such a version needs a file
        // entry in the archive or it is skipped.
        var sourceType = ParseEnum(v.SourceType, PackageSourceType.Upload);
        // Share versions carry no file, so the manifest Sha256 is kept as given (only trimmed) and
        // not verified.
        if (sourceType == PackageSourceType.NetworkShare)
        {
            return (new CreatePackageVersionRequest
            {
                SourceType = PackageSourceType.NetworkShare,
                OriginalFileName = string.IsNullOrWhiteSpace(v.OriginalFileName) ? "installer" : v.OriginalFileName,
                Version = v.Version,
                NetworkPath = v.NetworkPath,
                NetworkUser = v.NetworkUser,
                NetworkPassword = null, // nie exportiert
                Sha256 = Clean(v.Sha256),
                InstallArgs = v.InstallArgs,
                UninstallCommand = v.UninstallCommand,
                SuccessExitCodes = string.IsNullOrWhiteSpace(v.SuccessExitCodes) ? "0,3010,1641" : v.SuccessExitCodes,
                TimeoutMinutes = v.TimeoutMinutes < 1 ? 60 : v.TimeoutMinutes,
                MsiProductCode = v.MsiProductCode,
                MsiUpgradeCode = v.MsiUpgradeCode,
                MsiProductVersion = v.MsiProductVersion,
                Notes = v.Notes,
                IsEnabled = v.IsEnabled,
            }, null);
        }

        // Upload: Datei aus dem ZIP in einen Server-Temp-Upload schreiben und Checksumme prüfen.
        if (string.IsNullOrEmpty(v.FileEntry))
        {
            // An upload version without FileEntry is the case export produces when the version had
            // no stored path.
            warnings.Add($"Version {v.Version}: keine Datei im Export enthalten — übersprungen.");
            return null;
        }
        // Lookup is by exact entry name as written in the manifest.
        var entry = zip.GetEntry(v.FileEntry);
        if (entry == null)
        {
            warnings.Add($"Version {v.Version}: Datei fehlt im Export — übersprungen.");
            return null;
        }

        // SHA-256 der entpackten Datei selbst berechnen (nicht dem manifestierten trauen).
        var tempId = Guid.NewGuid();
        var tempPath = _store.GetUploadTempPath(tempId);
        // Ensures the temp upload folder exists before CreateNew below.
        Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);

        string hashHex;
        try
        {
            // Hashing happens during the copy, so the entry is read only once.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var src = entry.Open())
            await using (var dest = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                {
                    // Checked before hashing and writing; with 100 bytes left and an 81920-byte
                    // read the balance drops to -81820, the exception is thrown and that chunk
                    // never reaches disk.
                    if (!budget.TryConsume(read))
                    {
                        throw new InvalidDataException("Datei unerwartet groß — abgebrochen (Schutz vor überdimensionierten Exportdateien).");
                    }
                    sha.AppendData(buffer, 0, read);
                    await dest.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            // Lowercase hex, 64 characters, matching the lowercased manifest value below.
            hashHex = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }
        catch
        {
            // Removes the partial file before rethrowing, so the caller's catch only records the
            // warning.
            TryDeleteTempUpload(tempId);
            throw;
        }

        // Checksumme aus dem Manifest gegenprüfen (sofern vorhanden) — schützt vor korrumpierten Dateien.
        var expected = Clean(v.Sha256)?.ToLowerInvariant();
        if (!string.IsNullOrEmpty(expected) && hashHex != expected)
        {
            TryDeleteTempUpload(tempId);
            warnings.Add($"Version {v.Version}: Prüfsumme stimmt nicht — übersprungen.");
            return null;
        }

        // The request carries the computed hash, never the manifest value, plus the temp id the
        // caller deletes afterwards.
        return (new CreatePackageVersionRequest
        {
            SourceType = PackageSourceType.Upload,
            TempUploadId = tempId,
            OriginalFileName = string.IsNullOrWhiteSpace(v.OriginalFileName) ? "installer.msi" : v.OriginalFileName,
            Sha256 = hashHex,
            Version = v.Version,
            InstallArgs = v.InstallArgs,
            UninstallCommand = v.UninstallCommand,
            SuccessExitCodes = string.IsNullOrWhiteSpace(v.SuccessExitCodes) ? "0,3010,1641" : v.SuccessExitCodes,
            TimeoutMinutes = v.TimeoutMinutes < 1 ? 60 : v.TimeoutMinutes,
            MsiProductCode = v.MsiProductCode,
            MsiUpgradeCode = v.MsiUpgradeCode,
            MsiProductVersion = v.MsiProductVersion,
            Notes = v.Notes,
            IsEnabled = v.IsEnabled,
        }, tempId);
    }

    private async Task<ImportResultDto> ImportScriptAsync(ExportManifest manifest, CancellationToken ct)
    {
        var src = manifest.Script!;
        // Naming follows the same rules as package import, against non-deleted scripts.
        var desiredName = string.IsNullOrWhiteSpace(src.Name) ? "Importiertes Skript" : src.Name!.Trim();
        var uniqueName = await UniqueScriptNameAsync(desiredName);
        var renamed = !string.Equals(uniqueName, desiredName, StringComparison.OrdinalIgnoreCase);

        try
        {
            // IsEnabled is always true because the script section has no such field; fallbacks are
            // PowerShell for an unknown kind, exit code "0" and 30 minutes.
            await _scripts.CreateAsync(new ScriptRequest
            {
                Name = uniqueName,
                Description = Clean(src.Description),
                Kind = ParseEnum(src.Kind, ScriptKind.PowerShell),
                Content = src.Content ?? "",
                SuccessExitCodes = string.IsNullOrWhiteSpace(src.SuccessExitCodes) ? "0" : src.SuccessExitCodes,
                TimeoutMinutes = src.TimeoutMinutes < 1 ? 30 : src.TimeoutMinutes,
                NetworkPath = Clean(src.NetworkPath),
                NetworkUser = Clean(src.NetworkUser),
                NetworkPassword = null, // nie exportiert
                IsEnabled = true,
            });
        }
        catch (Exception ex)
        {
            // Unlike package import, script import publishes no UiEvent and logs nothing on
            // failure.
            return new ImportResultDto { Success = false, Type = "script", Name = uniqueName, Error = ex.Message };
        }

        var warnings = new List<string>();
        if (!string.IsNullOrWhiteSpace(src.NetworkPath))
        {
            warnings.Add("Für die Netzwerkfreigabe muss das Passwort auf diesem Server neu eingegeben werden (Sicherheitsgründe).");
        }
        _logger.LogInformation("Skript „{Name}“ importiert.", uniqueName);
        return new ImportResultDto
        {
            Success = true, Type = "script", Name = uniqueName, Renamed = renamed, Warnings = warnings,
        };
    }

    // ------------------------------------------------------------------ Hilfsfunktionen

    private async Task<string> UniquePackageNameAsync(string desired)
    {
        // Loads every non-deleted name into memory; MakeUnique compares them ignoring case.
        var existing = await _db.Packages.AsNoTracking().Where(p => !p.IsDeleted).Select(p => p.Name).ToListAsync();
        return MakeUnique(desired, existing);
    }

    private async Task<string> UniqueScriptNameAsync(string desired)
    {
        var existing = await _db.Scripts.AsNoTracking().Where(s => !s.IsDeleted).Select(s => s.Name).ToListAsync();
        return MakeUnique(desired, existing);
    }

    /// <summary>
    /// Example: desired "Foo" with "foo" and "Foo (importiert)" taken returns "Foo (importiert 2)";
    /// after numbers 2 to 9999 are all taken, a Guid suffix is used without checking.
    /// </summary>
    private static string MakeUnique(string desired, IReadOnlyCollection<string> existing)
    {
        var set = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!set.Contains(desired))
        {
            return desired;
        }
        var suffixed = desired + " (importiert)";
        if (!set.Contains(suffixed))
        {
            return suffixed;
        }
        for (var i = 2; i < 10_000; i++)
        {
            var candidate = $"{desired} (importiert {i})";
            if (!set.Contains(candidate))
            {
                return candidate;
            }
        }
        return $"{desired} (importiert {Guid.NewGuid():N})";
    }

    /// <summary>
    /// Called from finally and catch blocks, so it swallows every error and only logs at debug
    /// level.
    /// </summary>
    private void TryDeleteTempUpload(Guid tempId)
    {
        try
        {
            var path = _store.GetUploadTempPath(tempId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Temp-Upload {TempId} nach Importfehler nicht löschbar.", tempId);
        }
    }

    /// <summary>
    /// Case-insensitive; a null or unrecognised value yields the fallback.
    /// </summary>
    private static T ParseEnum<T>(string? value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value, ignoreCase: true, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Example: "  x  " becomes "x", while null, "" and "   " all become null.
    /// </summary>
    private static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Leaves Type and Name unset, since these errors arise before the content type is known or
    /// without it.
    /// </summary>
    private static ImportResultDto Fail(string error) => new() { Success = false, Error = error };

    /// <summary>Gesamtschreibbudget für einen Import (Schutz vor Zip-Bomben/überdimensionierten Dateien).</summary>
    private sealed class ByteBudget
    {
        /// <summary>
        /// May go negative; once it has, every later TryConsume call returns false.
        /// </summary>
        private long _remaining;

        public ByteBudget(long remaining) => _remaining = remaining;

        /// <summary>Zieht <paramref name="bytes"/> ab; <c>false</c> sobald das Budget überschritten wird.</summary>
        public bool TryConsume(int bytes)
        {
            // Example: with 81920 remaining, consuming 81920 leaves 0 and returns true; the next
            // byte makes it -1 and returns false.
            _remaining -= bytes;
            return _remaining >= 0;
        }
    }
}
