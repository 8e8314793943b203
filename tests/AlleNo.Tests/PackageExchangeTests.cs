using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlleNo.Tests;

/// <summary>.dcx export and import, and the browser's upload endpoint.</summary>
public class PackageExchangeTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly PackageStore _store;
    private readonly PackageService _packages;
    private readonly ScriptService _scripts;
    private readonly ImportExportService _exchange;

    /// <summary>
    /// All services share one database and one store, so an import sees what an export wrote.
    /// </summary>
    public PackageExchangeTests()
    {
        _store = new PackageStore(_t.Paths);
        _packages = new PackageService(_t.Db, _store, _t.Secrets, _t.Events);
        _scripts = new ScriptService(_t.Db, _t.Events, _t.Secrets, NullLogger<ScriptService>.Instance);
        _exchange = new ImportExportService(_t.Db, _packages, _scripts, _store, _t.Settings, _t.Events,
            NullLogger<ImportExportService>.Instance);
    }

    public void Dispose() => _t.Dispose();

    private async Task<string> ExportAsync(Guid packageId)
    {
        // A unique name per export, so several archives can sit side by side.
        var path = Path.Combine(_t.DataDir, Guid.NewGuid() + ".dcx");
        // The stream is closed before the path is returned, so the import can open the finished
        // file.
        await using (var file = File.Create(path))
            await _exchange.WritePackageArchiveAsync(packageId, file, CancellationToken.None);
        return path;
    }

    [Fact]
    public async Task ExportThenImport_CreatesACopyWithAllVersionsAndFiles()
    {
        var first = await _packages.CreatePackageWithVersionAsync("TestTool", "Beispiel GmbH", null,
            PackageServiceTests.Upload(_store, "t.msi", "1.0", [1, 2]) with { MsiProductCode = "{A}" }, "Werkzeuge");
        var second = await _packages.AddVersionAsync(first.PackageId,
            PackageServiceTests.Upload(_store, "t.exe", "2.0", [3]) with { InstallArgs = "/S", IsEnabled = false });

        // Importing into the same database makes the name collide, which triggers the "
        // (importiert)" suffix and Renamed.
        var result = await _exchange.ImportAsync(await ExportAsync(first.PackageId), CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.Equal(("TestTool (importiert)", true, 2), (result.Name, result.Renamed, result.VersionsImported));
        var copy = (await _packages.GetPackagesAsync()).Single(p => p.Name == result.Name);
        Assert.Equal(("Beispiel GmbH", "Werkzeuge"), (copy.Vendor, copy.GroupName));
        var versions = copy.Versions.ToList();
        // The versions are listed newest first.
        Assert.Equal(["2.0", "1.0"], versions.Select(v => v.Version));
        Assert.Equal((second.Sha256, "/S", false), (versions[0].Sha256, versions[0].InstallArgs, versions[0].IsEnabled));
        Assert.Equal("{A}", versions[1].MsiProductCode);
        // The stored file of the copy holds the original bytes.
        Assert.Equal([1, 2], await File.ReadAllBytesAsync(_store.GetAbsolutePath(versions[1].StorageRelativePath!)));
    }

    [Fact]
    public async Task ScriptExportThenImport_CreatesACopyWithItsContent()
    {
        var script = await _scripts.CreateAsync(new ScriptRequest { Name = "Aufräumen", Kind = AlleNo.Shared.Enums.ScriptKind.PowerShell, Content = "Remove-Item $env:TEMP\\* -Recurse" });
        var path = Path.Combine(_t.DataDir, "s.dcx");
        await using (var file = File.Create(path))
            await _exchange.WriteScriptArchiveAsync(script.Id, file, CancellationToken.None);

        var result = await _exchange.ImportAsync(path, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        // The copy is the only script whose id differs from the original's.
        var copy = (await _scripts.GetScriptsAsync()).Single(s => s.Id != script.Id);
        Assert.Equal((result.Name, script.Kind, script.Content), (copy.Name, copy.Kind, copy.Content));
    }

    [Fact]
    public async Task Import_SkipsAFileWhoseChecksumDiffers_AndLeavesNoEmptyPackage()
    {
        var version = await _packages.CreatePackageWithVersionAsync("TestTool", null, null,
            PackageServiceTests.Upload(_store, "t.msi", "1.0", [1, 2]), null);
        var path = await ExportAsync(version.PackageId);
        // Entries in Update mode cannot be rewritten in place, so the manifest is read fully,
        // deleted and created again. Disposing the archive writes the change.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("manifest.json")!;
            JsonNode manifest;
            using (var read = entry.Open())
                manifest = JsonNode.Parse(read)!;
            // A 64-digit hex value that differs from the file's real hash.
            manifest["package"]!["versions"]![0]!["sha256"] = new string('0', 64);
            entry.Delete();
            using var write = zip.CreateEntry("manifest.json").Open();
            await write.WriteAsync(System.Text.Encoding.UTF8.GetBytes(manifest.ToJsonString()));
        }

        var result = await _exchange.ImportAsync(path, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains(result.Warnings, w => w.Contains("Prüfsumme"));
        // Only the original package is left: the import adds no package without versions.
        Assert.Equal(1, await _t.Db.Packages.CountAsync());
    }

    [Fact]
    public async Task UploadEndpoint_RefusesAnAnonymousCaller()
    {
        using var server = new ServerFactory();
        await server.SetupAsync();
        // Without auto-redirect the test sees the redirect itself rather than the login page.
        using var client = server.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var response = await client.PutAsync("/api/admin/uploads?name=setup.msi", new ByteArrayContent([1, 2, 3]));

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("/login", response.Headers.Location!.AbsolutePath);
        // Refused before the body is stored: the upload temp folder is never created.
        Assert.False(Directory.Exists(Path.Combine(server.DataDir, "packages", "upload-temp")));
    }
}
