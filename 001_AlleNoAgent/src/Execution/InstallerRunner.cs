/*
 * Starts an installer, an uninstall command or a script for a job as a hidden child process,
 * watches it against the job's timeout, and returns the exit code, the log path and whether it
 * timed out. RunAsync repeats RunOnceAsync while the exit code is 1618. RunOnceAsync builds the
 * start info for the job kind. The msiexec branches write their own verbose log through /l*v. All
 * other kinds have stdout and stderr copied into the same log file by a lock-guarded writer.
 * TokenizeArguments splits every argument string that is passed to the process.
 */
using System.Diagnostics;
using AlleNo.Agent.Infrastructure;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Execution;

public sealed class InstallerRunner : IInstallerRunner
{
    /// <summary>
    /// Windows Installer "another installation in progress": ein anderer Installer läuft
    /// parallel. Der Auftrag wird dann nach einer Wartezeit erneut versucht.
    /// </summary>
    public const int MsiErrorInstallAlreadyRunning = 1618;

    /// <summary>Maximale Anzahl zusätzlicher Versuche nach Exit-Code 1618.</summary>
    private const int MaxBusyRetries = 3;

    /// <summary>Wartezeit zwischen zwei 1618-Versuchen.</summary>
    private static readonly TimeSpan BusyRetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>Maximale Wartezeit auf das Leeren der Ausgabeströme nach Prozessende.</summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(20);

    private readonly AgentPaths _paths;
    private readonly ILogger<InstallerRunner> _logger;

