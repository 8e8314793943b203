using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using AlleNo.Agent.Companion;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Execution;

/// <summary>
/// Führt einen Auftrag aus: bestätigen, Installer bereitstellen, installieren, deinstallieren, Skript,
/// Neustart oder Windows-Updates, das Ergebnis bewerten und melden. Meldungen, die der Server nicht
/// annimmt, bleiben im Postausgang (state/outbox) und werden später nachgesendet. Der laufende Auftrag
/// steht in state/current-job.json, damit ein unterbrochener Auftrag beim nächsten Start gemeldet wird.
/// </summary>
public sealed class JobExecutor
{
    /// <summary>Die Aktionen, die dieser Agent ausführt (Check-in: SupportedActions).</summary>
    public static readonly IReadOnlyList<string> SupportedActions =
    [
        nameof(JobAction.Install), nameof(JobAction.Uninstall), nameof(JobAction.RunScript),
        nameof(JobAction.Restart), nameof(JobAction.InstallWindowsUpdates), nameof(JobAction.ShowMessage),
    ];

    /// <summary>So viel vom Ende der Logdatei geht als Auszug an den Server.</summary>
    private const int LogTailChars = 16_000;

    /// <summary>Wartezeit des Neustarts nach einer Installation mit RebootBehavior.</summary>
    private const int RebootAfterInstallMinutes = 5;

    /// <summary>Windows-Update-Kategorien „Security Updates“, „Critical Updates“ und „Upgrades“ (Feature-Updates).</summary>
    private static readonly Guid SecurityCategoryId = new("0FA1201D-4330-4FA8-8AE9-B877473B6441");
    private static readonly Guid CriticalCategoryId = new("E6CF1350-C01B-414D-A61F-263D14D133B4");
    private static readonly Guid UpgradesCategoryId = new("3689BDC8-B205-4AF4-8D4A-A63924C5E9D5");

    private readonly AgentPaths _paths;
    private readonly IServerApiClient _api;
    private readonly DownloadService _downloads;
    private readonly IInstallerRunner _runner;
    private readonly WindowsUpdateCollector _updateCollector;
    private readonly ILogger<JobExecutor> _logger;

    /// <summary>Senden und Postausgang gehören zusammen: Check-in (Nachsenden) und Auftrag melden nie gleichzeitig.</summary>
    private readonly SemaphoreSlim _reportLock = new(1, 1);

    public JobExecutor(AgentPaths paths, IServerApiClient api, DownloadService downloads, IInstallerRunner runner,
        WindowsUpdateCollector updateCollector, ILogger<JobExecutor> logger)
    {
        _paths = paths;
        _api = api;
        _downloads = downloads;
        _runner = runner;
        _updateCollector = updateCollector;
        _logger = logger;
    }

    /// <summary>Meldet den Auftrag, der beim letzten Lauf unterbrochen wurde, als fehlgeschlagen (der Server plant ihn neu).</summary>
    public async Task ResumeOrphanedJobAsync(CancellationToken cancellationToken)
    {
        await FlushOutboxAsync(cancellationToken);
        if (!File.Exists(_paths.CurrentJobFile))
        {
            return;
        }

        CurrentJob orphan = JsonSerializer.Deserialize<CurrentJob>(File.ReadAllText(_paths.CurrentJobFile), JsonDefaults.Web)!;
        _logger.LogWarning("Auftrag {JobId} ({Package}) wurde beim letzten Lauf unterbrochen — wird als fehlgeschlagen gemeldet.",
            orphan.JobId, orphan.PackageName);
        await ReportAsync(orphan.JobId, Failed("Der Auftrag wurde unterbrochen (Neustart des PCs oder des Agent-Dienstes)."), cancellationToken);
        File.Delete(_paths.CurrentJobFile);
    }

