using System.Net.Http.Headers;
using System.Net.Http.Json;
using AlleNo.Server.Auth;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Testing;

namespace AlleNo.Tests;

/// <summary>The real server, in-process, on a fresh data folder.</summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public string DataDir { get; } = Directory.CreateTempSubdirectory("alleno-server-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
        => builder.UseSetting("DataDir", DataDir);

    /// <summary>Runs the first-run setup and returns its enrollment token.</summary>
    public async Task<string> SetupAsync()
    {
        using var scope = Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<SetupService>()
            .CompleteSetupAsync("Testfirma", "", "admin", "correct horse battery", "correct horse battery");
        return result.EnrollmentToken!;
    }

    /// <summary>Runs an action with the services of one request scope.</summary>
    public async Task<T> WithAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>Enrols a machine as an agent would and returns a client carrying its API token.</summary>
    public async Task<(HttpClient Client, Guid DeviceId)> EnrollAgentAsync(string enrollmentToken, string machineUuid = "UUID-1")
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync(ApiRoutes.Enroll, new EnrollRequest
        {
            EnrollmentToken = enrollmentToken, Hostname = "PC-" + machineUuid, MachineUuid = machineUuid, AgentVersion = "1.19.0",
        }, JsonDefaults.Web);
        response.EnsureSuccessStatusCode();
        var enrolled = (await response.Content.ReadFromJsonAsync<EnrollResponse>(JsonDefaults.Web))!;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AgentAuthScheme.Scheme, enrolled.ApiToken);
        return (client, enrolled.DeviceId);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