    public InstallerRunner(AgentPaths paths, ILogger<InstallerRunner> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task<InstallerRunResult> RunAsync(JobDto job, string installerFilePath, CancellationToken cancellationToken)
    {
        // Counts the extra attempts only, so a job runs at most MaxBusyRetries + 1 = 4 times, with
        // up to 15 minutes of waiting between them.
        int busyRetry = 0;

        while (true)
        {
            InstallerRunResult result = await RunOnceAsync(job, installerFilePath, cancellationToken);

            // A timed-out result is returned at once, even with code 1618, so a killed installer
            // is never started again by this loop.
            if (!result.TimedOut && result.ExitCode == MsiErrorInstallAlreadyRunning && busyRetry < MaxBusyRetries)
            {
                _logger.LogWarning(
                    "Exit-Code 1618 (andere Installation läuft) bei Job {JobId} — neuer Versuch in 5 Minuten ({Retry}/{Max}).",
                    job.JobId, busyRetry + 1, MaxBusyRetries);
                // The delay honours the token, so a shutdown during the five-minute wait throws
                // OperationCanceledException out of RunAsync instead of retrying.
                await Task.Delay(BusyRetryDelay, cancellationToken);
                busyRetry++;
                continue;
            }

            return result;
        }
    }

    private async Task<InstallerRunResult> RunOnceAsync(JobDto job, string installerFilePath, CancellationToken cancellationToken)
    {
        bool isUninstall = job.Action == JobAction.Uninstall;
        bool isScript = job.Action == JobAction.RunScript;
        // An uninstall or script job never takes the msiexec /i branch, even when its
        // InstallerType is Msi.
        bool isMsi = !isUninstall && !isScript && job.InstallerType == InstallerType.Msi;

        // Example: an uninstall job gets LogsDir/job-<JobId>-uninstall.log. Each attempt of the
        // same job reuses this name, and redirected output overwrites it.
        string logFilePath = Path.Combine(
            _paths.LogsDir,
            $"job-{job.JobId:D}-{(isUninstall ? "uninstall" : isScript ? "script" : isMsi ? "msi" : "exe")}.log");

        // UseShellExecute must be false for the stdout/stderr redirection used by several branches
        // below.
        ProcessStartInfo psi = new()
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };

        if (isUninstall)
        {
            // Das erste Token des Deinstallationsbefehls ist das Programm (msiexec oder die
            // gelieferte Uninstall.exe), der Rest sind Argumente.
            IReadOnlyList<string> tokens = TokenizeArguments(job.UninstallCommand);
            if (tokens.Count == 0)
            {
                throw new InvalidOperationException("Der Deinstallationsbefehl ist leer.");
            }

            // A bare or relative msiexec name is replaced by the full path in the system
            // directory. Any other program token is used exactly as given.
            psi.FileName = IsMsiexec(tokens[0])
                ? Path.Combine(Environment.SystemDirectory, "msiexec.exe")
                : tokens[0];

            foreach (string token in tokens.Skip(1))
            {
                psi.ArgumentList.Add(token);
            }

            // Only msiexec uninstalls get a verbose log, and it is appended after the command's
            // own arguments.
            if (IsMsiexec(tokens[0]))
            {
                psi.ArgumentList.Add("/l*v");
                psi.ArgumentList.Add(logFilePath);
            }
            else
            {
                // Exe-Deinstallationen schreiben keine eigene Protokolldatei:
                // Ausgabe wie beim Exe-Installer mitschneiden.
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
                psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
            }
        }
        else if (isScript)
        {
            // Skript als Programm: PowerShell liest die Datei per -File, CMD/Batch per /c.
            if (job.ScriptKind == ScriptKind.Cmd)
            {
                psi.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                psi.ArgumentList.Add("/c");
                psi.ArgumentList.Add(installerFilePath);
            }
            else
            {
                // -ExecutionPolicy Bypass applies only to this PowerShell process, so the script
                // file can run whatever the machine's policy is.
                psi.FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
                psi.ArgumentList.Add("-NoProfile");
                psi.ArgumentList.Add("-NonInteractive");
                psi.ArgumentList.Add("-ExecutionPolicy");
                psi.ArgumentList.Add("Bypass");
                psi.ArgumentList.Add("-File");
                psi.ArgumentList.Add(installerFilePath);
            }

            // stdout/stderr immer in die Logdatei mitschneiden.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
        }
        else if (job.InstallerType == InstallerType.Batch)
        {
            // Batch/CMD: die Datei wird über cmd.exe ausgeführt.
            psi.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(installerFilePath);

            // The job's install arguments follow the batch file path, so cmd hands them to the
            // batch file as its parameters.
            foreach (string token in TokenizeArguments(job.InstallArgs))
            {
                psi.ArgumentList.Add(token);
            }

            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
        }
        else if (isMsi)
        {
            psi.FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            // Reihenfolge: /i <Datei> /qn /norestart /l*v <Protokoll> <zusätzliche Argumente>.
            psi.ArgumentList.Add("/i");
            psi.ArgumentList.Add(installerFilePath);
            psi.ArgumentList.Add("/qn");
            psi.ArgumentList.Add("/norestart");
            psi.ArgumentList.Add("/l*v");
            psi.ArgumentList.Add(logFilePath);

            // The extra arguments come after /l*v and its path, so they cannot separate the log
            // switch from its file.
            foreach (string token in TokenizeArguments(job.InstallArgs))
            {
                psi.ArgumentList.Add(token);
            }
        }
        else
        {
            psi.FileName = installerFilePath;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            psi.StandardErrorEncoding = System.Text.Encoding.UTF8;

            foreach (string token in TokenizeArguments(job.InstallArgs))
            {
                psi.ArgumentList.Add(token);
            }
        }

        // An uninstall runs in its program's folder, which is the system directory for msiexec.
        // Installers and scripts run in their cache folder. A bare program name gives an empty
        // directory, and then the working directory stays unset.
        string? workingDirectory = Path.GetDirectoryName(isUninstall ? psi.FileName : installerFilePath);
        if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
        {
            psi.WorkingDirectory = workingDirectory;
        }

        _logger.LogInformation("Starte Installation für Job {JobId}: {FileName} {Args} (Arbeitsordner {Dir})",
            job.JobId, psi.FileName, string.Join(' ', psi.ArgumentList), psi.WorkingDirectory);

        // A TimeoutMinutes of zero or less is raised to one minute.
        TimeSpan timeout = TimeSpan.FromMinutes(Math.Max(1, job.TimeoutMinutes));
        Stopwatch stopwatch = Stopwatch.StartNew();

        using Process process = new() { StartInfo = psi };

        // Stream-Writer der Logdatei für mitgeschnittene Ausgaben. Er wird im finally unter
        // der Sperre geleert und geschlossen.
        StreamWriter? exeLogWriter = null;
        object writerLock = new();
        // The writer exists only for redirected kinds, because msiexec writes the log file itself.
        if (psi.RedirectStandardOutput)
        {
            exeLogWriter = new StreamWriter(logFilePath, append: false, encoding: System.Text.Encoding.UTF8);
            // Both handlers can fire at the same time on different threads, which is why every
            // write goes through writerLock.
            process.OutputDataReceived += (_, e) => WriteLine(e.Data);
            process.ErrorDataReceived += (_, e) => WriteLine(e.Data);
        }

        void WriteLine(string? line)
        {
            if (line is null)
            {
                return; // Ende des Ausgabestroms
            }

            lock (writerLock)
            {
                try
                {
                    // The writer cannot be null here, because the handlers are attached only after
                    // it has been created.
                    exeLogWriter!.WriteLine(line);
                }
                catch
                {
                    // Logging-Fehler dürfen die Ausführung nicht gefährden
                }
            }
        }

        try
        {
            if (!process.Start())
            {
                throw new InvalidOperationException("Der Installer-Prozess konnte nicht gestartet werden: " + psi.FileName);
            }

            // Asynchronous reading may only begin after Start and only for redirected streams.
            if (psi.RedirectStandardOutput)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            // The process is polled once per second. Cancellation throws from Task.Delay and
            // leaves through the finally block, which still closes the log writer.
            while (!process.HasExited)
            {
                if (stopwatch.Elapsed > timeout)
                {
                    _logger.LogError("Timeout ({TimeoutMinutes} min) bei Job {JobId} — Prozessbaum wird beendet.", job.TimeoutMinutes, job.JobId);
                    // The tree is killed first, and then draining collects the output written
                    // before the kill. If no exit code can be read afterwards, SafeExitCode
                    // reports -1.
                    TryKillProcessTree(process);
                    await DrainAsync(process, job);
                    return new InstallerRunResult { ExitCode = SafeExitCode(process), LogFilePath = logFilePath, TimedOut = true };
                }

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }

            // HasExited can be true while output events are still pending, so draining comes
            // before the exit code is read and before the writer is closed.
            await DrainAsync(process, job);
            int exitCode = SafeExitCode(process);
            _logger.LogInformation("Installer für Job {JobId} beendet mit Exit-Code {ExitCode}.", job.JobId, exitCode);

            return new InstallerRunResult { ExitCode = exitCode, LogFilePath = logFilePath, TimedOut = false };
        }
        finally
        {
            if (exeLogWriter is not null)
            {
                // Holding the lock means no handler is writing while the writer is disposed. A
                // line that arrives later fails inside WriteLine's own catch.
                lock (writerLock)
                {
                    try { exeLogWriter.Flush(); exeLogWriter.Dispose(); } catch { /* bereits geschlossen */ }
                }
            }
        }
    }

