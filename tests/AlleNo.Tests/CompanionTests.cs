using AlleNo.Agent.Companion;
using AlleNo.Agent.Execution;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>The file channel between service and tray; the data root comes from ALLENO_AGENT_DATA (process-wide, hence the agent collection).</summary>
[Collection("agent")]
public sealed class CompanionTests : IDisposable
{
    /// <summary>
    /// A fresh data root per test, removed with everything in it by Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alleno-companion-").FullName;
    private readonly AgentPaths _service;
    private readonly AgentPaths _tray;

    public CompanionTests()
    {
        // The variable must be set before either AgentPaths is built, so that service and tray
        // resolve the same root.
        Environment.SetEnvironmentVariable(AgentPaths.DataRootEnvVar, _root);
        _service = new AgentPaths(isWindowsService: true);
        _service.EnsureDirectories();
        _tray = AgentPaths.ForCompanion();
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task ShowMessageJob_IsHandedToTheTray_AndSucceedsOnceTheTrayTookIt()
    {
        var api = new AgentTests.FakeServer();
        var executor = new JobExecutor(_service, api, new DownloadService(_service, api, NullLogger<DownloadService>.Instance), null!,
            new WindowsUpdateCollector(NullLogger<WindowsUpdateCollector>.Instance), NullLogger<JobExecutor>.Instance);
        var job = new JobDto { JobId = Guid.NewGuid(), Action = JobAction.ShowMessage, PackageName = "Nachricht", Version = "",
            MessageTitle = "Wartung", MessageBody = "Heute ab 18 Uhr", TimeoutMinutes = 5 };

        // Not awaited yet: the executor waits for the tray's answer, so awaiting here would block
        // until the 5-minute timeout.
        Task run = executor.ExecuteAsync(job, default);
        CompanionRequest request = await NextRequestAsync();
        Assert.Equal((CompanionRequestKind.Message, "Wartung", "Heute ab 18 Uhr", null), (request.Kind, request.Title, request.Body, request.Sender));
        // A message carries no outcome, hence null.
        CompanionChannel.Answer(_tray, request, null);
        await run;

        // Succeeded is reported only once the tray has taken the request.
        Assert.Equal([JobStatus.Acknowledged, JobStatus.Succeeded], api.Reports.Select(r => r.Status));
        // Request and answer files are both removed once the job ends.
        Assert.Empty(Directory.GetFiles(_service.CompanionDir));
    }

    [Fact]
    public async Task Consent_ReturnsTheTraysOutcome()
    {
        // Thirty seconds is far longer than the polling below needs. The tray gets back the exact
        // deadline.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        Task<RemoteConsentOutcome> outcome = CompanionChannel.AskConsentAsync(_service, "Max Admin", deadline, default);
        CompanionRequest request = await NextRequestAsync();
        Assert.Equal(("Max Admin", deadline), (request.AdminName, request.DeadlineUtc));

        CompanionChannel.Answer(_tray, request, RemoteConsentOutcome.Granted);
        Assert.Equal(RemoteConsentOutcome.Granted, await outcome);
    }

    [Fact]
    public async Task WithoutTray_TheMessageTimesOut_AndNoRequestIsLeftForALaterTray()
    {
        // No tray answers within one second, so the message fails. The request is withdrawn, so a
        // tray started later does not show a stale message.
        Assert.False(await CompanionChannel.ShowMessageAsync(_service, "Wartung", "Text", "IT", TimeSpan.FromSeconds(1), default));
        Assert.Empty(CompanionChannel.ReadOpenRequests(_tray));
    }

    /// <summary>
    /// Polls every 50 ms, up to 100 times (about 5 seconds). It returns only when exactly one
    /// request is open, because the list pattern rejects zero or several.
    /// </summary>
    private async Task<CompanionRequest> NextRequestAsync()
    {
        for (int i = 0; i < 100; i++)
        {
            if (CompanionChannel.ReadOpenRequests(_tray) is [var request])
            {
                return request;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException("Keine Anfrage im Kanal.");
    }
}
