/*
 * Periodically collects pending Windows updates and uploads the report to the server. After a
 * jittered start delay of about five minutes, each cycle runs once and then waits about ten hours,
 * with random spread. A cycle is skipped while the device has no ID or API token. Errors are
 * logged and the loop continues; only shutdown cancellation ends it.
 */
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Workers;

/// <summary>
/// Erhebt regelmäßig die <b>ausstehenden Windows-Updates</b> und meldet sie an den Server.
/// </summary>
public sealed class WindowsUpdateWorker : BackgroundService
{
    /// <summary>
    /// With jitter: 5 min ±60 s, so the first run falls between 4 and 6 minutes after start.
    /// </summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// With jitter: 10 h ±2 h, so runs are 8 to 12 hours apart.
    /// </summary>
    private static readonly TimeSpan BaseInterval = TimeSpan.FromHours(10);

    private readonly ConfigProvider _config;
    private readonly TokenStore _tokenStore;
    private readonly WindowsUpdateCollector _collector;
    private readonly IServerApiClient _api;
    private readonly ILogger<WindowsUpdateWorker> _logger;

    public WindowsUpdateWorker(
        ConfigProvider config,
        TokenStore tokenStore,
        WindowsUpdateCollector collector,
        IServerApiClient api,
        ILogger<WindowsUpdateWorker> logger)
    {
        _config = config;
        _tokenStore = tokenStore;
        _collector = collector;
        _api = api;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(Jitter(InitialDelay), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // Ein fehlgeschlagener Zyklus wird im nächsten wiederholt.
                    _logger.LogWarning(exception, "Windows-Update-Erhebung fehlgeschlagen — nächster Versuch im nächsten Zyklus.");
                }

                // Also reached after a failed cycle, so a retry waits a full interval.
                await Task.Delay(Jitter(BaseInterval), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        // Unregistered device: nothing is collected; the check repeats next cycle.
        if (_config.GetDeviceId() is null || _tokenStore.GetApiToken() is null)
        {
            return;
        }

        // Collect is synchronous, so it runs on a pool thread to keep the host's loop from
        // blocking.
        var report = await Task.Run(() => _collector.Collect(cancellationToken), cancellationToken);

        // Auch ein Negativbefund wird gemeldet.
        if (await _api.UploadWindowsUpdateAsync(report, cancellationToken))
        {
            // Logged only when the upload reports success; a false result is not logged here.
            _logger.LogInformation(
                "Windows-Update-Status gemeldet: {Count} offene Updates (Scan {Ok}).",
                report.Pending.Count,
                report.ScanSucceeded ? "erfolgreich" : "fehlgeschlagen");
        }
    }

    /// <summary>Streut den Wartezeitpunkt um bis zu 20 % der Basis, mindestens aber um 30 s, in beide Richtungen.</summary>
    private static TimeSpan Jitter(TimeSpan baseValue)
    {
        // The spread is 20 % of the base but at least 30 s, e.g. 5 min gives max(30, 60) = 60 s;
        // bases under 150 s use the 30 s floor.
        var spreadSeconds = Math.Max(TimeSpan.FromSeconds(30).TotalSeconds, baseValue.TotalSeconds * 0.2);
        // NextDouble is in [0, 1), so the factor lies in [-1, 1) and the offset can be negative or
        // positive.
        var offsetSeconds = ((Random.Shared.NextDouble() * 2) - 1) * spreadSeconds;
        // The 1 s floor matters for short bases, e.g. base 10 s with spread 30 s could otherwise
        // give a negative delay.
        return TimeSpan.FromSeconds(Math.Max(1, baseValue.TotalSeconds + offsetSeconds));
    }
}
