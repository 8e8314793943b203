using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>Plan runs advance step by step on the job transitions.</summary>
public class PlanRunTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly JobService _jobs;
    private readonly PlanService _plans;
    private readonly Guid _deviceId;

    public PlanRunTests()
    {
        _jobs = JobTestData.Jobs(_t);
        _plans = new PlanService(_t.Db, _jobs, _t.Events, NullLogger<PlanService>.Instance);
        _deviceId = JobTestData.Device(_t.Db).Id;
    }

    public void Dispose() => _t.Dispose();

    /// <summary>A plan of a package step (with the given continue-on-error) and a script step, started on the device.</summary>
    private async Task<Guid> StartAsync(bool continueOnError)
    {
        var version = JobTestData.Version(_t.Db);
        var script = JobTestData.Script(_t.Db);
        var plan = await _plans.SavePlanAsync(null, "Neuer Arbeitsplatz", null,
            [new PlanStepDraft(version.PackageId, null, continueOnError), new PlanStepDraft(null, script.Id, false)]);
        // The device is listed twice; the expected (1, 0) shows a repeated id is started once and
        // not counted as skipped.
        var result = await _plans.StartAsync(plan.Id, [_deviceId, _deviceId]);
        Assert.Equal((1, 0), (result.Started, result.Skipped));
        // SingleAsync also checks that one start made exactly one run.
        return await _t.Db.PlanRuns.Select(r => r.Id).SingleAsync();
    }

    private async Task<DeploymentJob> CurrentJobAsync()
    {
        // A fresh context reads what the service saved instead of an entity _t.Db may already
        // track.
        var run = await _t.NewContext().PlanRuns.SingleAsync();
        // AsNoTracking keeps this read from pinning a copy that later reads on _t.Db would return
        // unchanged.
        return await _t.Db.DeploymentJobs.AsNoTracking().SingleAsync(j => j.Id == run.CurrentJobId);
    }

    private Task<PlanRun> RunAsync() => _t.NewContext().PlanRuns.SingleAsync();

    private async Task FinishAsync(DeploymentJob job, JobStatus status)
    {
        // Failed is reported until the job has no attempts left.
        do Assert.Equal(JobOpResult.Ok, await _jobs.ApplyAgentStatusAsync(job.Id, _deviceId, new JobStatusReport { Status = status, ExitCode = 1 }));
        while (!(await _t.NewContext().DeploymentJobs.SingleAsync(j => j.Id == job.Id)).Status.IsTerminal());
    }

    [Fact]
    public async Task SavingAPlanThatFails_KeepsItsOldSteps()
    {
        var version = JobTestData.Version(_t.Db);
        var plan = await _plans.SavePlanAsync(null, "Drucker", null, [new PlanStepDraft(version.PackageId, null, false)]);
        // The random package id matches no package, so the save fails with DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => _plans.SavePlanAsync(plan.Id, "Drucker", null,
            [new PlanStepDraft(Guid.NewGuid(), null, false)]));
        // After the failed save the plan still has its first step, so the replaced steps were
        // never stored.
        Assert.Equal(version.PackageId, (await _t.NewContext().PlanSteps.SingleAsync(s => s.PlanId == plan.Id)).PackageId);
    }

    [Fact]
    public async Task Success_ReleasesTheNextStep_UntilCompleted()
    {
        await StartAsync(continueOnError: false);
        var first = await CurrentJobAsync();
        Assert.Equal((JobAction.Install, JobStatus.Pending), (first.Action, first.Status));

        await FinishAsync(first, JobStatus.Succeeded);
        var second = await CurrentJobAsync();
        Assert.Equal(JobAction.RunScript, second.Action);
        Assert.Equal(2, (await RunAsync()).CurrentStepOrder);

        // SucceededRebootRequired advances the run like Succeeded.
        await FinishAsync(second, JobStatus.SucceededRebootRequired);
        var run = await RunAsync();
        Assert.Equal((PlanRunStatus.Completed, 0, (Guid?)null), (run.Status, run.FailedSteps, run.CurrentJobId));
        // Each step got exactly one job, and nothing follows the last step.
        Assert.Equal(2, await _t.Db.DeploymentJobs.CountAsync());
    }

    [Fact]
    public async Task Failure_StopsTheRun_UnlessTheStepContinuesOnError()
    {
        await StartAsync(continueOnError: false);
        await FinishAsync(await CurrentJobAsync(), JobStatus.Failed);
        var run = await RunAsync();
        // The run stays on the failing step.
        Assert.Equal((PlanRunStatus.Failed, 1), (run.Status, run.CurrentStepOrder));
        // No job was created for step 2.
        Assert.Equal(1, await _t.Db.DeploymentJobs.CountAsync());
    }

    [Fact]
    public async Task FailureWithContinueOnError_CountsAndGoesOn()
    {
        await StartAsync(continueOnError: true);
        await FinishAsync(await CurrentJobAsync(), JobStatus.Failed);
        var run = await RunAsync();
        // The failure is counted in FailedSteps and step 2 is released.
        Assert.Equal((PlanRunStatus.Running, 2, 1), (run.Status, run.CurrentStepOrder, run.FailedSteps));

        await FinishAsync(await CurrentJobAsync(), JobStatus.Succeeded);
        run = await RunAsync();
        Assert.Equal(PlanRunStatus.Completed, run.Status);
        // The completion note states how many steps failed.
        Assert.Contains("1 Schritt(e)", run.Note);
    }

    [Fact]
    public async Task CancelRun_CancelsTheStepJob_AndAPlanWithARunningRunCannotBeDeleted()
    {
        var runId = await StartAsync(continueOnError: false);
        var job = await CurrentJobAsync();
        var plan = await _t.Db.Plans.SingleAsync();
        // A plan with a running run cannot be deleted.
        Assert.False((await _plans.DeletePlanAsync(plan.Id)).Ok);
        Assert.Equal("Auf allen gewählten PCs läuft dieser Ablaufplan bereits.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => _plans.StartAsync(plan.Id, [_deviceId]))).Message);

        // This throws only because every chosen device already runs the plan.
        Assert.True(await _plans.CancelRunAsync(runId));
        Assert.Equal(PlanRunStatus.Cancelled, (await RunAsync()).Status);
        Assert.Equal(JobStatus.Cancelled, (await _t.NewContext().DeploymentJobs.SingleAsync(j => j.Id == job.Id)).Status);
        // The agent learns of it with its next report; no further step follows.
        Assert.Equal(JobOpResult.Cancelled, await _jobs.ApplyAgentStatusAsync(job.Id, _deviceId, new JobStatusReport { Status = JobStatus.Acknowledged }));
        Assert.Equal(1, await _t.Db.DeploymentJobs.CountAsync());
        // Once the run is cancelled, the plan can be deleted.
        Assert.True((await _plans.DeletePlanAsync(plan.Id)).Ok);
    }
}
