using System.IO.Compression;
using System.Text.Json;
using AlleNo.Server.Infrastructure;
using Microsoft.Data.Sqlite;

namespace AlleNo.Server.Services;

/// <summary>
/// Sicherung (.dcbak, ein ZIP) mit Datenbank, TLS-Zertifikat und auf Wunsch den Installerdateien,
/// und die Wiederherstellung daraus. Eine hochgeladene Sicherung wird nur vorgemerkt und beim
/// nächsten Start angewendet, bevor die Datenbank geöffnet wird; der vorherige Stand kommt vorher
/// in eine Sicherheitskopie. Der Data-Protection-Schlüsselbund gehört nicht dazu.
/// </summary>
public sealed class BackupService
{
    private const string ManifestEntry = "manifest.json";
    private const string DatabaseEntry = "alleno.db";
    private const string CertificateEntry = "server.pfx";
    private const string PackagesPrefix = "packages/";

    private sealed record BackupManifest(int FormatVersion, DateTime CreatedAtUtc, bool IncludesPackages);

    private readonly ServerPaths _paths;

    public BackupService(ServerPaths paths) => _paths = paths;

    private static string PendingPath(ServerPaths paths) => Path.Combine(paths.RestoreDir, "pending.dcbak");

    public async Task WriteBackupAsync(Stream output, bool includePackages, CancellationToken ct)
    {
        Directory.CreateDirectory(_paths.RestoreDir);
        var dbCopy = Path.Combine(_paths.RestoreDir, $"backup-{Guid.NewGuid():N}.db");
        try
        {
            // Eine in sich stimmige Kopie, auch während der Server schreibt.
            using (var source = new SqliteConnection($"Data Source={_paths.DatabasePath}"))
            using (var target = new SqliteConnection($"Data Source={dbCopy};Pooling=False"))
            {
                source.Open();
                target.Open();
                source.BackupDatabase(target);
            }

            // leaveOpen keeps the caller's output stream usable after the archive is finished.
            await using var zip = await ZipArchive.CreateAsync(output, ZipArchiveMode.Create, leaveOpen: true, entryNameEncoding: null, ct);
            await using (var manifest = await zip.CreateEntry(ManifestEntry).OpenAsync(ct))
                await JsonSerializer.SerializeAsync(manifest, new BackupManifest(1, DateTime.UtcNow, includePackages), cancellationToken: ct);
            await AddFileAsync(zip, dbCopy, DatabaseEntry, ct);
            await AddFileAsync(zip, _paths.CertificatePath, CertificateEntry, ct);
            if (includePackages && Directory.Exists(_paths.PackagesDir))
                foreach (var file in Directory.EnumerateFiles(_paths.PackagesDir, "*", SearchOption.AllDirectories))
                    await AddFileAsync(zip, file, PackagesPrefix + Path.GetRelativePath(_paths.PackagesDir, file).Replace('\\', '/'), ct);
        }
        finally
        {
            File.Delete(dbCopy);
        }
    }

    private static async Task AddFileAsync(ZipArchive zip, string path, string entryName, CancellationToken ct)
    {
        await using var source = File.OpenRead(path);
        await using var target = await zip.CreateEntry(entryName, CompressionLevel.Fastest).OpenAsync(ct);
        await source.CopyToAsync(target, ct);
    }

    /// <summary>Nimmt eine Sicherung entgegen, prüft sie und merkt sie für den nächsten Start vor.</summary>
    public async Task<RestoreStageResult> StageRestoreAsync(Stream upload, CancellationToken ct)
    {
        Directory.CreateDirectory(_paths.RestoreDir);
        // The upload lands in a side file and replaces pending.dcbak only after it validates, so a
        // bad upload leaves an earlier staged backup in place.
        var temp = PendingPath(_paths) + ".upload";
        await using (var file = File.Create(temp))
            await upload.CopyToAsync(file, ct);
        BackupManifest manifest;
        try
        {
            using var zip = ZipFile.OpenRead(temp);
            manifest = ReadManifest(zip);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
        {
            File.Delete(temp);
            return new RestoreStageResult { Error = "Die Datei ist keine lesbare AlleNo-Sicherung (.dcbak)." };
        }
        File.Move(temp, PendingPath(_paths), overwrite: true);
        return new RestoreStageResult { Success = true, CreatedAtUtc = manifest.CreatedAtUtc, IncludesPackages = manifest.IncludesPackages };
    }

    /// <summary>
    /// A readable backup needs manifest.json that deserializes to non-null and an alleno.db entry.
    /// Anything missing throws InvalidDataException.
    /// </summary>
    private static BackupManifest ReadManifest(ZipArchive zip)
    {
        using var stream = (zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException()).Open();
        var manifest = JsonSerializer.Deserialize<BackupManifest>(stream) ?? throw new InvalidDataException();
        return zip.GetEntry(DatabaseEntry) is null ? throw new InvalidDataException() : manifest;
    }

    /// <summary>
    /// Wendet eine vorgemerkte Wiederherstellung an; beim Start aufzurufen, bevor die Datenbank und
    /// das Zertifikat geöffnet werden. Liefert den Ordner der Sicherheitskopie oder null.
    /// </summary>
    public static string? ApplyStagedRestore(ServerPaths paths)
    {
        var pending = PendingPath(paths);
        if (!File.Exists(pending))
            return null;
        // The safety folder is named by local time to the second.
        var safety = Path.Combine(paths.RestoreDir, "vorher-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(safety);
        using (var zip = ZipFile.OpenRead(pending))
        {
            var manifest = ReadManifest(zip);
            // The -wal and -shm files move together with the database, so the restored database
            // does not start next to the old journal files.
            foreach (var file in new[] { paths.DatabasePath, paths.DatabasePath + "-wal", paths.DatabasePath + "-shm", paths.CertificatePath })
                if (File.Exists(file))
                    File.Move(file, Path.Combine(safety, Path.GetFileName(file)));
            // Existing installers are set aside only when the backup brings its own. Otherwise
            // they stay.
            if (manifest.IncludesPackages && Directory.Exists(paths.PackagesDir))
                Directory.Move(paths.PackagesDir, Path.Combine(safety, "packages"));

            foreach (var entry in zip.Entries)
            {
                // Only the database, the certificate and, when the manifest says so, package files
                // are extracted. Everything else is skipped, including the manifest. A package
                // entry must be a file, not a directory entry. Resolved against DataDir, its full
                // path must lie inside PackagesDir.
                var target = entry.FullName switch
                {
                    DatabaseEntry => paths.DatabasePath,
                    CertificateEntry => paths.CertificatePath,
                    _ when manifest.IncludesPackages && entry.FullName.StartsWith(PackagesPrefix) && entry.Name.Length > 0
                        && Path.GetFullPath(Path.Combine(paths.DataDir, entry.FullName)) is var file
                        && file.StartsWith(paths.PackagesDir + Path.DirectorySeparatorChar) => file,
                    _ => null,
                };
                if (target is null)
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // This does not overwrite, so a file still in place would throw. That is why the
                // old files were moved away above.
                entry.ExtractToFile(target);
            }
        }
        // The staged file is removed only after every entry has been extracted.
        File.Delete(pending);
        return safety;
    }
}
