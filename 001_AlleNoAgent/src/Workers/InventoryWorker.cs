using System.Security.Cryptography;
using System.Text.Json;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Workers;

/// <summary>
/// Sammelt die Hardware- und Software-Inventur und übermittelt sie an den Server.
///
/// Auslöser:
/// <list type="bullet">
/// <item>kurz nach dem Start, damit der Dienst zuerst hochkommt;</item>
/// <item>danach regelmäßig (täglich) sowie auf Anforderung über den <see cref="InventoryTrigger" />.</item>
/// </list>
///
/// Hochgeladen wird nur bei geändertem Hash, es sei denn, der Upload wird erzwungen.
/// Der zuletzt angenommene Hash wird erst nach erfolgreichem Upload gespeichert.
/// </summary>
public sealed class InventoryWorker : BackgroundService
{
    /// <summary>Verzögerung nach dem Start.</summary>
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);

    /// <summary>Regelmäßiger Takt nach dem Start — einmal täglich.</summary>
    private static readonly TimeSpan RegularInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Web defaults (camelCase names) shape the hashed JSON; changing these options changes every
    /// hash and causes one unforced re-upload per machine.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJson = new(JsonSerializerDefaults.Web);

    private readonly AgentPaths _paths;
    private readonly IServerApiClient _api;
    private readonly WmiHardwareCollector _hardwareCollector;
    private readonly RegistrySoftwareCollector _softwareCollector;
    private readonly InventoryTrigger _trigger;
    private readonly BitLockerCollector _bitLockerCollector;
    private readonly ILogger<InventoryWorker> _logger;

    public InventoryWorker(
        AgentPaths paths,
        IServerApiClient api,
        WmiHardwareCollector hardwareCollector,
        RegistrySoftwareCollector softwareCollector,
        InventoryTrigger trigger,
        BitLockerCollector bitLockerCollector,
        ILogger<InventoryWorker> logger)
    {
        _paths = paths;
        _api = api;
        _hardwareCollector = hardwareCollector;
        _softwareCollector = softwareCollector;
        _trigger = trigger;
        _bitLockerCollector = bitLockerCollector;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Auslöser-/Takt-Schleife: wartet entweder den Takt ab oder eine Anforderung;
            // das Ergebnis des Wartens bestimmt, ob der Upload erzwungen wird.
            bool forceUpload = await WaitForTriggerAsync(InitialDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(forceUpload, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only cancellation caused by shutdown is rethrown; any other cancellation,
                    // such as from the upload call, counts as a failed run.
                    throw;
                }
                catch (Exception ex)
                {
                    // Ein misslungener Lauf ist nicht kritisch — der Agent hält die Zustandsdatei
                    // unverändert, der nächste Versuch ist beim regulären Takt bzw. der nächsten Anforderung.
                    _logger.LogWarning(ex, "Inventarlauf fehlgeschlagen — nächster Versuch beim regulären Takt bzw. auf Anforderung.");
                }

                // After a failed run there is no quick retry; the next attempt waits for the full
                // interval or the next request.
                forceUpload = await WaitForTriggerAsync(RegularInterval, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // normaler Dienststopp
        }
    }

    /// <summary>Wartet bis zum Timeout oder bis eine Inventaranforderung kommt. Liefert, ob der Upload erzwungen werden soll.</summary>
    private async Task<bool> WaitForTriggerAsync(TimeSpan timeout, CancellationToken stoppingToken)
        => await _trigger.WaitAsync(timeout, stoppingToken);

    internal async Task RunOnceAsync(bool forceUpload, CancellationToken cancellationToken)
    {
        // Der Laufwerkscheck (BitLocker) läuft mit jedem Inventarlauf, auch ohne Inventaränderung.
        if (!await _api.UploadBitLockerAsync(_bitLockerCollector.Collect(), cancellationToken))
        {
            _logger.LogWarning("BitLocker-Status wurde vom Server nicht angenommen.");
        }

        HardwareDto hardware = _hardwareCollector.Collect();
        List<SoftwareItemDto> software = _softwareCollector.Collect();
        string hash = ComputeInventoryHash(hardware, software);

        string? lastKnownHash = InventoryStateFile.LoadHash(_paths);
        // The comparison ignores case, so a stored hash in upper-case hex still counts as
        // unchanged.
        if (!forceUpload && string.Equals(lastKnownHash, hash, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogDebug(
                "Inventar unverändert (Hash {Hash}) — kein Upload.",
                hash[..12]);
            return;
        }

        var report = new InventoryReport
        {
            InventoryHash = hash,
            Hardware = hardware,
            Software = software,
        };

        bool uploaded = await _api.UploadInventoryAsync(report, cancellationToken);
        if (uploaded)
        {
            // The hash is saved only after the server accepts the report; a rejected upload leaves
            // the old hash, so the next run uploads again even if nothing changed.
            InventoryStateFile.SaveHash(_paths, hash);
            _logger.LogInformation(
                "Inventar hochgeladen: {SoftwareCount} Software-Einträge, Hash {Hash}.",
                software.Count,
                hash[..12]);
        }
        else
        {
            _logger.LogWarning("Inventar-Upload wurde vom Server nicht angenommen — Hash bleibt unbestätigt.");
        }
    }

    /// <summary>
    /// SHA-256 über das JSON aus Hardware- und Software-Inventur, als Hex-Zeichenkette in Kleinbuchstaben.
    /// </summary>
    internal static string ComputeInventoryHash(HardwareDto hardware, IReadOnlyList<SoftwareItemDto> software)
    {
        // Only hardware and software go into the hash, not the report's own hash field, so the
        // value is stable for identical inventory.
        var payload = new CanonicalPayload
        {
            Hardware = hardware,
            Software = software,
        };
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, CanonicalJson);
        // SHA-256 gives 32 bytes, which become 64 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Property order here fixes the JSON order, and so the hash; reordering these changes every
    /// hash.
    /// </summary>
    private sealed record CanonicalPayload
    {
        public required HardwareDto Hardware { get; init; }

        public required IReadOnlyList<SoftwareItemDto> Software { get; init; }
    }
}
