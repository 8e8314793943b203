using System.Net;
using System.Net.Http.Json;
using AlleNo.Server.Data;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlleNo.Tests;

/// <summary>Job status reports and the package download through the agent API of the real server.</summary>
public class JobStatusTests : IDisposable
{
    private readonly ServerFactory _server = new();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// An error message is sent only with an exit code, as a failure report would carry.
    /// </summary>
    private static Task<HttpResponseMessage> Report(HttpClient agent, Guid jobId, JobStatus status, int? exitCode = null, int? progress = null)
        => agent.PostAsJsonAsync(ApiRoutes.JobStatus(jobId),
            new JobStatusReport { Status = status, ExitCode = exitCode, ProgressPercent = progress, ErrorMessage = exitCode is null ? null : "Fehler" },
            JsonDefaults.Web);

    /// <summary>
    /// Returns an approved agent and a version whose file really exists in the package store, so
    /// the download can succeed.
    /// </summary>
    private async Task<(HttpClient Agent, Guid DeviceId, Guid VersionId)> AgentWithVersionAsync()
    {
        var (agent, deviceId) = await _server.EnrollAgentAsync(await _server.SetupAsync());
        var versionId = await _server.WithAsync(async sp =>
        {
            await sp.GetRequiredService<DeviceService>().ApproveDeviceAsync(deviceId);
            var db = sp.GetRequiredService<AlleNoDbContext>();
            var version = JobTestData.Version(db, storagePath: "v1/7z.msi");
            var path = sp.GetRequiredService<PackageStore>().GetAbsolutePath("v1/7z.msi");
            // The store's subfolder for this path may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, "MSI");
            return version.Id;
        });
        return (agent, deviceId, versionId);
    }

    private Task<Guid> CreateJobAsync(Guid deviceId, Guid versionId) => _server.WithAsync(async sp =>
    {
        await sp.GetRequiredService<JobService>().CreateJobsAsync([deviceId], versionId, JobAction.Install);
        // Exactly one pending job for this device is expected; its id is read back from the
        // database.
        return await sp.GetRequiredService<AlleNoDbContext>().DeploymentJobs
            .Where(j => j.DeviceId == deviceId && j.Status == JobStatus.Pending).Select(j => j.Id).SingleAsync();
    });

    /// <summary>
    /// AsNoTracking returns the stored values, not an entity cached by an earlier read.
    /// </summary>
    private Task<Server.Data.Entities.DeploymentJob> JobAsync(Guid jobId)
        => _server.WithAsync(sp => sp.GetRequiredService<AlleNoDbContext>().DeploymentJobs.AsNoTracking().SingleAsync(j => j.Id == jobId));

    [Fact]
    public async Task Reports_MoveForwardOnly_AndFailureRequeuesWithBackOff()
    {
        var (agent, deviceId, versionId) = await AgentWithVersionAsync();
        // No open job for this version: the download is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync(ApiRoutes.PackageDownload(versionId))).StatusCode);

        var jobId = await CreateJobAsync(deviceId, versionId);
        // Acknowledging opens the job, and with it the download of its version.
        Assert.Equal(HttpStatusCode.OK, (await Report(agent, jobId, JobStatus.Acknowledged)).StatusCode);
        Assert.Equal("MSI", await agent.GetStringAsync(ApiRoutes.PackageDownload(versionId)));
        await Report(agent, jobId, JobStatus.Downloading, progress: 10);
        await Report(agent, jobId, JobStatus.Downloading, progress: 60);
        Assert.Equal(60, (await JobAsync(jobId)).ProgressPercent);
        await Report(agent, jobId, JobStatus.Installing);
        // A late report of an earlier stage changes nothing.
        Assert.Equal(HttpStatusCode.OK, (await Report(agent, jobId, JobStatus.Acknowledged)).StatusCode);
        Assert.Equal(JobStatus.Installing, (await JobAsync(jobId)).Status);

        await Report(agent, jobId, JobStatus.Failed, exitCode: 1603);
        // The first failure requeues the job as Pending, with attempt 1 and a back-off of about 5
        // minutes.
        var job = await JobAsync(jobId);
        Assert.Equal(JobStatus.Pending, job.Status);
        Assert.Equal(1, job.AttemptCount);
        Assert.Equal(1603, job.ExitCode);
        Assert.InRange(job.NextAttemptNotBeforeUtc!.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));

        await Report(agent, jobId, JobStatus.Failed, exitCode: 1603);
        // The second failure waits about 15 minutes.
        Assert.InRange((await JobAsync(jobId)).NextAttemptNotBeforeUtc!.Value, DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(15));
        await Report(agent, jobId, JobStatus.Failed, exitCode: 1603);
        // The third failure is final: status Failed, 3 attempts and a finish time.
        job = await JobAsync(jobId);
        Assert.Equal((JobStatus.Failed, 3), (job.Status, job.AttemptCount));
        Assert.NotNull(job.FinishedAtUtc);

        // Retry starts over; a repeated terminal report is accepted and ignored.
        Assert.True(await _server.WithAsync(sp => sp.GetRequiredService<JobService>().RetryAsync(jobId)));
        // Retry reset the attempt count to 0, so this report ends the job with 0 attempts.
        await Report(agent, jobId, JobStatus.SucceededRebootRequired, exitCode: 3010);
        Assert.Equal(HttpStatusCode.OK, (await Report(agent, jobId, JobStatus.Failed, exitCode: 1)).StatusCode);
        job = await JobAsync(jobId);
        Assert.Equal((JobStatus.SucceededRebootRequired, 0, 3010), (job.Status, job.AttemptCount, job.ExitCode));
        // Once the job is terminal, no open job remains and the download is refused again.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync(ApiRoutes.PackageDownload(versionId))).StatusCode);
    }

    [Fact]
    public async Task CancelledJob_AnswersConflict_AndUnknownJobIsNotFound()
    {
        var (agent, deviceId, versionId) = await AgentWithVersionAsync();
        var jobId = await CreateJobAsync(deviceId, versionId);
        Assert.Equal(HttpStatusCode.OK, (await Report(agent, jobId, JobStatus.Acknowledged)).StatusCode);
        Assert.True(await _server.WithAsync(sp => sp.GetRequiredService<JobService>().CancelAsync(jobId)));

        // A cancelled job answers Conflict, and the late report leaves it Cancelled.
        Assert.Equal(HttpStatusCode.Conflict, (await Report(agent, jobId, JobStatus.Downloading)).StatusCode);
        Assert.Equal(JobStatus.Cancelled, (await JobAsync(jobId)).Status);

        // A job id the server does not know answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await Report(agent, Guid.NewGuid(), JobStatus.Acknowledged)).StatusCode);
    }
}
