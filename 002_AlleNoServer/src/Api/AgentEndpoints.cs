using System.Security.Claims;
using AlleNo.Server.Data;
using AlleNo.Server.Packaging;
using AlleNo.Server.Remote;
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Api;

/// <summary>Die HTTP-Schnittstelle der Agents (Pfade aus <see cref="ApiRoutes"/>).</summary>
public static class AgentEndpoints
{
    public static void MapAgentApi(this WebApplication app)
    {
        app.MapPost(ApiRoutes.Enroll, async (EnrollRequest request, EnrollmentService enrollment, HttpContext http) =>
        {
            var result = await enrollment.EnrollAsync(request, PeerAddress(http));
            return result.Outcome switch
            {
                EnrollOutcome.Success => Results.Ok(result.Response),
                EnrollOutcome.InvalidToken => Results.Unauthorized(),
                EnrollOutcome.Retired => Results.StatusCode(StatusCodes.Status403Forbidden),
                // 429: the agent retries later, by then the re-enrolment may be approved.
                _ => Results.StatusCode(StatusCodes.Status429TooManyRequests),
            };
        }).AllowAnonymous();

        var agent = app.MapGroup("").RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = AgentAuthScheme.Scheme });

        agent.MapPost(ApiRoutes.Checkin, async (CheckinRequest request, DeviceService devices, AgentUpdateService updates,
            RemoteSessionRegistry remote, AlleNoDbContext db, HttpContext http) =>
        {
            var deviceId = DeviceId(http);
            var response = await devices.CheckinAsync(deviceId, request, PeerAddress(http));
            var offer = await updates.GetOfferAsync((await db.Devices.FindAsync(deviceId))!);
            var handshake = remote.TakePendingHandshake(deviceId);
            return Results.Ok(response with
            {
                AgentUpdateVersion = offer?.Version, AgentUpdateSha256 = offer?.Sha256,
                RemoteSessionId = handshake?.SessionId, RemoteSessionSecret = handshake?.Secret,
                RemoteAdminName = handshake?.AdminUserName, RemoteConsentRequired = handshake?.RequireConsent ?? false,
            });
        });

        agent.MapPost(ApiRoutes.Unenroll, async (DeviceService devices, HttpContext http) =>
        {
            await devices.RetireDeviceAsync(DeviceId(http));
            return Results.Ok();
        });

        agent.MapPost(ApiRoutes.Inventory, async (InventoryReport report, InventoryService inventory, HttpContext http)
            => await inventory.ApplyReportAsync(DeviceId(http), report) ? Results.Ok() : Results.NotFound());

        agent.MapPost(ApiRoutes.WindowsUpdates, async (WindowsUpdateReport report, WindowsUpdateService updates, HttpContext http) =>
        {
            await updates.ApplyReportAsync(DeviceId(http), report);
            return Results.Ok();
        });

        agent.MapPost(ApiRoutes.BitLocker, async (BitLockerReport report, BitLockerService bitLocker, HttpContext http) =>
        {
            await bitLocker.ApplyReportAsync(DeviceId(http), report);
            return Results.Ok();
        });

        agent.MapPost(ApiRoutes.JobStatusTemplate, async (Guid jobId, JobStatusReport report, JobService jobs, HttpContext http)
            => await jobs.ApplyAgentStatusAsync(jobId, DeviceId(http), report) switch
            {
                JobOpResult.Ok => Results.Ok(),
                JobOpResult.Cancelled => Results.Conflict(),
                _ => Results.NotFound(),
            });

        agent.MapGet(ApiRoutes.PackageDownloadTemplate, async (Guid packageVersionId, AlleNoDbContext db, PackageStore store, HttpContext http) =>
        {
            var deviceId = DeviceId(http);
            // Nur mit einem laufenden Installationsauftrag für genau diese Version.
            var allowed = await db.DeploymentJobs.AnyAsync(j => j.DeviceId == deviceId && j.PackageVersionId == packageVersionId
                && j.Action == JobAction.Install
                && (j.Status == JobStatus.Pending || j.Status == JobStatus.Acknowledged || j.Status == JobStatus.Downloading));
            if (!allowed)
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var version = await db.PackageVersions.AsNoTracking().FirstOrDefaultAsync(v => v.Id == packageVersionId);
            if (version?.StorageRelativePath is null)
                return Results.NotFound();
            var path = store.GetAbsolutePath(version.StorageRelativePath);
            return File.Exists(path)
                ? Results.File(path, "application/octet-stream", version.OriginalFileName)
                : Results.NotFound();
        });
    }

    internal static Guid DeviceId(HttpContext http) => Guid.Parse(http.User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    internal static string? PeerAddress(HttpContext http)
    {
        var address = http.Connection.RemoteIpAddress;
        return address is null ? null : (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }
}
