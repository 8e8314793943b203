using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Claims;
using AlleNo.Server.Data;
using AlleNo.Server.Remote;
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace AlleNo.Tests;

/// <summary>Remote assistance through the real pipeline: check-in handshake, agent join, viewer, relay rules, consent.</summary>
public class RemoteRelayTests : IDisposable
{
    private readonly ServerFactory _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Session_HandsOverByCheckin_AndRelaysFramesAndInput_InControlMode()
    {
        var (agent, deviceId) = await AgentAsync(await _server.SetupAsync(), "UUID-1");
        var sessionId = await StartAsync(deviceId, RemoteSessionMode.Control);

        // The agent learns the session id and its secret only from the check-in response.
        var handshake = await CheckinAsync(agent);
        Assert.Equal(sessionId, handshake.RemoteSessionId);
        using var agentSocket = await JoinAsync(agent, sessionId, handshake.RemoteSessionSecret!);
        using var viewer = await ViewAsync(sessionId);

        await SendAsync(agentSocket, RemoteProtocol.Encode(RemoteMessageType.ScreenInfo, new RemoteScreenInfo { Width = 800, Height = 600, DesktopName = "Default" }));
        // Screen frames go from agent to viewer.
        Assert.Equal(800, RemoteProtocol.Decode<RemoteScreenInfo>((await RemoteProtocol.ReceiveAsync(viewer, Timeout))!)!.Width);
        await SendAsync(viewer, RemoteProtocol.Encode(RemoteMessageType.MouseInput, new RemoteMouseInput { X = 5, Y = 6, Button = 1, Down = true }));
        // In Control mode viewer input reaches the agent.
        Assert.Equal(5, RemoteProtocol.Decode<RemoteMouseInput>((await RemoteProtocol.ReceiveAsync(agentSocket, Timeout))!)!.X);

        // This is started but not awaited, so the agent can read the close and answer it before
        // the end is awaited.
        var ending = EndAsync(sessionId, RemoteSessionEndReason.AdminEnded);
        // A null receive means the server closed the agent socket.
        Assert.Null(await RemoteProtocol.ReceiveAsync(agentSocket, Timeout));
        await agentSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, Timeout);
        await ending;
        var log = await LogAsync(deviceId);
        // The log holds the end reason, the desktop name from ScreenInfo, that the agent
        // connected, and the admin IP passed to StartAsync.
        Assert.Equal((RemoteSessionEndReason.AdminEnded, "Default", true, "10.0.0.1"), (log.EndReason, log.DesktopSnapshot, log.AgentConnected, log.AdminIp));
    }

    [Fact]
    public async Task Relay_DropsViewerInput_InViewMode()
    {
        var (agent, deviceId) = await AgentAsync(await _server.SetupAsync(), "UUID-1");
        var sessionId = await StartAsync(deviceId, RemoteSessionMode.View);
        using var agentSocket = await JoinAsync(agent, sessionId, (await CheckinAsync(agent)).RemoteSessionSecret!);
        using var viewer = await ViewAsync(sessionId);

        await SendAsync(viewer, RemoteProtocol.Encode(RemoteMessageType.KeyInput, new RemoteKeyInput { ScanCode = 0x1E, Down = true }));
        await SendAsync(viewer, RemoteProtocol.Encode(RemoteMessageType.SecureAttention));
        await SendAsync(viewer, RemoteProtocol.Encode(RemoteMessageType.ViewSettings, new RemoteViewSettings { Quality = 40 }));

        // The messages arrive in sending order, so ViewSettings coming first shows the key input
        // and SecureAttention were dropped.
        Assert.Equal((byte)RemoteMessageType.ViewSettings, (await RemoteProtocol.ReceiveAsync(agentSocket, Timeout))![0]);
    }

    [Fact]
    public async Task AgentJoin_RefusesOtherDevice_WrongSecret_SecondHelper_AndLateJoin()
    {
        var token = await _server.SetupAsync();
        var (agent, deviceId) = await AgentAsync(token, "UUID-1");
        var (other, otherId) = await AgentAsync(token, "UUID-2");
        var sessionId = await StartAsync(deviceId, RemoteSessionMode.Control);
        var secret = (await CheckinAsync(agent)).RemoteSessionSecret!;

        // Another device is refused even with the right secret.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => JoinAsync(other, sessionId, secret));
        // A tampered secret of the same length is refused.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => JoinAsync(agent, sessionId, "00" + secret[2..]));
        using var first = await JoinAsync(agent, sessionId, secret);
        // A second agent connection to a session already joined is refused.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => JoinAsync(agent, sessionId, secret));

        var late = await StartAsync(otherId, RemoteSessionMode.Control);
        var lateSecret = (await CheckinAsync(other)).RemoteSessionSecret!;
        var session = _server.Services.GetRequiredService<RemoteSessionRegistry>().Get(late)!;
        // Backdating CreatedAtUtc by three minutes makes the join late, so even the valid secret
        // is refused.
        typeof(RemoteSession).GetProperty(nameof(RemoteSession.CreatedAtUtc))!.SetValue(session, DateTime.UtcNow.AddMinutes(-3));
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => JoinAsync(other, late, lateSecret));
    }

    [Fact]
    public async Task ConsentDenied_EndsSessionAndLog()
    {
        var (agent, deviceId) = await AgentAsync(await _server.SetupAsync(), "UUID-1", requireConsent: true);
        var sessionId = await StartAsync(deviceId, RemoteSessionMode.Control);
        var handshake = await CheckinAsync(agent);
        Assert.True(handshake.RemoteConsentRequired);
        using var agentSocket = await JoinAsync(agent, sessionId, handshake.RemoteSessionSecret!);
        using var viewer = await ViewAsync(sessionId);

        // This input is sent while consent is still open.
        await SendAsync(viewer, RemoteProtocol.Encode(RemoteMessageType.MouseInput, new RemoteMouseInput { X = 1, Y = 1 }));
        await SendAsync(agentSocket, RemoteProtocol.Encode(RemoteMessageType.ConsentState, new RemoteConsentState { Outcome = RemoteConsentOutcome.Denied }));

        // Bis zur Ablehnung kam keine Eingabe durch: das Nächste am Agent ist das Schließen der Sitzung.
        Assert.Null(await RemoteProtocol.ReceiveAsync(agentSocket, Timeout));
        await agentSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, Timeout);
        Assert.Equal(RemoteConsentOutcome.Denied, RemoteProtocol.Decode<RemoteConsentState>((await RemoteProtocol.ReceiveAsync(viewer, Timeout))!)!.Outcome);
        // A denied session no longer counts as pending or active for the device.
        Assert.False(_server.Services.GetRequiredService<RemoteSessionRegistry>().HasPendingOrActive(deviceId));
        var log = await LogAsync(deviceId);
        // The end is written to the log after the sockets close, so this polls up to 50 × 100 ms =
        // 5 s.
        for (var i = 0; i < 50 && log.EndedAtUtc is null; i++, await Task.Delay(100))
            log = await LogAsync(deviceId);
        Assert.Equal(RemoteSessionEndReason.ConsentDenied, log.EndReason);
    }

    private async Task<(HttpClient Agent, Guid DeviceId)> AgentAsync(string token, string uuid, bool requireConsent = false)
    {
        var (agent, deviceId) = await _server.EnrollAgentAsync(token, uuid);
        using var scope = _server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlleNoDbContext>();
        // StartAsync is given an active device that lists the Remote feature. RequireRemoteConsent
        // is what the check-in reports as RemoteConsentRequired.
        var device = (await db.Devices.FindAsync(deviceId))!;
        (device.Status, device.SupportedFeaturesCsv, device.RequireRemoteConsent) = (DeviceStatus.Active, nameof(AgentFeature.Remote), requireConsent);
        await db.SaveChangesAsync();
        return (agent, deviceId);
    }

    private async Task<Guid> StartAsync(Guid deviceId, RemoteSessionMode mode)
    {
        var result = await _server.WithAsync(sp => sp.GetRequiredService<RemoteAssistService>().StartAsync(deviceId, "admin", "10.0.0.1", mode));
        Assert.True(result.Ok, result.Error);
        return result.SessionId;
    }

    private async Task EndAsync(Guid sessionId, RemoteSessionEndReason reason)
    {
        using var scope = _server.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<RemoteAssistService>().EndAsync(sessionId, reason);
    }

    private Task<Server.Data.Entities.RemoteSessionLog> LogAsync(Guid deviceId)
        => _server.WithAsync(sp => sp.GetRequiredService<AlleNoDbContext>().RemoteSessionLogs.SingleAsync(l => l.DeviceId == deviceId));

    private static async Task<CheckinResponse> CheckinAsync(HttpClient agent)
    {
        var response = await agent.PostAsJsonAsync(ApiRoutes.Checkin, new CheckinRequest { Hostname = "PC", AgentVersion = "1.19.0" }, JsonDefaults.Web);
        return (await response.Content.ReadFromJsonAsync<CheckinResponse>(JsonDefaults.Web))!;
    }

    private Task<WebSocket> JoinAsync(HttpClient agent, Guid sessionId, string secret)
    {
        var client = _server.Server.CreateWebSocketClient();
        client.ConfigureRequest = request =>
        {
            // The join authenticates with the agent's enrolled Authorization header plus the
            // session secret header.
            request.Headers.Authorization = agent.DefaultRequestHeaders.Authorization!.ToString();
            request.Headers[RemoteProtocol.SecretHeader] = secret;
        };
        return client.ConnectAsync(new Uri(_server.Server.BaseAddress, ApiRoutes.RemoteAgent(sessionId)), default);
    }

    /// <summary>The viewer carries the sign-in cookie the console would have.</summary>
    private Task<WebSocket> ViewAsync(Guid sessionId)
    {
        // The ticket is protected with the server's own cookie options, so the viewer counts as
        // signed in as "admin" without a login.
        var cookie = _server.Services.GetRequiredService<IOptionsMonitor<CookieAuthenticationOptions>>().Get(CookieAuthenticationDefaults.AuthenticationScheme);
        var ticket = new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "admin")],
            CookieAuthenticationDefaults.AuthenticationScheme)), CookieAuthenticationDefaults.AuthenticationScheme);
        var client = _server.Server.CreateWebSocketClient();
        client.ConfigureRequest = request => request.Headers.Cookie = $"{cookie.Cookie.Name}={cookie.TicketDataFormat.Protect(ticket)}";
        return client.ConnectAsync(new Uri(_server.Server.BaseAddress, ApiRoutes.RemoteViewer(sessionId)), default);
    }

    /// <summary>
    /// Each access makes a new 10-second token, so every call gets its own limit.
    /// </summary>
    private static CancellationToken Timeout => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    private static Task SendAsync(WebSocket socket, byte[] message)
        => socket.SendAsync(message, WebSocketMessageType.Binary, true, Timeout);
}
