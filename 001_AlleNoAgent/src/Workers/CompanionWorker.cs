using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Companion;

namespace AlleNo.Agent.Workers;

/// <summary>
/// Dienst-Worker: Dafür sorgen, dass das <b>Begleitprogramm</b> (Tray-Symbol) in der aktiven
/// Benutzersitzung läuft. Der Dienst selbst sitzt in Session 0 und kann kein Fenster anzeigen;
/// deshalb prüft er in gleichmäßigem Takt, ob ein Tray-Gegenstück in einer Benutzersitzung aktiv
/// ist, und startet es andernfalls erneut.
/// </summary>
public sealed class CompanionWorker : BackgroundService
{
    /// <summary>Wie lange zwischen den Prüfungen gewartet wird — kurz genug, damit sich das
    /// Symbol von selbst erholt, wenn jemand es schließt.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(2);

    private readonly AgentPaths _paths;
    private readonly ILogger<CompanionWorker> _logger;

    /// <summary>Die Diagnosemeldung der letzten fehlgeschlagenen Prüfung — um jede Meldung nur
    /// beim ersten Auftreten zu protokollieren, nicht alle zwei Minuten dieselbe Zeile.</summary>
    private string? _lastFailureLogged;

    public CompanionWorker(AgentPaths paths, ILogger<CompanionWorker> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The channel directory is created before the service check, so it also exists in console
        // mode, where the tray is started by hand.
        CompanionChannel.EnsureDirectory(_paths);

        // Automatisch gestartet wird das Begleitprogramm nur im Windows-Dienst;
        // in der Konsolenvariante startet man es bei Bedarf von Hand.
        if (!_paths.IsWindowsService)
        {
            _logger.LogInformation("Konsolenmodus: Das Begleitprogramm wird nicht automatisch gestartet. Zum Testen in einer zweiten Konsole starten: AlleNo.Agent.exe tray");
            return;
        }

        // The tray is launched from this same executable, so its own path is required; without it
        // the worker exits and never retries.
        string? executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            _logger.LogWarning("Eigener Programmpfad nicht ermittelbar — Begleitprogramm wird nicht gestartet.");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A launch is only attempted when no tray instance is found, so a running icon is
                // never duplicated.
                if (!UserSessionLauncher.IsTrayRunningInUserSession())
                {
                    if (UserSessionLauncher.TryLaunchTray(executablePath, out string? failure))
                    {
                        // Clearing the last failure means that if the same failure recurs after a
                        // successful launch, it is logged again.
                        _lastFailureLogged = null;
                        _logger.LogInformation("Begleitprogramm im Infobereich in der Benutzersitzung gestartet.");
                    }
                    else if (failure != _lastFailureLogged)
                    {
                        _lastFailureLogged = failure;
                        _logger.LogInformation("Begleitprogramm nicht gestartet: {Reason}", failure);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged on every check, not deduplicated; the loop keeps running.
                _logger.LogWarning(ex, "Start des Begleitprogramms fehlgeschlagen.");
            }

            // On service stop this delay throws OperationCanceledException, which ends
            // ExecuteAsync.
            await Task.Delay(CheckInterval, stoppingToken);
        }
    }
}
