using System.Security.Cryptography;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;

namespace AlleNo.Tests;

/// <summary>Packages and versions, detection and the update matrix.</summary>
public class PackageServiceTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly PackageStore _store;
    private readonly PackageService _packages;

    public PackageServiceTests()
    {
        _store = new PackageStore(_t.Paths);
        _packages = new PackageService(_t.Db, _store, _t.Secrets, _t.Events);
    }

    public void Dispose() => _t.Dispose();

    /// <summary>A request for a file that the browser has just uploaded.</summary>
    internal static CreatePackageVersionRequest Upload(PackageStore store, string fileName, string version, byte[] content)
    {
        var tempId = Guid.NewGuid();
        var path = store.GetUploadTempPath(tempId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return new CreatePackageVersionRequest { TempUploadId = tempId, OriginalFileName = fileName, Version = version };
    }

    /// <summary>
    /// Adds the rows without saving; callers save once all devices are added. Every inventory item
    /// uses the same registry hive.
    /// </summary>
    private Device AddDevice(string name, DeviceStatus status = DeviceStatus.Active, params (string Name, string? Version, string? Code)[] software)
    {
        var device = new Device { Hostname = name, MachineUuid = name, Status = status };
        _t.Db.Devices.Add(device);
        foreach (var (displayName, version, code) in software)
            _t.Db.SoftwareInventoryItems.Add(new SoftwareInventoryItem
                { DeviceId = device.Id, DisplayName = displayName, DisplayVersion = version, ProductCode = code, RegistryHive = "HKLM64" });
        return device;
    }

    [Fact]
    public async Task PackageWithFirstAndSecondVersion_StoresTheUploads_NewestFirst_AndDeleteFreesTheFile()
    {
        var first = await _packages.CreatePackageWithVersionAsync("TestTool", "Beispiel GmbH", null,
            Upload(_store, "TestTool-1.9.msi", "1.9", [1, 2, 3]) with { DetectionNameSource = "TestTool 1.9 (x64)" }, "Werkzeuge");
        var second = await _packages.AddVersionAsync(first.PackageId, Upload(_store, "setup.exe", "1.10", [4, 5]));

        var package = (await _packages.GetPackageAsync(first.PackageId))!;
        // Versions sort numerically, so 1.10 comes before 1.9.
        Assert.Equal(["1.10", "1.9"], package.Versions.Select(v => v.Version));
        Assert.Equal("TestTool", package.DetectionNamePattern);
        // The installer type follows the file extension.
        Assert.Equal((InstallerType.Msi, InstallerType.Exe), (first.InstallerType, second.InstallerType));
        Assert.Equal(2, second.FileSizeBytes);
        // The hash is the lowercase hex SHA-256 of the stored bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(new byte[] { 4, 5 })), second.Sha256);
        var file = _store.GetAbsolutePath(second.StorageRelativePath!);
        Assert.Equal([4, 5], await File.ReadAllBytesAsync(file));
        // The upload temp folder is empty afterwards: the uploads were moved into the store.
        // Guid.Empty only serves to find that folder.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(_store.GetUploadTempPath(Guid.Empty))!));

        // An open job keeps the version; once it is done the version goes and its file with it.
        var device = AddDevice("PC-1");
        var job = new DeploymentJob { DeviceId = device.Id, PackageVersionId = second.Id, Action = JobAction.Install, Status = JobStatus.Pending };
        _t.Db.DeploymentJobs.Add(job);
        await _t.Db.SaveChangesAsync();
        // A pending job keeps the version. Succeeded ends the job, after which delete removes the
        // version and its file.
        Assert.False((await _packages.DeleteVersionAsync(second.Id)).Ok);
        job.Status = JobStatus.Succeeded;
        await _t.Db.SaveChangesAsync();
        Assert.True((await _packages.DeleteVersionAsync(second.Id)).Ok);
        Assert.False(File.Exists(file));
        Assert.Equal(["1.9"], (await _packages.GetPackageAsync(first.PackageId))!.Versions.Select(v => v.Version));
    }

    [Fact]
    public async Task VersionParameters_AreRefusedWhileAJobIsOpen_AndChangeOnceNoneIs()
    {
        var version = await _packages.CreatePackageWithVersionAsync("TestTool", null, null, Upload(_store, "setup.exe", "1.0", [1]), null);
        var device = AddDevice("PC-1");
        var job = new DeploymentJob { DeviceId = device.Id, PackageVersionId = version.Id, Action = JobAction.Install, Status = JobStatus.Pending };
        _t.Db.DeploymentJobs.Add(job);
        await _t.Db.SaveChangesAsync();
        // Kept so the test can check the refused update left the timeout unchanged.
        var timeout = version.TimeoutMinutes;

        // The 90 and "neu" are the new timeout and notes, checked after the second call.
        var (ok, error) = await _packages.UpdateVersionAsync(version.Id, "/S", null, null, 90, "neu");
        Assert.False(ok);
        Assert.Contains("Aufträge offen", error);
        await _t.Db.Entry(version).ReloadAsync();
        Assert.Equal((timeout, null), (version.TimeoutMinutes, version.Notes));

        // Failed counts as ended, so parameters may change again.
        job.Status = JobStatus.Failed;
        await _t.Db.SaveChangesAsync();
        Assert.True((await _packages.UpdateVersionAsync(version.Id, "/S", null, null, 90, "neu")).Ok);
        await _t.Db.Entry(version).ReloadAsync();
        Assert.Equal((90, "neu"), (version.TimeoutMinutes, version.Notes));
    }

    [Fact]
    public async Task UninstallPlan_ForAVersionWithoutUninstallCommandOrProductCode_HasNoTrustedCommand()
    {
        // An exe without an uninstall command or product code is still detected by name, but
        // offers no trusted command.
        var version = await _packages.CreatePackageWithVersionAsync("TestTool", null, null, Upload(_store, "setup.exe", "1.0", [1]), null);
        await _packages.SetDetectionPatternAsync(version.PackageId, "TestTool");
        var device = AddDevice("PC-1", software: ("TestTool", "1.0", null));
        await _t.Db.SaveChangesAsync();

        var plan = await JobTestData.Jobs(_t).GetUninstallPlanAsync(device.Id, version.PackageId);
        Assert.True(plan.IsInstalled);
        Assert.Null(plan.TrustedCommand);
        Assert.Equal(version.Id, plan.VersionId);
    }

    [Theory]
    [InlineData("24.09", "24.09.0.0", 0)]
    [InlineData("24.9", "24.09", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.0", "1.0-beta", 1)]
    [InlineData("1.0-Beta", "1.0-alpha", 1)]
    [InlineData("", "0.1", -1)]
    [InlineData(null, null, 0)]
    public void VersionComparer_ComparesNumbersNumerically_AndReleasesAboveSuffixes(string? a, string? b, int sign)
    {
        Assert.Equal(sign, Math.Sign(VersionComparer.Compare(a, b)));
        // Swapping the arguments must flip the sign.
        Assert.Equal(-sign, Math.Sign(VersionComparer.Compare(b, a)));
    }

    [Theory]
    [InlineData("7-Zip 24.08 (x64)", "7-zip", true)]
    [InlineData("7-Zip 24.08 (x64)", "Mozilla*", false)]
    [InlineData("Mozilla Firefox (x64 de)", "mozilla firefox*", true)]
    [InlineData("Mozilla Firefox ESR", "Firefox*", false)]
    [InlineData("Tool 1", "Tool ?", true)]
    [InlineData("Tool", "", false)]
    public void NameMatches_ContainsWithoutWildcards_WholeNameWithThem(string name, string pattern, bool expected)
        => Assert.Equal(expected, SoftwareMatcher.NameMatches(name, pattern));

    [Fact]
    public void ProductCodeMatches_IgnoresBracesAndCase_ButNotEmpty()
    {
        // Braces and case are ignored, but a null or empty code never matches.
        Assert.True(SoftwareMatcher.ProductCodeMatches("{ABCDEF00-1111-2222-3333-444455556666}", "abcdef00-1111-2222-3333-444455556666"));
        Assert.False(SoftwareMatcher.ProductCodeMatches("{ABCDEF00-1111-2222-3333-444455556666}", "{ABCDEF00-1111-2222-3333-444455556667}"));
        Assert.False(SoftwareMatcher.ProductCodeMatches(null, ""));
    }

    [Fact]
    public async Task UpdateMatrix_GivesEachState_AgainstTheNewestReleasedVersion()
    {
        const string code = "{11111111-2222-3333-4444-555555555555}";
        var v1 = await _packages.CreatePackageWithVersionAsync("TestTool", null, null,
            Upload(_store, "t1.msi", "1.0", [1]) with { MsiProductCode = code }, null);
        var packageId = v1.PackageId;
        await _packages.AddVersionAsync(packageId, Upload(_store, "t2.exe", "2.0", [2]));
        var v3 = await _packages.AddVersionAsync(packageId, Upload(_store, "t3.exe", "3.0", [3]));
        // Disabling 3.0 makes 2.0 the newest released version the matrix compares against.
        await _packages.SetVersionEnabledAsync(v3.Id, false);
        await _packages.SetDetectionPatternAsync(packageId, "TestTool");

        // The product code wins over a name that does not match the pattern.
        var outdated = AddDevice("PC-A", software: ("Werkzeug", "1.0", code.Trim('{', '}').ToLowerInvariant()));
        // 2.0.0 equals 2.0, so this device is up to date. 2.5 is newer than the package, and a
        // missing version counts as unknown.
        var current = AddDevice("PC-B", software: ("TestTool", "2.0.0", null));
        var newer = AddDevice("PC-C", software: ("TestTool", "2.5", null));
        var unknown = AddDevice("PC-D", software: ("TestTool (x64)", null, null));
        var missing = AddDevice("PC-E", software: ("Anderes", "2.0", null));
        // A retired device is left out, so 5 states remain from 6 devices.
        AddDevice("PC-F", DeviceStatus.Retired, ("TestTool", "1.0", null));
        await _t.Db.SaveChangesAsync();

        var matrix = new UpdateMatrixService(_t.Db);
        var states = (await matrix.GetForPackageAsync(packageId)).ToDictionary(s => s.DeviceId);
        Assert.Equal(5, states.Count);
        Assert.Equal(InstallState.UpdateAvailable, states[outdated.Id].State);
        Assert.Equal(v1.Id, states[outdated.Id].InstalledVersionId);
        Assert.Equal("2.0", states[outdated.Id].NewestVersion);
        Assert.Equal(InstallState.UpToDate, states[current.Id].State);
        Assert.Equal(InstallState.NewerThanPackage, states[newer.Id].State);
        Assert.Equal(InstallState.InstalledUnknownVersion, states[unknown.Id].State);
        Assert.Equal(InstallState.NotInstalled, states[missing.Id].State);
        // A device without the package gets no rows.
        Assert.Empty(await matrix.GetForDeviceAsync(missing.Id));

        var summary = Assert.Single(await matrix.GetSummaryAsync());
        // Installed counts PC-A to PC-D (4); only PC-A is outdated and only PC-D unknown.
        Assert.Equal((4, 1, 1), (summary.InstalledCount, summary.OutdatedCount, summary.UnknownVersionCount));
        Assert.Equal([outdated.Id], summary.OutdatedDeviceIds);
    }
}
