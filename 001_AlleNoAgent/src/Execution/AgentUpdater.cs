using System.Diagnostics;
using System.Text.Json;
using AlleNo.Agent.Infrastructure;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Execution;

/// <summary>
/// Selbst-Update: Der Server bietet beim Check-in eine neuere Agent-Version mit ihrer SHA-256-Prüfsumme an.
/// Sobald kein Auftrag wartet oder läuft, lädt der Agent das MSI, prüft die Prüfsumme und startet msiexec;
/// das MSI ersetzt den laufenden Dienst. Was geschieht, steht in logs/agent-update.log (samt msiexec-Protokoll).
/// Nach <see cref="MaxAttempts"/> gescheiterten Versuchen gibt der Agent die Version auf und meldet sie beim
/// Check-in als fehlgeschlagen; der Server bietet sie dann nicht mehr an. Die Versuche stehen in
/// state/agent-update.json, denn ein Dienst-Neustart mitten in der Installation zählt auch als Versuch.
/// </summary>
public sealed class AgentUpdater
{
    private const int MaxAttempts = 3;

    private readonly AgentPaths _paths;
    private readonly IServerApiClient _api;
    private readonly JobQueue _queue;
    private readonly ILogger<AgentUpdater> _logger;

    private UpdateState? _state;

    /// <summary>In diesem Lauf schon installiert: nicht noch einmal, bis die neue Version läuft.</summary>
    private string? _installedVersion;

    public AgentUpdater(AgentPaths paths, IServerApiClient api, JobQueue queue, ILogger<AgentUpdater> logger)
    {
        _paths = paths;
        _api = api;
        _queue = queue;
        _logger = logger;
        _state = File.Exists(paths.AgentUpdateStateFile)
            ? JsonSerializer.Deserialize<UpdateState>(File.ReadAllText(paths.AgentUpdateStateFile), JsonDefaults.Web)
            : null;
    }

    /// <summary>Die aufgegebene Version (Check-in: AgentUpdateFailedVersion).</summary>
    public string? FailedVersion => _state is { Attempts: >= MaxAttempts } ? _state.Version : null;

    /// <summary>Das Angebot aus dem Check-in. Ohne Angebot, während eines Auftrags und für eine aufgegebene Version geschieht nichts.</summary>
    public async Task OfferAsync(string? version, string? sha256, CancellationToken cancellationToken)
    {
        if (version is null || sha256 is null || version == _installedVersion || version == FailedVersion || !_queue.IsIdle)
        {
            return;
        }

        int attempt = _state?.Version == version ? _state.Attempts + 1 : 1;
        _state = new UpdateState(version, attempt);
        AtomicFile.WriteAllText(_paths.AgentUpdateStateFile, JsonSerializer.Serialize(_state, JsonDefaults.Web));
        if (attempt == 1)
        {
            // Eine neue Version beginnt ein neues Protokoll.
            File.Delete(_paths.AgentUpdateLogFile);
        }

        Log(LogLevel.Information, $"Update auf Version {version} (Versuch {attempt} von {MaxAttempts}): Paket wird geladen.");
        string? error;
        try
        {
            error = await InstallAsync(Path.Combine(_paths.CacheDir, "AlleNo.Agent.msi"), sha256, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            error = ex.Message;
        }

        if (error is null)
        {
            _installedVersion = version;
            Log(LogLevel.Information, $"Version {version} installiert — der Dienst wird durch die neue Version ersetzt.");
        }
        else
        {
            Log(LogLevel.Warning, $"Update auf Version {version} fehlgeschlagen: {error}"
                + (attempt >= MaxAttempts ? " Aufgegeben — die Version wird dem Server als fehlgeschlagen gemeldet." : " Neuer Versuch beim nächsten Check-in."));
        }
    }

    /// <summary>Null = installiert, sonst der Grund.</summary>
    private async Task<string?> InstallAsync(string msiPath, string sha256, CancellationToken cancellationToken)
    {
        if (!await _api.DownloadAgentMsiAsync(msiPath, cancellationToken))
        {
            return "Der Server liefert kein Agent-Paket.";
        }

        string actual = DownloadService.ComputeSha256Hex(msiPath);
        if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(msiPath);
            return $"Prüfsumme stimmt nicht (erwartet {sha256}, geladen {actual}) — nicht installiert.";
        }

        Log(LogLevel.Information, "Prüfsumme stimmt, msiexec wird gestartet.");
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // "/l*v+" hängt das msiexec-Protokoll an agent-update.log an.
        foreach (string argument in new[] { "/i", msiPath, "/qn", "/norestart", "/l*v+", _paths.AgentUpdateLogFile })
        {
            psi.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(psi)!;
        await process.WaitForExitAsync(cancellationToken);
        // 3010 = installiert, Neustart erforderlich.
        return process.ExitCode is 0 or 3010 ? null : $"msiexec endete mit Exit-Code {process.ExitCode}.";
    }

    private void Log(LogLevel level, string message)
    {
        _logger.Log(level, "Agent-Update: {Message}", message);
        File.AppendAllText(_paths.AgentUpdateLogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
    }

    private sealed record UpdateState(string Version, int Attempts);
}
