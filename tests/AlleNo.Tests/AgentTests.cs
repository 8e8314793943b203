using AlleNo.Agent.Execution;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using AlleNo.Agent.Remote;
using AlleNo.Agent.Workers;
using AlleNo.Server.Data;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>The agent's own parts against a fake server; the data root comes from ALLENO_AGENT_DATA (process-wide, hence one collection).</summary>
[Collection("agent")]
public sealed partial class AgentTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alleno-agent-").FullName;
    private readonly AgentPaths _paths;
    private readonly FakeServer _api = new();

    public AgentTests()
    {
        // Must precede constructing AgentPaths, which reads the data root from this variable.
        Environment.SetEnvironmentVariable(AgentPaths.DataRootEnvVar, _root);
        _paths = new AgentPaths(isWindowsService: false);
        _paths.EnsureDirectories();
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Theory]
    [InlineData(0, false, JobStatus.Succeeded)]
    [InlineData(3010, false, JobStatus.SucceededRebootRequired)]
    [InlineData(1641, false, JobStatus.SucceededRebootRequired)]
    [InlineData(1603, false, JobStatus.Failed)]
    [InlineData(0, true, JobStatus.Failed)]
    public async Task Executor_ReportsAcknowledgeInstallingAndTheClassifiedExitCode(int exitCode, bool timedOut, JobStatus expected)
    {
        var runner = new FakeRunner(exitCode, timedOut);
        await Executor(runner).ExecuteAsync(UninstallJob(), default);

        // No Downloading report: an uninstall with its own command fetches nothing. FakeServer's
        // download would throw if it tried.
        Assert.Equal([JobStatus.Acknowledged, JobStatus.Installing, expected], _api.Reports.Select(r => r.Status));
        // The exit code is reported unchanged, even when the run timed out.
        Assert.Equal(exitCode, _api.Reports[^1].ExitCode);
        Assert.Equal(1, runner.Calls);
        // The current-job marker is removed once the job ends.
        Assert.False(File.Exists(_paths.CurrentJobFile));
    }

    [Fact]
    public async Task Executor_RejectsUnknownAction_WithoutRunningAnything()
    {
        var runner = new FakeRunner(0, false);
        await Executor(runner).ExecuteAsync(new JobDto { JobId = Guid.NewGuid(), Action = JobAction.Unknown, PackageName = "?", Version = "?" }, default);

        // An unknown action gets a single Failed report, not even an Acknowledged.
        Assert.Equal(JobStatus.Failed, Assert.Single(_api.Reports).Status);
        Assert.Equal(0, runner.Calls);
    }

    [Fact]
    public async Task Executor_KeepsReportsTheServerDidNotTake_AndSendsThemLater()
    {
        var executor = Executor(new FakeRunner(0, false));
        _api.Offline = true;
        await executor.ExecuteAsync(UninstallJob(), default);
        // Every report fails while offline, yet only one file is kept for the job.
        Assert.Single(Directory.GetFiles(_paths.OutboxDir));

        _api.Offline = false;
        await executor.FlushOutboxAsync(default);
        // Only the final status is delivered later; the intermediate ones are not replayed.
        Assert.Equal(JobStatus.Succeeded, Assert.Single(_api.Reports).Status);
        Assert.Empty(Directory.GetFiles(_paths.OutboxDir));
    }

    [Fact]
    public void JobQueue_SkipsIdsQueuedOrRunning_UntilCompleted()
    {
        var queue = new JobQueue();
        var job = UninstallJob();
        Assert.True(queue.TryEnqueue(job));
        // A job id is refused while queued and also after it was read, until Complete releases it.
        Assert.False(queue.TryEnqueue(job));
        Assert.True(queue.Reader.TryRead(out _));
        Assert.False(queue.TryEnqueue(job));
        queue.Complete(job.JobId);
        Assert.True(queue.TryEnqueue(job));
    }

    [Fact]
    public async Task Inventory_UploadsWhenChangedOrRequested_NotWhenUnchanged_AndBitLockerEveryRun()
    {
        var worker = Inventory(_api);

        await worker.RunOnceAsync(forceUpload: false, default);
        await worker.RunOnceAsync(forceUpload: false, default);
        // The second run finds an unchanged hash and uploads nothing.
        Assert.Single(_api.Inventories);
        // The hash of the last upload is persisted in the data root.
        Assert.Equal(_api.Inventories[0].InventoryHash, InventoryStateFile.LoadHash(_paths));
        await worker.RunOnceAsync(forceUpload: true, default);
        Assert.Equal(2, _api.Inventories.Count);

        // BitLocker is reported on all three runs, regardless of the inventory hash.
        Assert.Equal(3, _api.BitLockerReports.Count);
        var system = _api.BitLockerReports[0].Volumes.Single(v => v.MountPoint == "C:");
        Assert.Equal((BitLockerVolumeType.OperatingSystem, BitLockerProtection.On, BitLockerConversion.FullyEncrypted),
            (system.VolumeType, system.Protection, system.Conversion));
        Assert.NotNull(system.KeyProtectors.Single(p => p.Type == BitLockerProtectorType.RecoveryPassword).RecoveryPassword);
    }

    [Fact]
    public async Task Checkin_EnrolsQueuesJobsOnce_AndEnrolsAgainAfter401()
    {
        // The https address is never contacted; every call goes to the FakeServer.
        File.WriteAllText(_paths.DevConfigFile, """{ "serverUrl": "https://127.0.0.1:9501/", "enrollmentToken": "setup-token" }""");
        var config = new ConfigProvider(_paths);
        var tokens = new TokenStore(_paths);
        var queue = new JobQueue();
        var trigger = new InventoryTrigger();
        var job = UninstallJob();
        _api.Checkin = new CheckinResponse { Jobs = [job, job], InventoryRequested = true };
        var worker = Checkin(config, tokens, _api, queue, trigger);

        Assert.True(await worker.RunOnceAsync(default));
        Assert.Equal("token-1", tokens.GetApiToken());
        Assert.Equal(FakeServer.DeviceId, config.GetDeviceId());
        Assert.True(queue.Reader.TryRead(out _));
        // The job was listed twice in one answer but is queued once.
        Assert.False(queue.Reader.TryRead(out _));
        // InventoryRequested fires the trigger, so a zero wait succeeds at once.
        Assert.True(await trigger.WaitAsync(TimeSpan.Zero, default));

        _api.Checkin = null;
        // A null Checkin answers 401; the worker enrols again and the run still counts as
        // successful.
        Assert.True(await worker.RunOnceAsync(default));
        Assert.Equal(2, _api.Enrolls);
        Assert.Equal("token-2", tokens.GetApiToken());
    }

    [Fact]
    public async Task Agent_EnrolsChecksInAndUploadsItsInventory_ToTheRealServer()
    {
        using var server = new ServerFactory();
        var (config, api, _, _) = await EnrolledAgentAsync(server.Server.CreateHandler(), await server.SetupAsync());
        await Inventory(api).RunOnceAsync(forceUpload: false, default);

        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlleNoDbContext>();
        var device = await db.Devices.Include(d => d.HardwareInventory).SingleAsync();
        Assert.Equal(config.GetDeviceId(), device.Id);
        // The supported actions reported at check-in come from JobExecutor.SupportedActions,
        // joined by commas.
        Assert.Equal(string.Join(',', JobExecutor.SupportedActions), device.SupportedActionsCsv);
        Assert.Equal("Dell Inc.", device.HardwareInventory!.Manufacturer);
        Assert.Equal(InventoryStateFile.LoadHash(_paths), device.LastInventoryHash);
        Assert.Equal(1, await db.BitLockerRecoveryKeys.CountAsync());
    }

    [Fact]
    public async Task InstallJob_TravelsFromCreationToSucceeded_ThroughServerAndAgent()
    {
        using var server = new ServerFactory();
        var (config, api, checkin, queue) = await EnrolledAgentAsync(server.Server.CreateHandler(), await server.SetupAsync());

        Guid jobId;
        using (var scope = server.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            var deviceId = config.GetDeviceId()!.Value;
            Assert.True(await services.GetRequiredService<Server.Services.DeviceService>().ApproveDeviceAsync(deviceId));
            var version = await services.GetRequiredService<Server.Packaging.PackageService>().CreatePackageWithVersionAsync("7-Zip", null, null,
                PackageServiceTests.Upload(services.GetRequiredService<Server.Packaging.PackageStore>(), "7z.msi", "24.09", [1, 2, 3]), null);
            var created = await services.GetRequiredService<Server.Services.JobService>().CreateJobsAsync([deviceId], version.Id, JobAction.Install);
            Assert.Equal(1, created.Created);
            jobId = await services.GetRequiredService<AlleNoDbContext>().DeploymentJobs.Select(j => j.Id).SingleAsync();
        }

        // The next check-in delivers the job; the executor downloads it from the server and reports each step.
        Assert.True(await checkin.RunOnceAsync(default));
        Assert.True(queue.Reader.TryRead(out var job));
        Assert.Equal(jobId, job.JobId);
        var runner = new FakeRunner(0, false);
        await Executor(runner, api).ExecuteAsync(job, default);

        Assert.Equal(1, runner.Calls);
        using var check = server.Services.CreateScope();
        var history = await check.ServiceProvider.GetRequiredService<AlleNoDbContext>().JobHistoryEntries
            .Where(h => h.JobId == jobId).OrderBy(h => h.TimestampUtc).Select(h => h.NewStatus).ToListAsync();
        // Pending is written at creation; Downloading appears because an install fetches the
        // package through the server API.
        Assert.Equal([JobStatus.Pending, JobStatus.Acknowledged, JobStatus.Downloading, JobStatus.Installing, JobStatus.Succeeded], history);
    }

    [Fact]
    public async Task ScriptJob_IsDeliveredWithItsContent_AndRunByTheExecutor()
    {
        UseStubPrograms();
        using var server = new ServerFactory();
        var (config, api, checkin, queue) = await EnrolledAgentAsync(server.Server.CreateHandler(), await server.SetupAsync());
        using (var scope = server.Services.CreateScope())
        {
            var services = scope.ServiceProvider;
            var deviceId = config.GetDeviceId()!.Value;
            await services.GetRequiredService<Server.Services.DeviceService>().ApproveDeviceAsync(deviceId);
            var script = await services.GetRequiredService<Server.Services.ScriptService>().CreateAsync(
                new Server.Services.ScriptRequest { Name = "Aufräumen", Kind = ScriptKind.Cmd, Content = "echo aufgeraeumt\r\nexit 0" });
            await services.GetRequiredService<Server.Services.JobService>().CreateScriptJobsAsync([deviceId], script.Id);
        }

        Assert.True(await checkin.RunOnceAsync(default));
        Assert.True(queue.Reader.TryRead(out var job));
        Assert.Equal(JobAction.RunScript, job.Action);
        // The real InstallerRunner starts cmd.exe, which resolves to the stub through PATH.
        await Executor(new InstallerRunner(_paths, NullLogger<InstallerRunner>.Instance), api).ExecuteAsync(job, default);

        using var check = server.Services.CreateScope();
        var stored = await check.ServiceProvider.GetRequiredService<AlleNoDbContext>().DeploymentJobs.SingleAsync();
        Assert.Equal((JobStatus.Succeeded, 0), (stored.Status, stored.ExitCode));
        // The script content ends up in the stored log excerpt.
        Assert.Contains("echo aufgeraeumt", stored.LogExcerpt);
        Assert.Contains("cmd.exe /c", File.ReadAllText(Path.Combine(_root, "stub.log")));
    }

    [Fact]
    public async Task RestartJob_CallsShutdownWithDelayAndMessage_AndWindowsUpdateFailsWithoutWua()
    {
        UseStubPrograms();
        var executor = Executor(new FakeRunner(0, false));
        await executor.ExecuteAsync(new JobDto
        {
            JobId = Guid.NewGuid(), Action = JobAction.Restart, PackageName = "Neustart", Version = "in 5 min",
            RestartDelayMinutes = 5, MessageBody = "Bitte speichern", SuccessExitCodes = [0],
        }, default);
        // 5 minutes are passed as seconds: 5 × 60 = 300.
        Assert.EndsWith("shutdown.exe /r /t 300 /c Bitte speichern", File.ReadAllLines(Path.Combine(_root, "stub.log")).Single());
        Assert.Equal(JobStatus.Succeeded, _api.Reports[^1].Status);

        await executor.ExecuteAsync(new JobDto
        {
            JobId = Guid.NewGuid(), Action = JobAction.InstallWindowsUpdates, PackageName = "Windows-Updates", Version = "alle",
            WuSelection = WuUpdateSelection.All, SuccessExitCodes = [0],
        }, default);
        Assert.Equal(JobStatus.Failed, _api.Reports[^1].Status);
        // The failure comes from the missing Windows Update agent and is identified by its message
        // text.
        Assert.Contains("nicht verfügbar", _api.Reports[^1].ErrorMessage);
    }

    /// <summary>Puts the stand-in programs of stubs/bin first on PATH; they log their calls to stub.log.</summary>
    private void UseStubPrograms()
    {
        string root = AppContext.BaseDirectory;
        // Walks up from the test binaries to the folder holding AlleNo.sln; the tests must run
        // below it.
        while (!File.Exists(Path.Combine(root, "AlleNo.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        // Prepended, so the stubs win over real programs of the same name. The change is
        // process-wide and is not undone.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("ALLENO_STUB_LOG", Path.Combine(_root, "stub.log"));
    }

    /// <summary>An agent on this data root against the in-process server (its handler), enrolled by its first check-in.</summary>
    private async Task<(ConfigProvider Config, ServerApiClient Api, CheckinWorker Checkin, JobQueue Queue)> EnrolledAgentAsync(
        HttpMessageHandler server, string enrollmentToken)
    {
        // allowHttp is needed for the plain-http address of the in-process server. With $$, single
        // braces are literal JSON and double braces interpolate.
        File.WriteAllText(_paths.DevConfigFile, $$"""{ "serverUrl": "http://localhost/", "allowHttp": true, "enrollmentToken": "{{enrollmentToken}}" }""");
        var config = new ConfigProvider(_paths);
        var tokens = new TokenStore(_paths);
        var api = new ServerApiClient(config, tokens, NullLogger<ServerApiClient>.Instance, server);
        var queue = new JobQueue();
        var checkin = Checkin(config, tokens, api, queue, new InventoryTrigger());
        Assert.True(await checkin.RunOnceAsync(default));
        return (config, api, checkin, queue);
    }

    /// <summary>
    /// The same client serves the executor and its DownloadService; without an argument it is the
    /// FakeServer.
    /// </summary>
    private JobExecutor Executor(IInstallerRunner runner, IServerApiClient? api = null) => new(_paths, api ?? _api,
        new DownloadService(_paths, api ?? _api, NullLogger<DownloadService>.Instance), runner,
        new WindowsUpdateCollector(NullLogger<WindowsUpdateCollector>.Instance), NullLogger<JobExecutor>.Instance);

    private InventoryWorker Inventory(IServerApiClient api) => new(_paths, api, new WmiHardwareCollector(NullLogger<WmiHardwareCollector>.Instance),
        new RegistrySoftwareCollector(NullLogger<RegistrySoftwareCollector>.Instance), new InventoryTrigger(),
        new BitLockerCollector(NullLogger<BitLockerCollector>.Instance), NullLogger<InventoryWorker>.Instance);

    /// <summary>
    /// Jobs run from the check-in use a FakeRunner, so no real installer starts.
    /// </summary>
    private CheckinWorker Checkin(ConfigProvider config, TokenStore tokens, IServerApiClient api, JobQueue queue, InventoryTrigger trigger)
        => new(config, tokens, new MachineIdProvider(config, NullLogger<MachineIdProvider>.Instance),
            new WmiHardwareCollector(NullLogger<WmiHardwareCollector>.Instance), api, queue, Executor(new FakeRunner(0, false), api),
            trigger, new AgentUpdater(_paths, api, queue, NullLogger<AgentUpdater>.Instance),
            new RemoteAssistClient(api, _paths, NullLogger<RemoteAssistClient>.Instance), _paths, NullLogger<CheckinWorker>.Instance);

    /// <summary>
    /// Carries its own uninstall command, so executing it needs no download.
    /// </summary>
    private static JobDto UninstallJob() => new()
    {
        JobId = Guid.NewGuid(), Action = JobAction.Uninstall, PackageName = "7-Zip", Version = "24.08",
        UninstallCommand = "msiexec /x {23170F69-40C1-2702-2408-000001000000} /qn",
    };

    private sealed class FakeRunner(int exitCode, bool timedOut) : IInstallerRunner
    {
        public int Calls { get; private set; }

        public Task<InstallerRunResult> RunAsync(JobDto job, string installerFilePath, CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new InstallerRunResult { ExitCode = exitCode, TimedOut = timedOut });
        }
    }

    /// <summary>Accepts everything; Offline makes job reports fail; a null Checkin answers 401.</summary>
    internal sealed class FakeServer : IServerApiClient
    {
        /// <summary>
        /// Static, so every test and every enrolment sees the same device id.
        /// </summary>
        public static readonly Guid DeviceId = Guid.NewGuid();

        public bool Offline { get; set; }
        public CheckinResponse? Checkin { get; set; }
        public int Enrolls { get; private set; }
        public List<JobStatusReport> Reports { get; } = [];
        public List<InventoryReport> Inventories { get; } = [];
        public List<BitLockerReport> BitLockerReports { get; } = [];

        public Task<EnrollApiResult> TryEnrollOnceAsync(EnrollRequest body, CancellationToken ct)
            => Task.FromResult(new EnrollApiResult(EnrollApiOutcome.Success, new EnrollResponse { DeviceId = DeviceId, ApiToken = $"token-{++Enrolls}" }));

        public Task<CheckinApiResult> TryCheckinOnceAsync(CheckinRequest body, CancellationToken ct)
            => Task.FromResult(new CheckinApiResult(Checkin is null ? CheckinApiOutcome.Unauthorized : CheckinApiOutcome.Success, Checkin));

        public Task<DownloadApiOutcome> DownloadPackageAsync(Guid packageVersionId, string destinationPath, long expectedSizeBytes,
            Func<long, long, Task>? progress, CancellationToken ct) => throw new NotSupportedException();

        public Task<bool> DownloadAgentMsiAsync(string destinationPath, CancellationToken ct)
        {
            File.WriteAllText(destinationPath, "MSI");
            return Task.FromResult(true);
        }

        public Task<bool> UploadInventoryAsync(InventoryReport report, CancellationToken ct)
        {
            Inventories.Add(report);
            return Task.FromResult(true);
        }

        public Task<bool> UploadWindowsUpdateAsync(WindowsUpdateReport report, CancellationToken ct) => Task.FromResult(true);

        public Task<bool> UploadBitLockerAsync(BitLockerReport report, CancellationToken ct)
        {
            BitLockerReports.Add(report);
            return Task.FromResult(true);
        }

        public Task<JobApiOutcome> ReportJobStatusAsync(Guid jobId, JobStatusReport report, CancellationToken ct)
        {
            // Offline throws instead of returning an outcome, and nothing is recorded.
            if (Offline)
                throw new HttpRequestException("Server nicht erreichbar");
            Reports.Add(report);
            return Task.FromResult(JobApiOutcome.Ok);
        }

        public Task<System.Net.WebSockets.WebSocket> ConnectRemoteAsync(Guid sessionId, string secret, CancellationToken ct)
            => throw new NotSupportedException();
    }
}
