using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>Rows and services the job, plan, script and Windows Update tests share.</summary>
internal static class JobTestData
{
    /// <summary>
    /// Builds the service on the test's own context, so it sees rows added directly to t.Db.
    /// </summary>
    public static JobService Jobs(TestDb t)
        => new(t.Db, t.Events, t.Secrets, new UpdateMatrixService(t.Db), t.Settings, NullLogger<JobService>.Instance);

    /// <summary>
    /// The default is an active desktop that supports every action. Pass null to leave the actions
    /// unset.
    /// </summary>
    public static Device Device(AlleNoDbContext db, DeviceStatus status = DeviceStatus.Active, DeviceKind kind = DeviceKind.Desktop,
        string? actions = "Install,Uninstall,RunScript,ShowMessage,Restart,InstallWindowsUpdates")
    {
        // Random hostname and machine id, so repeated calls never collide.
        var device = new Device { Hostname = "PC-" + Guid.NewGuid().ToString("N")[..6], MachineUuid = Guid.NewGuid().ToString(),
            Status = status, Kind = kind, SupportedActionsCsv = actions, EnrolledAtUtc = DateTime.UtcNow };
        db.Devices.Add(device);
        // Saved at once, so services that query the database see the row.
        db.SaveChanges();
        return device;
    }

    /// <summary>
    /// Each call creates a new package, so two calls give two packages. A null storagePath means
    /// the version has no stored file.
    /// </summary>
    public static PackageVersion Version(AlleNoDbContext db, string name = "7-Zip", string? storagePath = null)
    {
        var package = new Package { Name = name, CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow };
        var version = new PackageVersion { Package = package, Version = "24.09", VersionNormalized = "24.09", OriginalFileName = "7z.msi",
            InstallerType = InstallerType.Msi, StorageRelativePath = storagePath, CreatedAtUtc = DateTime.UtcNow };
        db.PackageVersions.Add(version);
        db.SaveChanges();
        return version;
    }

    public static Script Script(AlleNoDbContext db, string name = "Aufräumen")
    {
        var script = new Script { Name = name, Kind = ScriptKind.PowerShell, Content = "Write-Output 1",
            CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow };
        db.Scripts.Add(script);
        db.SaveChanges();
        return script;
    }
}
