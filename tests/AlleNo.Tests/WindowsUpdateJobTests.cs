using AlleNo.Server.Services;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Tests;

/// <summary>Windows Update reports and the install jobs for a selection of PCs.</summary>
public class WindowsUpdateJobTests : IDisposable
{
    private readonly TestDb _t = new();

    public void Dispose() => _t.Dispose();

    [Fact]
    public async Task Report_ReplacesThePendingList_AndCountsSecurityAndCritical()
    {
        var updates = new WindowsUpdateService(_t.Db, _t.Events);
        var device = JobTestData.Device(_t.Db);
        await updates.ApplyReportAsync(device.Id, new WindowsUpdateReport { ScanSucceeded = true, Pending =
            [new PendingUpdateDto { Title = "KB1", IsSecurity = true, Severity = "critical" }, new PendingUpdateDto { Title = "KB2" }] });
        // This second report replaces the first list, so KB1 and KB2 are gone.
        await updates.ApplyReportAsync(device.Id, new WindowsUpdateReport { ScanSucceeded = true, RebootPending = true, Pending =
            [new PendingUpdateDto { Title = "KB3", IsSecurity = true }, new PendingUpdateDto { Title = "KB4", Severity = "Critical" }, new PendingUpdateDto { Title = "KB5" }] });

        var status = (await updates.GetStatusAsync(device.Id))!;
        // The security count is KB3 alone and the critical count is KB4, whose "Critical" differs
        // in case from the first report's "critical".
        Assert.Equal((3, 1, 1, true), (status.PendingCount, status.SecurityCount, status.CriticalCount, status.RebootPending));
        Assert.Equal(["KB3", "KB4", "KB5"], status.PendingItems.Select(i => i.Title).Order());
        var row = (await updates.GetOverviewAsync()).Single();
        Assert.Equal((device.Id, 1), (row.DeviceId, row.SecurityCount));
    }

    [Fact]
    public async Task InstallJobs_AreCreatedForTheEligiblePcs_AndTheOthersCountedBySkipReason()
    {
        var jobs = JobTestData.Jobs(_t);
        var ok = JobTestData.Device(_t.Db);
        var pending = JobTestData.Device(_t.Db, DeviceStatus.PendingApproval);
        // This PC's agent reports only Install and Uninstall, so it cannot take a Windows Update
        // job.
        var old = JobTestData.Device(_t.Db, actions: "Install,Uninstall");
        var wsus = JobTestData.Device(_t.Db);
        // A PC reporting it is managed by WSUS is skipped.
        await new WindowsUpdateService(_t.Db, _t.Events).ApplyReportAsync(wsus.Id, new WindowsUpdateReport { ManagedByWsus = true });

        var result = await jobs.CreateWindowsUpdateJobsAsync([ok.Id, pending.Id, old.Id, wsus.Id], WuUpdateSelection.All);
        // One job is created for the eligible PC, and the pending, old and WSUS PCs each count
        // once under their skip reason. There are no open-job skips yet.
        Assert.Equal(new WuJobBatchResult(1, 1, 1, 1, 0), result);
        var job = await _t.Db.DeploymentJobs.SingleAsync();
        Assert.Equal((ok.Id, JobAction.InstallWindowsUpdates, (WuUpdateSelection?)WuUpdateSelection.All), (job.DeviceId, job.Action, job.WuSelection));

        // A second batch skips the PC whose job is still open, and returns counts even when all were skipped.
        Assert.Equal(new WuJobBatchResult(0, 0, 0, 0, 1), await jobs.CreateWindowsUpdateJobsAsync([ok.Id], WuUpdateSelection.SecurityAndCritical));
        var dto = (await jobs.GetDeliverableJobsAsync(ok.Id)).Single();
        // The delivered job keeps the first batch's All selection, since the second batch created
        // nothing. Its timeout is 180 minutes.
        Assert.Equal((WuUpdateSelection.All, 180), (dto.WuSelection, dto.TimeoutMinutes));
    }
}
