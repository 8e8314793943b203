using System.Net;
using System.Net.Http.Json;
using AlleNo.Server.Data;
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlleNo.Tests;

/// <summary>The agents' HTTP API through the real server pipeline.</summary>
public class AgentApiTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own server and database.
    /// </summary>
    private readonly ServerFactory _server = new();

    public void Dispose() => _server.Dispose();

    private Task<T> WithDbAsync<T>(Func<AlleNoDbContext, Task<T>> action)
        => _server.WithAsync(sp => action(sp.GetRequiredService<AlleNoDbContext>()));

    /// <summary>An enrolment without a stored token, as a machine that is already known sends it.</summary>
    private Task<HttpResponseMessage> EnrolAgainAsync(string token, string machineUuid)
        => _server.CreateClient().PostAsJsonAsync(ApiRoutes.Enroll,
            new EnrollRequest { EnrollmentToken = token, Hostname = "PC", MachineUuid = machineUuid, AgentVersion = "1.19.0" }, JsonDefaults.Web);

    /// <summary>
    /// The same hash as the last uploaded inventory is what stops the server from requesting
    /// another one.
    /// </summary>
    private static CheckinRequest Checkin(string? hash = null) => new()
    {
        Hostname = "PC-UUID-1", AgentVersion = "1.19.0", InventoryHash = hash, SupportedActions = ["Install", "RunScript"],
    };

    [Fact]
    public async Task Enroll_Checkin_AndReports_ReachTheDevice()
    {
        var (agent, deviceId) = await _server.EnrollAgentAsync(await _server.SetupAsync());

        var checkin = await agent.PostAsJsonAsync(ApiRoutes.Checkin, Checkin("h1"), JsonDefaults.Web);
        var answer = (await checkin.Content.ReadFromJsonAsync<CheckinResponse>(JsonDefaults.Web))!;
        // Nothing has been uploaded yet, so the first check-in asks for the inventory.
        Assert.True(answer.InventoryRequested);

        var inventory = new InventoryReport
        {
            InventoryHash = "h1",
            Hardware = new HardwareDto { Manufacturer = "ACME", SerialNumber = "SN1" },
            Software = [new SoftwareItemDto { DisplayName = "7-Zip", DisplayVersion = "24.09", RegistryHive = "HKLM64" }],
        };
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync(ApiRoutes.Inventory, inventory, JsonDefaults.Web)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync(ApiRoutes.WindowsUpdates,
            new WindowsUpdateReport { ScanSucceeded = true, Pending = [new PendingUpdateDto { Title = "KB1", IsSecurity = true }] }, JsonDefaults.Web)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsJsonAsync(ApiRoutes.BitLocker,
            new BitLockerReport { Available = true, Volumes = [new BitLockerVolumeDto { MountPoint = "C:", VolumeType = BitLockerVolumeType.OperatingSystem }] }, JsonDefaults.Web)).StatusCode);

        answer = (await (await agent.PostAsJsonAsync(ApiRoutes.Checkin, Checkin("h1"), JsonDefaults.Web))
            .Content.ReadFromJsonAsync<CheckinResponse>(JsonDefaults.Web))!;
        // The stored hash now equals the reported one, so no new inventory is requested.
        Assert.False(answer.InventoryRequested);

        var device = await WithDbAsync(db => db.Devices.Include(d => d.HardwareInventory).Include(d => d.WindowsUpdateStatus).SingleAsync());
        Assert.Equal(deviceId, device.Id);
        // Reports are accepted from a device that is still waiting for approval.
        Assert.Equal(DeviceStatus.PendingApproval, device.Status);
        // Supported actions are stored comma-joined in the order the agent sent them.
        Assert.Equal("Install,RunScript", device.SupportedActionsCsv);
        Assert.Equal("SN1", device.SerialNumber);
        Assert.Equal("ACME", device.HardwareInventory!.Manufacturer);
        Assert.Equal(1, device.WindowsUpdateStatus!.SecurityCount);
        Assert.Equal(1, await WithDbAsync(db => db.BitLockerStatuses.CountAsync()));
    }

    [Fact]
    public async Task Requests_WithoutValidToken_Get401_AndBadBodies400()
    {
        var token = await _server.SetupAsync();
        var anonymous = _server.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync(ApiRoutes.Checkin, Checkin(), JsonDefaults.Web)).StatusCode);
        // A malformed token is refused with 401 before the empty body would be validated.
        anonymous.DefaultRequestHeaders.Add("Authorization", AgentAuthScheme.Scheme + " not-a-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync(ApiRoutes.Inventory, new { }, JsonDefaults.Web)).StatusCode);

        var enroll = await anonymous.PostAsJsonAsync(ApiRoutes.Enroll, new EnrollRequest
            { EnrollmentToken = "wrong", Hostname = "x", MachineUuid = "U", AgentVersion = "1.0" }, JsonDefaults.Web);
        Assert.Equal(HttpStatusCode.Unauthorized, enroll.StatusCode);

        var (agent, _) = await _server.EnrollAgentAsync(token);
        // CheckinRequest requires Hostname and AgentVersion.
        var bad = await agent.PostAsync(ApiRoutes.Checkin, new StringContent("{\"hostname\":\"x\"}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        // Unenrol retires the device: its token is gone.
        Assert.Equal(HttpStatusCode.OK, (await agent.PostAsync(ApiRoutes.Unenroll, null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.PostAsJsonAsync(ApiRoutes.Checkin, Checkin(), JsonDefaults.Web)).StatusCode);
    }

    [Fact]
    public async Task Enrolment_Rules_ApprovalReEnrolAndRetired()
    {
        var token = await _server.SetupAsync();
        var (_, first) = await _server.EnrollAgentAsync(token, "M1");

        // Known machine: the new token waits for the admin's approval (429 = try again later).
        var again = await EnrolAgainAsync(token, "M1");
        // The 429 also means the agent receives no token until the approval arrives.
        Assert.Equal(HttpStatusCode.TooManyRequests, again.StatusCode);
        Assert.True(await _server.WithAsync(sp => sp.GetRequiredService<DeviceService>().ApproveReEnrollAsync(first)));
        var (_, second) = await _server.EnrollAgentAsync(token, "M1");
        // After approval the re-enrolment keeps the existing device id instead of creating a
        // second device.
        Assert.Equal(first, second);

        // Without the approval setting a new PC is active at once.
        using (var scope = _server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<SettingsService>().SetRequireDeviceApprovalAsync(false);
        var (_, other) = await _server.EnrollAgentAsync(token, "M2");
        Assert.Equal(DeviceStatus.Active, await WithDbAsync(db => db.Devices.Where(d => d.Id == other).Select(d => d.Status).SingleAsync()));

        // A retired PC gets no token.
        await _server.WithAsync(sp => sp.GetRequiredService<DeviceService>().RetireDeviceAsync(other));
        var retired = await EnrolAgainAsync(token, "M2");
        // Retired is final for enrolment: 403, not 429, so the agent does not wait for an
        // approval.
        Assert.Equal(HttpStatusCode.Forbidden, retired.StatusCode);
    }

    [Fact]
    public async Task ConsoleActions_DecideOnTheDatabase_NotOnRowsTheTabLoadedBefore()
    {
        var token = await _server.SetupAsync();
        var (_, deviceId) = await _server.EnrollAgentAsync(token, "M1");

        // One scope is one browser tab; every click passes the program's circuit handlers.
        using var tab = _server.Services.CreateScope();
        var devices = tab.ServiceProvider.GetRequiredService<DeviceService>();
        // Each handler wraps the previous delegate, so the last registered handler runs outermost.
        // The context is null, so no handler may read it.
        async Task<bool> ClickAsync(Func<Task<bool>> action)
        {
            var result = false;
            Func<CircuitInboundActivityContext, Task> click = async _ => result = await action();
            foreach (var handler in tab.ServiceProvider.GetServices<CircuitHandler>())
                click = handler.CreateInboundActivityHandler(click);
            await click(null!);
            return result;
        }

        await EnrolAgainAsync(token, "M1");
        // The DeviceService instance lives on across clicks, like a tab.
        Assert.True(await ClickAsync(() => devices.RejectReEnrollAsync(deviceId)));
        // The rejected request is gone; a new enrolment opens a fresh pending request.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await EnrolAgainAsync(token, "M1")).StatusCode);
        // The approval must find the request made after the tab's earlier click, which it can only
        // do by querying the database.
        Assert.True(await ClickAsync(() => devices.ApproveReEnrollAsync(deviceId)));
    }
}
