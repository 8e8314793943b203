using AlleNo.Agent.Execution;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using AlleNo.Agent.Remote;
using AlleNo.Shared.Enums;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Workers;

/// <summary>
/// Registriert den Agent mit dem Enrollment-Token am Server (vorübergehende Fehler werden wiederholt,
/// eine endgültige Ablehnung beendet die Versuche bis zum nächsten Start) und meldet sich danach in jedem
/// Abfrageintervall. Die Antwort liefert Aufträge (Warteschlange), Inventuranforderungen, ein Agent-Update
/// und das Intervall. Ein 401 heißt: das Token gilt nicht mehr, der Agent registriert sich neu.
/// </summary>
public sealed class CheckinWorker : BackgroundService
{
    private readonly ConfigProvider _config;
    private readonly TokenStore _tokenStore;
    private readonly MachineIdProvider _machineId;
    private readonly WmiHardwareCollector _hardwareCollector;
    private readonly IServerApiClient _api;
    private readonly JobQueue _queue;
    private readonly JobExecutor _jobExecutor;
    private readonly InventoryTrigger _inventoryTrigger;
    private readonly AgentUpdater _updater;
    private readonly RemoteAssistClient _remote;
    private readonly AgentPaths _paths;
    private readonly ILogger<CheckinWorker> _logger;

    private int _pollIntervalSeconds;

    public CheckinWorker(
        ConfigProvider config,
        TokenStore tokenStore,
        MachineIdProvider machineId,
        WmiHardwareCollector hardwareCollector,
        IServerApiClient api,
        JobQueue queue,
        JobExecutor jobExecutor,
        InventoryTrigger inventoryTrigger,
        AgentUpdater updater,
        RemoteAssistClient remote,
        AgentPaths paths,
        ILogger<CheckinWorker> logger)
    {
        _config = config;
        _tokenStore = tokenStore;
        _machineId = machineId;
        _hardwareCollector = hardwareCollector;
        _api = api;
        _queue = queue;
        _jobExecutor = jobExecutor;
        _inventoryTrigger = inventoryTrigger;
        _updater = updater;
        _remote = remote;
        _paths = paths;
        _logger = logger;
        _pollIntervalSeconds = config.GetPollIntervalSeconds();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (true)
            {
                try
                {
                    if (!await RunOnceAsync(stoppingToken))
                    {
                        return;
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Check-in fehlgeschlagen — nächster Versuch im nächsten Intervall.");
                }

                await Task.Delay(TimeSpan.FromSeconds(_pollIntervalSeconds), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Eine Runde: nötigenfalls registrieren, dann einchecken. False = Registrierung endgültig abgelehnt.</summary>
    internal async Task<bool> RunOnceAsync(CancellationToken cancellationToken)
    {
        if (_tokenStore.GetApiToken() is null)
        {
            EnrollApiOutcome? enrolled = await EnrollAsync(cancellationToken);
            if (enrolled != EnrollApiOutcome.Success)
            {
                return enrolled != EnrollApiOutcome.Permanent;
            }
        }

        CheckinApiResult result = await _api.TryCheckinOnceAsync(BuildCheckinRequest(), cancellationToken);
        if (result.Outcome == CheckinApiOutcome.Unauthorized)
        {
            _tokenStore.Clear();
            return await EnrollAsync(cancellationToken) != EnrollApiOutcome.Permanent;
        }

        if (result is not { Outcome: CheckinApiOutcome.Success, Response: { } response })
        {
            return true;
        }

        _pollIntervalSeconds = response.PollIntervalSeconds > 0 ? response.PollIntervalSeconds : _config.GetPollIntervalSeconds();
        await _jobExecutor.FlushOutboxAsync(cancellationToken);
        foreach (JobDto job in response.Jobs)
        {
            if (_queue.TryEnqueue(job))
            {
                _logger.LogInformation("Auftrag {JobId} ({Action} {Package}) eingereiht.", job.JobId, job.Action, job.PackageName);
            }
        }

        if (response.InventoryRequested)
        {
            _inventoryTrigger.Request();
        }

        _remote.Start(response, cancellationToken);
        await _updater.OfferAsync(response.AgentUpdateVersion, response.AgentUpdateSha256, cancellationToken);

        return true;
    }

    /// <summary>Null = kein Server oder kein Enrollment-Token konfiguriert (später erneut versuchen).</summary>
    private async Task<EnrollApiOutcome?> EnrollAsync(CancellationToken cancellationToken)
    {
        string? enrollmentToken = _config.GetEnrollmentToken();
        if (string.IsNullOrWhiteSpace(_config.GetServerUrl()) || string.IsNullOrWhiteSpace(enrollmentToken))
        {
            _logger.LogWarning("Keine Registrierung möglich: Server-Adresse oder Enrollment-Token fehlt (ALLENO_SERVERURL, ALLENO_ENROLLTOKEN oder config.json).");
            return null;
        }

        EnrollApiResult result = await _api.TryEnrollOnceAsync(new EnrollRequest
        {
            EnrollmentToken = enrollmentToken,
            Hostname = SystemInfo.HostName,
            MachineUuid = _machineId.GetMachineUuid(),
            SerialNumber = _hardwareCollector.TryGetBiosSerialNumber(),
            OsName = SystemInfo.OsName,
            OsVersion = SystemInfo.OsVersion,
            AgentVersion = SystemInfo.AgentVersion,
        }, cancellationToken);

        if (result is { Outcome: EnrollApiOutcome.Success, Response: { } response })
        {
            _config.SetDeviceId(response.DeviceId);
            _tokenStore.SetApiToken(response.ApiToken);
            _logger.LogInformation("Am Server registriert: Geräte-ID {DeviceId}.", response.DeviceId);
        }
        else if (result.Outcome == EnrollApiOutcome.Permanent)
        {
            _logger.LogError("Registrierung vom Server endgültig abgelehnt — keine weiteren Versuche bis zum Neustart des Agents.");
        }

        return result.Outcome;
    }

    private CheckinRequest BuildCheckinRequest() => new()
    {
        Hostname = SystemInfo.HostName,
        AgentVersion = SystemInfo.AgentVersion,
        LastLoggedOnUser = SystemInfo.GetLoggedOnUser(),
        PendingReboot = SystemInfo.IsRebootPending(),
        OsName = SystemInfo.OsName,
        OsVersion = SystemInfo.OsVersion,
        InventoryHash = InventoryStateFile.LoadHash(_paths),
        SupportedActions = JobExecutor.SupportedActions,
        AgentUpdateFailedVersion = _updater.FailedVersion,
        SupportedFeatures = [nameof(AgentFeature.Remote)],
    };
}
