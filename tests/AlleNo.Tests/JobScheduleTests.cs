using AlleNo.Server.Services;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>Recurring jobs: what the background runner triggers each minute.</summary>
public class JobScheduleTests : IDisposable
{
    private readonly TestDb _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task DueSchedule_CreatesJobsForItsActiveTargets_SkipsOpenOnes_AndWaitsForTheInterval()
    {
        var jobs = JobTestData.Jobs(_t);
        var schedules = new ScheduleService(_t.Db, jobs, _t.Events, NullLogger<ScheduleService>.Instance);
        var version = JobTestData.Version(_t.Db);
        // Four devices: a laptop with an open install job, a free laptop, a desktop of the wrong
        // kind and a laptop still pending approval. Only the free laptop should get a job.
        var busy = JobTestData.Device(_t.Db, kind: DeviceKind.Laptop);
        var free = JobTestData.Device(_t.Db, kind: DeviceKind.Laptop);
        JobTestData.Device(_t.Db, kind: DeviceKind.Desktop);
        JobTestData.Device(_t.Db, DeviceStatus.PendingApproval, DeviceKind.Laptop);
        await jobs.CreateJobsAsync([busy.Id], version.Id, JobAction.Install);

        // A request without version or target kind is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => schedules.CreateAsync(new ScheduledJobRequest { Name = "x" }));
        var schedule = await schedules.CreateAsync(new ScheduledJobRequest
            { Name = "7-Zip täglich", PackageVersionId = version.Id, TargetKind = DeviceKind.Laptop, IntervalHours = 24 });

        // The result is the number of jobs created.
        Assert.Equal(1, await schedules.RunDueSchedulesAsync());
        Assert.Equal(1, await _t.Db.DeploymentJobs.CountAsync(j => j.DeviceId == free.Id && j.PackageVersionId == version.Id));
        var stored = await _t.NewContext().ScheduledJobs.SingleAsync();
        // The next run is one interval ahead; 23.9 hours leaves room for the time the test itself
        // takes.
        Assert.InRange(stored.NextRunUtc, DateTime.UtcNow.AddHours(23.9), DateTime.UtcNow.AddHours(24));

        Assert.Equal(0, await schedules.RunDueSchedulesAsync());
        Assert.True(await schedules.SetEnabledAsync(schedule.Id, true));
        // Due again at once, but both laptops have the job open.
        Assert.Equal(0, await schedules.RunDueSchedulesAsync());
        // Two jobs in all: the busy laptop's original one and the free laptop's scheduled one.
        Assert.Equal(2, await _t.Db.DeploymentJobs.CountAsync());
    }
}
