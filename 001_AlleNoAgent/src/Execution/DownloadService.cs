using System.Security.Cryptography;
using AlleNo.Agent.Infrastructure;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Execution;

/// <summary>
/// Ensures a package version's installer is in the local cache with a matching SHA-256, downloading
/// into a per-version folder. Only the verified file ever gets the final name.
/// </summary>
public sealed class DownloadService
{
    private const int ProgressMinPercentStep = 10;
    private static readonly TimeSpan ProgressMinInterval = TimeSpan.FromSeconds(30);

    private readonly AgentPaths _paths;
    private readonly IServerApiClient _api;
    private readonly ILogger<DownloadService> _logger;

    public DownloadService(AgentPaths paths, IServerApiClient api, ILogger<DownloadService> logger)
    {
        _paths = paths;
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Stellt sicher, dass die Installerdatei der Paketversion lokal liegt und ihr SHA-256-Hash stimmt.
    /// </summary>
    public async Task<DownloadResult> EnsureLocalInstallerAsync(
        JobDto job,
        Func<int, Task>? progressAsync,
        CancellationToken cancellationToken)
    {
        string cacheDir = Path.Combine(_paths.CacheDir, job.PackageVersionId.ToString("D"));
        Directory.CreateDirectory(cacheDir);

        string finalPath = GetInstallerPath(job);
        string partialPath = GetPartialPath(job.PackageVersionId);

        if (File.Exists(finalPath))
        {
            // A cached file is reused only if its hash still matches; a failed or unreadable check
            // makes it count as a broken entry.
            if (HashMatches(finalPath, job.Sha256))
            {
                _logger.LogInformation("Paket {Package} {Version} aus dem Cache verwendet.", job.PackageName, job.Version);
                return DownloadResult.Ok(finalPath);
            }

            TryDelete(finalPath); // defekter Cache-Eintrag
        }

        // Vorabprüfung des freien Speicherplatzes: mindestens zwei Dateien in der Größe des
        // Pakets (Download + fertige Installerdatei). Ist der Platz knapp, scheitert der
        // Auftrag früh mit klarem Grund statt später mit einem fehlerhaften Hash.
        if (!HasEnoughFreeSpace(cacheDir, job.FileSizeBytes, out long freeBytes))
        {
            return DownloadResult.Fail(
                $"Zu wenig freier Speicherplatz für den Download: benötigt ~{FormatMb(job.FileSizeBytes * 2)} MB, " +
                $"frei {FormatMb(freeBytes)} MB.");
        }

        // Hash-Prüfung nach Download: bei Abweichung Datei löschen und genau einmal neu laden.
        const int maxAttempts = 2;
        // Two attempts in all, so a hash mismatch is retried exactly once. Connection errors and
        // server refusals end the job at once without a retry.
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Clears any leftover partial file from an earlier attempt or an aborted run before
            // writing again.
            TryDelete(partialPath);

            DownloadApiOutcome outcome;
            try
            {
                outcome = await _api.DownloadPackageAsync(
                    job.PackageVersionId,
                    partialPath,
                    job.FileSizeBytes,
                    CreateThrottledProgress(progressAsync),
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw; // Abbruch durch Graceful Shutdown muss nach oben laufen
            }
            catch (Exception ex)
            {
                TryDelete(partialPath);
                _logger.LogWarning(ex, "Download von Paket {Package} {Version} fehlgeschlagen (Verbindungsfehler).", job.PackageName, job.Version);
                return DownloadResult.Fail("Verbindungsfehler beim Download der Installerdatei: " + ex.Message);
            }

            // Any other outcome drops through to the hash check, which decides whether the partial
            // file is usable.
            switch (outcome)
            {
                case DownloadApiOutcome.Forbidden:
                    return DownloadResult.Fail("Der Server hat den Download verweigert (kein aktiver Auftrag für diese Paketversion).");
                case DownloadApiOutcome.NotFound:
                    return DownloadResult.Fail("Die Paketdatei wurde auf dem Server nicht gefunden.");
                case DownloadApiOutcome.Unauthorized:
                    return DownloadResult.Fail("Die Anmeldung am Server ist ungültig — Download nicht möglich.");
            }

            // The file is downloaded under the partial name and gets the final name only after its
            // hash is verified. So a file found under the final path has passed this check at
            // least once.
            if (HashMatches(partialPath, job.Sha256))
            {
                // overwrite is needed because a stale final file may have failed to delete
                // earlier.
                File.Move(partialPath, finalPath, overwrite: true);
                _logger.LogInformation("Paket {Package} {Version} heruntergeladen und Hash geprüft.", job.PackageName, job.Version);
                return DownloadResult.Ok(finalPath);
            }

            TryDelete(partialPath);
            _logger.LogWarning("Hash-Prüfung nach Download fehlgeschlagen (Paket {Package} {Version}, Versuch {Attempt}/2).",
                job.PackageName, job.Version, attempt);
        }

        return DownloadResult.Fail("Hash-Prüfung fehlgeschlagen — die heruntergeladene Datei wurde nach zwei Versuchen verworfen und nicht ausgeführt.");
    }

    /// <summary>Pfad der lokalen Installerdatei einer Paketversion im Cache.</summary>
    public string GetInstallerPath(JobDto job)
    {
        string extension = job.InstallerType switch { InstallerType.Msi => ".msi", InstallerType.Batch => ".cmd", _ => ".exe" };
        return Path.Combine(_paths.CacheDir, job.PackageVersionId.ToString("D"), "installer" + extension);
    }

    public void DeletePartial(Guid packageVersionId)
    {
        TryDelete(GetPartialPath(packageVersionId));
    }

    private string GetPartialPath(Guid packageVersionId)
    {
        return Path.Combine(_paths.CacheDir, packageVersionId.ToString("D"), "installer.partial");
    }

    /// <summary>
    /// Drosselt den Fortschritts-Report an den Server: nur bei mindestens 10 Prozentpunkten
    /// Schritt oder 30 Sekunden seit dem letzten Report. Der erste Fortschritt wird immer
    /// gemeldet. Ohne Report-Callback wird kein Fortschritt weitergegeben. Lebt pro Download-Aufruf.
    /// </summary>
    private static Func<long, long, Task>? CreateThrottledProgress(Func<int, Task>? progressAsync)
    {
        if (progressAsync is null)
        {
            return null;
        }

        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int lastReportedPercent = 0;
        bool firstReportDone = false;

        // The closure keeps its state in captured locals, so it must not be shared between
        // downloads. Example: after reporting 20%, the next report comes at 30% or 30 seconds
        // later, whichever is first.
        return async (downloaded, total) =>
        {
            // Integer division rounds down, and clamping holds a server that sends more than the
            // announced total at 100. A total of zero or less reports 0%.
            int percent = total > 0 ? (int)Math.Clamp(downloaded * 100 / total, 0, 100) : 0;
            bool reportDue = !firstReportDone
                || percent >= lastReportedPercent + ProgressMinPercentStep
                || stopwatch.Elapsed >= ProgressMinInterval;
            if (!reportDue)
            {
                return;
            }

            firstReportDone = true;
            lastReportedPercent = percent;
            stopwatch.Restart();
            await progressAsync(percent);
        };
    }

    /// <summary>
    /// Prüft den freien Speicherplatz des Laufwerks (mindestens zwei Dateien in der Größe des
    /// Pakets — Download-Datei plus fertige Installerdatei). Die Laufwerkswurzel wird aus dem
    /// Pfad abgeleitet.
    /// </summary>
    private static bool HasEnoughFreeSpace(string directory, long fileSizeBytes, out long freeBytes)
    {
        freeBytes = long.MaxValue;
        if (fileSizeBytes <= 0)
        {
            return true; // keine bekannte Dateigröße: nichts vorzuprüfen
        }

        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(directory));
            if (string.IsNullOrEmpty(root))
            {
                return true;
            }

            freeBytes = new DriveInfo(root).AvailableFreeSpace;
            // Example: for 500 MB, at least 1000 MB must be free on the drive that holds the cache
            // folder.
            return freeBytes >= fileSizeBytes * 2;
        }
        catch
        {
            return true; // Platzprüfung nicht ableitbar: nicht am Download scheitern lassen
        }
    }

    /// <summary>
    /// Rounds to whole MiB (1048576 bytes) for the error message only.
    /// </summary>
    private static string FormatMb(long bytes) => (bytes / 1048576.0).ToString("F0");

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort
        }
    }

    /// <summary>Berechnet den SHA-256-Hash einer Datei als Kleinbuchstaben-Hex.</summary>
    public static string ComputeSha256Hex(string filePath)
    {
        using FileStream stream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920);
        byte[] hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool HashMatches(string filePath, string expectedSha256)
    {
        try
        {
            // The expected value is trimmed and compared case-insensitively, so uppercase hex from
            // the server also matches. A null expected value, or a file that can't be read, counts
            // as a mismatch.
            return string.Equals(ComputeSha256Hex(filePath), expectedSha256?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
