using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AlleNo.Tests;

/// <summary>The real server, in-process, on a fresh data folder.</summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("alleno-server-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseSetting("DataDir", DataDir);

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
