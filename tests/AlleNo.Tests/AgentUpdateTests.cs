using System.Security.Cryptography;
using System.Text;
using AlleNo.Agent.Execution;
using AlleNo.Agent.Infrastructure;
using AlleNo.Agent.Inventory;
using AlleNo.Server.Auth;
using AlleNo.Server.Data;
using AlleNo.Server.Infrastructure;
using AlleNo.Shared.Dtos;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlleNo.Tests;

/// <summary>The agent's self-update, driven by its check-in.</summary>
public sealed partial class AgentTests
{
    /// <summary>
    /// The server offers 9.0.0 with checksum "00ff", which cannot match the SHA-256 of the file
    /// contents "MSI". So every check-in refuses the package and never starts msiexec.
    /// </summary>
    [Fact]
    public async Task AgentUpdate_WithAWrongChecksum_IsNotInstalled_AndTheVersionIsReportedToTheRealServer()
    {
        using var server = new ServerFactory();
        string msi = Path.Combine(server.DataDir, "agent.msi");
        File.WriteAllText(msi, "MSI");
        using var app = server.WithWebHostBuilder(b => b.ConfigureTestServices(s
            => s.AddSingleton<IAgentPackageInfo>(new FixedAgentPackage(new("9.0.0", "00ff", msi, 3)))));
        using var scope = app.Services.CreateScope();
        var setup = await scope.ServiceProvider.GetRequiredService<SetupService>()
            .CompleteSetupAsync("Testfirma", "", "admin", "correct horse battery", "correct horse battery");
        var (_, _, worker, _) = await EnrolledAgentAsync(app.Server.CreateHandler(), setup.EnrollmentToken!);
        // Three check-ins mean three refused attempts, and the log count below expects exactly
        // that many.
        for (int i = 0; i < 3; i++)
        {
            Assert.True(await worker.RunOnceAsync(default));
        }

        string log = File.ReadAllText(_paths.AgentUpdateLogFile);
        // Splitting on the message and subtracting one counts its occurrences: 3 occurrences give
        // 4 pieces.
        Assert.Equal(3, log.Split("Prüfsumme stimmt nicht").Length - 1);
        Assert.DoesNotContain("msiexec", log);
        using var db = app.Services.CreateScope().ServiceProvider.GetRequiredService<AlleNoDbContext>();
        // The failed version reaches the device row on the real server through the check-in.
        Assert.Equal("9.0.0", db.Devices.Single().AgentUpdateFailedVersion);
    }

    [Fact]
    public async Task AgentUpdate_WaitsWhileAJobIsQueuedOrRunning_ThenInstallsTheMsi()
    {
        UseStubPrograms();
        File.WriteAllText(_paths.DevConfigFile, """{ "serverUrl": "https://127.0.0.1:9501/", "enrollmentToken": "setup-token" }""");
        var queue = new JobQueue();
        var job = UninstallJob();
        queue.TryEnqueue(job);
        // This checksum matches: it is the uppercase hex SHA-256 of the UTF-8 bytes of "MSI".
        _api.Checkin = new CheckinResponse { AgentUpdateVersion = "9.0.0", AgentUpdateSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MSI"))) };
        var config = new ConfigProvider(_paths);
        var worker = Checkin(config, new TokenStore(_paths), _api, queue, new InventoryTrigger());

        // While a job is queued, the update is deferred without even writing the update log.
        Assert.True(await worker.RunOnceAsync(default));
        Assert.False(File.Exists(_paths.AgentUpdateLogFile));

        queue.Complete(job.JobId);
        // After the queue empties, these two check-ins together must lead to exactly one msiexec
        // call.
        Assert.True(await worker.RunOnceAsync(default));
        Assert.True(await worker.RunOnceAsync(default));
        string msi = Path.Combine(_paths.CacheDir, "AlleNo.Agent.msi");
        string call = Assert.Single(File.ReadAllLines(Path.Combine(_root, "stub.log")));
        // A quiet install without restart, appending a verbose log to the agent's update log file.
        Assert.EndsWith($"msiexec.exe /i {msi} /qn /norestart /l*v+ {_paths.AgentUpdateLogFile}", call);
        Assert.Contains("Version 9.0.0 installiert", File.ReadAllText(_paths.AgentUpdateLogFile));
    }

    /// <summary>
    /// Always returns the same package, so the test controls the version and checksum the server
    /// offers.
    /// </summary>
    private sealed class FixedAgentPackage(AgentPackage package) : IAgentPackageInfo
    {
        public AgentPackage? GetCurrent() => package;
    }
}
