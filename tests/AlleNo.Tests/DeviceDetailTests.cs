using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Services;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>What the PC page does beyond the agent API: the recovery-key safe and the script rule it loads with.</summary>
public class DeviceDetailTests : IDisposable
{
    private const string Password = "111111-222222-333333-444444-555555-666666-000000-123453";
    private readonly TestDb _t = new();

    public void Dispose() => _t.Dispose();

    private BitLockerService BitLocker(SecretProtector secrets) => new(_t.Db, secrets, _t.Events, NullLogger<BitLockerService>.Instance);

    [Fact]
    public async Task RevealingARecoveryKey_ReturnsIt_AndLogsTheAccess_UnreadableKeysAreNotLogged()
    {
        var deviceId = JobTestData.Device(_t.Db).Id;
        var service = BitLocker(_t.Secrets);
        await service.ApplyReportAsync(deviceId, new BitLockerReport
        {
            Available = true,
            Volumes = [new BitLockerVolumeDto
            {
                MountPoint = "C:", VolumeType = BitLockerVolumeType.OperatingSystem, Protection = BitLockerProtection.On,
                Conversion = BitLockerConversion.FullyEncrypted, EncryptionPercentage = 100,
                KeyProtectors = [new BitLockerKeyProtectorDto { Id = "{6f1c2a3b-0000-4000-8000-000000000001}", Type = BitLockerProtectorType.RecoveryPassword, RecoveryPassword = Password }],
            }],
        });
        // One recovery-password protector yields exactly one stored key.
        var key = Assert.Single((await service.GetDeviceViewAsync(deviceId)).Keys);

        // Revealing returns the plain value and writes one access-log row.
        var (value, error) = await service.RevealAsync(key.Id, "admin", BitLockerKeyAccess.Shown);
        Assert.Equal(Password, value);
        Assert.Null(error);
        var access = Assert.Single((await service.GetDeviceViewAsync(deviceId)).Accesses);
        // The logged key id is the first block of the protector id, uppercased and without the
        // brace: "{6f1c2a3b-…" becomes "6F1C2A3B".
        Assert.Equal(("admin", "6F1C2A3B", "C:", BitLockerKeyAccess.Shown), (access.UserName, access.KeyId, access.MountPoint, access.Action));

        // Another server (another key ring) cannot read the stored key: an error, and no log entry.
        var other = BitLocker(new SecretProtector(new EphemeralDataProtectionProvider()));
        (value, error) = await other.RevealAsync(key.Id, "admin", BitLockerKeyAccess.Copied);
        Assert.Null(value);
        Assert.NotNull(error);
        // Still one row: the failed reveal left no entry.
        Assert.Equal(1, await _t.Db.BitLockerKeyAccessLogs.CountAsync());
    }

    [Fact]
    public async Task AScript_WithAnOpenJob_CannotBeDeleted_OnceTheJobEnded_ItCan()
    {
        var deviceId = JobTestData.Device(_t.Db).Id;
        var scripts = new ScriptService(_t.Db, _t.Events, _t.Secrets, NullLogger<ScriptService>.Instance);
        var script = await scripts.CreateAsync(new ScriptRequest { Name = "Aufräumen", Content = "echo 1", Kind = ScriptKind.Cmd });
        // A script job is linked through ScriptId instead of a package version. Installing counts
        // as open.
        var job = new DeploymentJob { Id = Guid.NewGuid(), DeviceId = deviceId, ScriptId = script.Id, Action = JobAction.RunScript, Status = JobStatus.Installing };
        _t.Db.DeploymentJobs.Add(job);
        await _t.Db.SaveChangesAsync();

        Assert.False((await scripts.DeleteAsync(script.Id)).Ok);

        // SucceededRebootRequired counts as ended, so the script can go.
        job.Status = JobStatus.SucceededRebootRequired;
        await _t.Db.SaveChangesAsync();
        Assert.True((await scripts.DeleteAsync(script.Id)).Ok);
    }
}