    /// <summary>
    /// Wartet höchstens <see cref="DrainTimeout"/> darauf, dass der Prozess und beide
    /// Ausgabeströme beendet sind — ohne zeitliche Grenze blockiert eine hängende Ausgabepipe
    /// (ein vom Installer gestarteter Hilfsprozess hält sie offen) den gesamten Lauf in
    /// WaitForExitAsync. Die bis dahin vorliegende Logdatei gilt weiter.
    /// </summary>
    private async Task DrainAsync(Process process, JobDto job)
    {
        // Without a token, WaitForExitAsync also waits until redirected streams reach end of file.
        // That is why a helper process that keeps the pipe open can stall it.
        Task drain = process.WaitForExitAsync(CancellationToken.None);
        Task finished = await Task.WhenAny(drain, Task.Delay(DrainTimeout));
        if (!ReferenceEquals(finished, drain))
        {
            _logger.LogWarning(
                "Job {JobId}: Die Ausgabeströme sind nach {Seconds} s noch offen — ein vom Installer gestarteter Hilfsprozess läuft weiter. Der Auftrag wird trotzdem bewertet; der Log-Auszug kann unvollständig sein.",
                job.JobId,
                (int)DrainTimeout.TotalSeconds);
        }
    }

    private void TryKillProcessTree(Process process)
    {
        try
        {
            // entireProcessTree also ends the child processes the installer started. Failures,
            // such as a process that has already exited, are only logged.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Der Installer-Prozessbaum konnte nicht beendet werden.");
        }
    }

    private static int SafeExitCode(Process process)
    {
        // ExitCode throws while the process is still running. This happens when the kill failed,
        // and -1 is returned instead.
        try { return process.ExitCode; } catch { return -1; }
    }

    internal static bool IsMsiexec(string executable)
    {
        // Example: "C:\Windows\System32\MsiExec.exe" reduces to "MsiExec.exe", which matches
        // regardless of case. Surrounding spaces are trimmed first.
        string fileName = Path.GetFileName(executable.Trim());
        return fileName.Equals("msiexec", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Zerlegt eine Argumentzeichenkette in Tokens. Doppelte Anführungszeichen schützen Leerzeichen innerhalb eines Tokens;
    /// die Anführungszeichen selbst werden entfernt.
    /// </summary>
    internal static IReadOnlyList<string> TokenizeArguments(string? arguments)
    {
        List<string> tokens = [];
        // Null, empty or all-whitespace input gives an empty list. The uninstall branch rejects
        // this case, and the other branches then add no arguments.
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return tokens;
        }

        System.Text.StringBuilder sb = new();
        bool inQuotes = false;

        foreach (char c in arguments)
        {
            // Quotes are toggles and are always dropped, and there is no escape for a literal
            // quote. Example: /D="a b" c yields "/D=a b" and "c". An empty pair "" on its own
            // yields no token.
            if (c == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            // Whitespace inside quotes is kept as part of the token, and runs of whitespace
            // outside quotes produce no empty tokens.
            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (sb.Length > 0)
                {
                    tokens.Add(sb.ToString());
                    sb.Clear();
                }

                continue;
            }

            sb.Append(c);
        }

        // An unclosed quote keeps the rest of the string as one token. For example, "a b (never
        // closed) yields "a b".
        if (sb.Length > 0)
        {
            tokens.Add(sb.ToString());
        }

        return tokens;
    }
}