    public async Task ExecuteAsync(JobDto job, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Auftrag {JobId}: {Action} {Package} {Version}", job.JobId, job.Action, job.PackageName, job.Version);
        if (Rejection(job) is { } rejection)
        {
            _logger.LogWarning("Auftrag {JobId} abgelehnt: {Reason}", job.JobId, rejection);
            await ReportAsync(job.JobId, Failed(rejection + " — der Auftrag wurde nicht ausgeführt."), cancellationToken);
            return;
        }

        AtomicFile.WriteAllText(_paths.CurrentJobFile,
            JsonSerializer.Serialize(new CurrentJob(job.JobId, job.PackageName, DateTime.UtcNow), JsonDefaults.Web));

        JobStatusReport? result = null;
        if (await ReportAsync(job.JobId, Status(JobStatus.Acknowledged), cancellationToken) is JobApiOutcome.Cancelled or JobApiOutcome.NotFound)
        {
            _logger.LogInformation("Auftrag {JobId} wurde am Server abgebrochen oder gelöscht.", job.JobId);
        }
        else
        {
            try
            {
                result = await RunAsync(job, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Beim Dienststopp bleibt current-job.json stehen; der nächste Start meldet den Abbruch.
                _logger.LogError(ex, "Auftrag {JobId} fehlgeschlagen.", job.JobId);
                result = Failed(ex.Message);
            }
        }

        if (result is not null)
        {
            _logger.LogInformation("Auftrag {JobId}: {Status} (Exit-Code {ExitCode}) {Error}", job.JobId, result.Status, result.ExitCode, result.ErrorMessage);
            await ReportAsync(job.JobId, result, cancellationToken);
        }

        File.Delete(_paths.CurrentJobFile);

        // 1641: der Installer hat den Neustart schon selbst eingeleitet.
        bool succeeded = result?.Status is JobStatus.Succeeded or JobStatus.SucceededRebootRequired;
        if (succeeded && result!.ExitCode != 1641
            && (job.RebootBehavior == RebootBehavior.Always
                || (job.RebootBehavior == RebootBehavior.IfRequired && result.Status == JobStatus.SucceededRebootRequired)))
        {
            int exitCode = await RestartAsync(RebootAfterInstallMinutes, $"Neustart nach der Installation von {job.PackageName} {job.Version}.", cancellationToken);
            _logger.LogInformation("Neustart nach Auftrag {JobId} angefordert (shutdown.exe Exit-Code {ExitCode}).", job.JobId, exitCode);
        }
    }

    /// <summary>Sendet die Meldungen aus dem Postausgang, bis der Server wieder eine nicht annimmt.</summary>
    public async Task FlushOutboxAsync(CancellationToken cancellationToken)
    {
        await _reportLock.WaitAsync(cancellationToken);
        try
        {
            foreach (string file in Directory.Exists(_paths.OutboxDir) ? Directory.GetFiles(_paths.OutboxDir, "*.json") : [])
            {
                var report = JsonSerializer.Deserialize<JobStatusReport>(File.ReadAllText(file), JsonDefaults.Web)!;
                if (await SendAsync(Guid.Parse(Path.GetFileNameWithoutExtension(file)), report, cancellationToken) is null or JobApiOutcome.Unauthorized)
                {
                    return;
                }
            }
        }
        finally
        {
            _reportLock.Release();
        }
    }

    /// <summary>Unknown-Werte (neuere Server) und Aktionen, die dieser Agent nicht ausführt, werden abgelehnt.</summary>
    private static string? Rejection(JobDto job) => job.Action switch
    {
        JobAction.Install when job.InstallerType == InstallerType.Unknown => "Unbekannter Installer-Typ",
        JobAction.RunScript when job.ScriptKind is not (ScriptKind.PowerShell or ScriptKind.Cmd) => "Unbekannte Skriptart",
        JobAction.InstallWindowsUpdates when job.WuSelection == WuUpdateSelection.Unknown => "Unbekannte Update-Auswahl",
        _ when SupportedActions.Contains(job.Action.ToString()) => null,
        _ => $"Auftragsart {job.Action} wird von diesem Agent nicht unterstützt",
    };

    /// <summary>Null = am Server abgebrochen, nichts mehr zu melden.</summary>
    private async Task<JobStatusReport?> RunAsync(JobDto job, CancellationToken cancellationToken)
    {
        switch (job.Action)
        {
            case JobAction.Install:
                return await InstallAsync(job, cancellationToken);

            case JobAction.Uninstall:
                // Kein Download: der Deinstallationsbefehl läuft, wie er ist.
                return string.IsNullOrWhiteSpace(job.UninstallCommand)
                    ? Failed("Kein Deinstallationsbefehl hinterlegt.")
                    : await RunInstallerAsync(job, "", cancellationToken);

            case JobAction.RunScript:
                return await RunScriptAsync(job, cancellationToken);

            case JobAction.Restart:
                // Erfolg = shutdown.exe aufgerufen; der Neustart selbst trennt die Verbindung.
                int exitCode = await RestartAsync(job.RestartDelayMinutes ?? 0, job.MessageBody, cancellationToken);
                return exitCode == 0
                    ? new JobStatusReport { Status = JobStatus.Succeeded, ExitCode = 0 }
                    : Failed($"shutdown.exe endete mit Exit-Code {exitCode}.", exitCode);

            case JobAction.ShowMessage:
                // Der Dienst in Session 0 kann kein Fenster zeigen: das Begleitprogramm in der Benutzersitzung übernimmt die Nachricht.
                return await CompanionChannel.ShowMessageAsync(_paths, job.MessageTitle, job.MessageBody, job.MessageSender,
                        TimeSpan.FromMinutes(Math.Max(1, job.TimeoutMinutes)), cancellationToken)
                    ? new JobStatusReport { Status = JobStatus.Succeeded, ExitCode = 0 }
                    : Failed($"Kein Begleitprogramm hat die Nachricht innerhalb von {Math.Max(1, job.TimeoutMinutes)} min übernommen (kein Benutzer angemeldet?).");

            default: // InstallWindowsUpdates; alles andere ist schon abgelehnt
                return await InstallWindowsUpdatesAsync(job, cancellationToken);
        }
    }

    private async Task<JobStatusReport?> InstallAsync(JobDto job, CancellationToken cancellationToken)
    {
        if (job.SourceType == PackageSourceType.NetworkShare)
        {
            // Freigabe-Pakete laufen direkt von der Freigabe.
            return NetworkShare.Connect(job.NetworkPath, job.NetworkUser, job.NetworkPassword) is { } shareError
                ? Failed(shareError)
                : await RunInstallerAsync(job, job.NetworkPath!, cancellationToken);
        }

        DownloadResult download = await _downloads.EnsureLocalInstallerAsync(job,
            percent => ReportAsync(job.JobId, new JobStatusReport { Status = JobStatus.Downloading, ProgressPercent = percent }, cancellationToken),
            cancellationToken);
        return download.Success
            ? await RunInstallerAsync(job, download.InstallerPath!, cancellationToken)
            : Failed(download.FailureReason!);
    }

    private async Task<JobStatusReport?> RunScriptAsync(JobDto job, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(job.NetworkPath) && NetworkShare.Connect(job.NetworkPath, job.NetworkUser, job.NetworkPassword) is { } shareError)
        {
            return Failed(shareError);
        }

        bool isCmd = job.ScriptKind == ScriptKind.Cmd;
        string scriptPath = Path.Combine(_paths.CacheDir, $"job-{job.JobId:D}{(isCmd ? ".cmd" : ".ps1")}");
        // Windows PowerShell 5.1 liest eine Datei ohne BOM als ANSI; cmd.exe dagegen verträgt kein BOM.
        File.WriteAllText(scriptPath, job.ScriptContent ?? "", new UTF8Encoding(encoderShouldEmitUTF8Identifier: !isCmd));
        try
        {
            return await RunInstallerAsync(job, scriptPath, cancellationToken);
        }
        finally
        {
            File.Delete(scriptPath);
        }
    }

    private async Task<JobStatusReport?> RunInstallerAsync(JobDto job, string installerPath, CancellationToken cancellationToken)
    {
        if (await ReportAsync(job.JobId, Status(JobStatus.Installing), cancellationToken) == JobApiOutcome.Cancelled)
        {
            return null;
        }

        InstallerRunResult run = await _runner.RunAsync(job, installerPath, cancellationToken);
        string? log = ReadLogTail(run.LogFilePath);
        if (run.TimedOut)
        {
            return Failed($"Zeitlimit von {Math.Max(1, job.TimeoutMinutes)} min überschritten — der Prozess wurde beendet.", run.ExitCode, log);
        }

        // 3010 = Neustart erforderlich, 1641 = Neustart eingeleitet.
        return job.SuccessExitCodes.Contains(run.ExitCode)
            ? new JobStatusReport
            {
                Status = run.ExitCode is 3010 or 1641 ? JobStatus.SucceededRebootRequired : JobStatus.Succeeded,
                ExitCode = run.ExitCode,
                LogExcerpt = log,
            }
            : Failed($"Beendet mit Exit-Code {run.ExitCode}.", run.ExitCode, log);
    }

    private static async Task<int> RestartAsync(int delayMinutes, string? message, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("/r");
        psi.ArgumentList.Add("/t");
        psi.ArgumentList.Add((Math.Max(0, delayMinutes) * 60).ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(message))
        {
            // shutdown.exe nimmt höchstens 512 Zeichen.
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(message.Length > 512 ? message[..512] : message);
        }

        using Process process = Process.Start(psi)!;
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    private async Task<JobStatusReport?> InstallWindowsUpdatesAsync(JobDto job, CancellationToken cancellationToken)
    {
        if (await ReportAsync(job.JobId, Status(JobStatus.Installing), cancellationToken) == JobApiOutcome.Cancelled)
        {
            return null;
        }

        JobStatusReport result;
        try
        {
            result = await Task.Run(() => InstallWindowsUpdates(job.WuSelection, cancellationToken), cancellationToken)
                .WaitAsync(TimeSpan.FromMinutes(Math.Max(1, job.TimeoutMinutes)), cancellationToken);
        }
        catch (TimeoutException)
        {
            result = Failed($"Zeitlimit von {Math.Max(1, job.TimeoutMinutes)} min überschritten.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = Failed("Windows-Updates nicht installiert: " + ex.Message);
        }

        // Danach den Update-Stand neu erheben, damit die Konsole ihn gleich sieht.
        try
        {
            await _api.UploadWindowsUpdateAsync(await Task.Run(() => _updateCollector.Collect(cancellationToken), cancellationToken), cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Windows-Update-Stand nach Auftrag {JobId} nicht gemeldet.", job.JobId);
        }

        return result;
    }

    /// <summary>
    /// Sucht, lädt und installiert die offenen Updates der Auswahl über das Windows-Update-Agent-COM-Interface:
    /// SecurityAndCritical = Sicherheitsupdates und kritische Updates, All = alle Software-Updates; Feature-Updates nie.
    /// WUA-Ergebnis 2 (erfolgreich) wird Exit-Code 0, sonst der WUA-Ergebniscode.
    /// </summary>
    private static JobStatusReport InstallWindowsUpdates(WuUpdateSelection selection, CancellationToken cancellationToken)
    {
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
                          ?? throw new InvalidOperationException("Microsoft.Update.Session ist nicht verfügbar.");
        dynamic session = Activator.CreateInstance(sessionType)!;
        dynamic updates = session.CreateUpdateSearcher().Search("IsInstalled=0 and Type='Software' and IsHidden=0").Updates;
        dynamic selected = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
        var titles = new List<string>();
        for (int index = 0; index < (int)updates.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            dynamic update = updates[index];
            var categories = new List<Guid>();
            for (int c = 0; c < (int)update.Categories.Count; c++)
            {
                categories.Add(Guid.TryParse((string)update.Categories[c].CategoryID, out Guid id) ? id : Guid.Empty);
            }

            if (categories.Contains(UpgradesCategoryId)
                || (selection != WuUpdateSelection.All && !categories.Contains(SecurityCategoryId) && !categories.Contains(CriticalCategoryId)))
            {
                continue;
            }

            if (!(bool)update.EulaAccepted)
            {
                update.AcceptEula();
            }

            selected.Add(update);
            titles.Add((string)update.Title);
        }

        if (titles.Count == 0)
        {
            return new JobStatusReport { Status = JobStatus.Succeeded, ExitCode = 0, LogExcerpt = "Keine passenden offenen Updates." };
        }

        dynamic downloader = session.CreateUpdateDownloader();
        downloader.Updates = selected;
        downloader.Download();
        dynamic installer = session.CreateUpdateInstaller();
        installer.Updates = selected;
        dynamic installation = installer.Install();
        int resultCode = (int)installation.ResultCode;
        string log = string.Join(Environment.NewLine, titles);
        return resultCode == 2
            ? new JobStatusReport
            {
                Status = (bool)installation.RebootRequired ? JobStatus.SucceededRebootRequired : JobStatus.Succeeded,
                ExitCode = 0,
                LogExcerpt = log,
            }
            : Failed($"Windows Update meldet Ergebnis {resultCode} (2 = erfolgreich).", resultCode, log);
    }

    private async Task<JobApiOutcome?> ReportAsync(Guid jobId, JobStatusReport report, CancellationToken cancellationToken)
    {
        await _reportLock.WaitAsync(cancellationToken);
        try
        {
            return await SendAsync(jobId, report, cancellationToken);
        }
        finally
        {
            _reportLock.Release();
        }
    }

    /// <summary>
    /// Null = nicht zugestellt. Nicht angenommene Meldungen (auch 401) kommen in den Postausgang; je Auftrag
    /// genügt die neueste, denn der Server nimmt nur Fortschritt an.
    /// </summary>
    private async Task<JobApiOutcome?> SendAsync(Guid jobId, JobStatusReport report, CancellationToken cancellationToken)
    {
        JobApiOutcome? outcome = null;
        try
        {
            outcome = await _api.ReportJobStatusAsync(jobId, report, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Statusmeldung {Status} für Auftrag {JobId} nicht zugestellt: {Error}", report.Status, jobId, ex.Message);
        }

        string outboxFile = Path.Combine(_paths.OutboxDir, $"{jobId:D}.json");
        if (outcome is null or JobApiOutcome.Unauthorized)
        {
            Directory.CreateDirectory(_paths.OutboxDir);
            AtomicFile.WriteAllText(outboxFile, JsonSerializer.Serialize(report, JsonDefaults.Web));
        }
        else
        {
            File.Delete(outboxFile);
        }

        return outcome;
    }

    private static string? ReadLogTail(string logFilePath)
    {
        try
        {
            string text = File.ReadAllText(logFilePath);
            return text.Length > LogTailChars ? text[^LogTailChars..] : text;
        }
        catch
        {
            return null;
        }
    }

    private static JobStatusReport Status(JobStatus status) => new() { Status = status };

    private static JobStatusReport Failed(string error, int? exitCode = null, string? log = null)
        => new() { Status = JobStatus.Failed, ErrorMessage = error, ExitCode = exitCode, LogExcerpt = log };

    private sealed record CurrentJob(Guid JobId, string PackageName, DateTime StartedAtUtc);
}
