using System.Net.WebSockets;
using AlleNo.Server.Api;
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using Microsoft.AspNetCore.Authorization;

namespace AlleNo.Server.Remote;

/// <summary>
/// Das Relais der Fernwartung: der Helfer-Agent tritt unter <see cref="ApiRoutes.RemoteAgentTemplate"/> bei
/// (Agent-Token und Beitritts-Geheimnis), der Admin-Browser unter <see cref="ApiRoutes.RemoteViewerTemplate"/>
/// (Anmelde-Cookie). Nachrichten laufen unverändert durch; das Relais liest nur ScreenInfo und ConsentState.
/// Map statt MapGet: über HTTP/2 kommt der WebSocket-Aufbau als CONNECT.
/// </summary>
public static class RemoteRelayEndpoints
{
    public static void MapRemoteRelay(this WebApplication app)
    {
        app.Map(ApiRoutes.RemoteAgentTemplate, async (Guid sessionId, HttpContext http, RemoteSessionRegistry registry, RemoteAssistService remote) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();
            // The session is authorized before the upgrade, so a wrong device or secret gets 403
            // and no socket.
            var session = registry.Authorize(sessionId, AgentEndpoints.DeviceId(http), http.Request.Headers[RemoteProtocol.SecretHeader].ToString());
            if (session is null)
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            // The viewer loop sends to this socket. EverConnected makes the browser close once the
            // agent leaves again.
            session.AgentSocket = socket;
            session.EverConnected = true;
            session.LastActivityUtc = DateTime.UtcNow;
            try
            {
                // The loop ends when the session has ended or when no non-empty message arrives.
                while (!session.Ended && await RemoteProtocol.ReceiveAsync(socket, http.RequestAborted) is { Length: > 0 } message)
                {
                    session.LastActivityUtc = DateTime.UtcNow;
                    // The first byte of every message carries its type.
                    var type = (RemoteMessageType)message[0];
                    if (type == RemoteMessageType.ScreenInfo)
                        session.ScreenInfo = RemoteProtocol.Decode<RemoteScreenInfo>(message);
                    else if (type == RemoteMessageType.ConsentState)
                        session.ConsentOutcome = RemoteProtocol.Decode<RemoteConsentState>(message)?.Outcome;

                    // Frames are forwarded only after ScreenInfo and ConsentState are recorded, so
                    // the session state is current even with no browser attached. A consent
                    // outcome reaches the browser before the session is ended below.
                    if (session.OnFrameAsync is { } forward)
                        await forward(message);

                    if (type != RemoteMessageType.ConsentState)
                        continue;
                    // Only a ConsentState message can end the session here. Granted or an
                    // unreadable outcome keeps it running.
                    if (session.ConsentOutcome == RemoteConsentOutcome.Denied)
                        await remote.EndAsync(sessionId, RemoteSessionEndReason.ConsentDenied);
                    else if (session.ConsentOutcome is RemoteConsentOutcome.Timeout or RemoteConsentOutcome.NoUser)
                        await remote.EndAsync(sessionId, RemoteSessionEndReason.ConsentUnavailable);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // Der Agent ist weg; die Sitzung bleibt für einen neuen Beitritt stehen, bis sie endet oder abläuft.
            }

            return Results.Empty;
        }).RequireAuthorization(new AuthorizeAttribute { AuthenticationSchemes = AgentAuthScheme.Scheme });

        app.Map(ApiRoutes.RemoteViewerTemplate, async (Guid sessionId, HttpContext http, RemoteSessionRegistry registry) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
                return Results.BadRequest();
            var session = registry.Get(sessionId);
            if (session is null)
                return Results.NotFound();
            // Ein Browser je Sitzung: ein zweiter würde den Bildstrom des ersten übernehmen.
            if (session.OnFrameAsync is not null)
                return Results.Conflict();

            using var viewer = await http.WebSockets.AcceptWebSocketAsync();
            // Send errors are swallowed here because the agent loop awaits this delegate. A gone
            // browser must not end the agent's connection.
            Func<ReadOnlyMemory<byte>, Task> forward = async frame =>
            {
                try
                {
                    await viewer.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
                }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
                {
                    // Der Browser ist weg; sein Empfang endet von selbst.
                }
            };
            session.OnFrameAsync = forward;
            using var stop = new CancellationTokenSource();
            var closer = CloseWhenEndedAsync(session, viewer, stop.Token);
            try
            {
                while (await RemoteProtocol.ReceiveAsync(viewer, http.RequestAborted) is { Length: > 0 } message)
                {
                    session.LastActivityUtc = DateTime.UtcNow;
                    // Input is dropped in View mode, and also while consent is required and not
                    // yet Granted, which includes no answer at all. Every other message type
                    // passes through.
                    if (IsInput((RemoteMessageType)message[0])
                        && (session.Mode == RemoteSessionMode.View
                            || (session.RequireConsent && session.ConsentOutcome != RemoteConsentOutcome.Granted)))
                        continue;
                    // Messages for an absent or not-open agent socket are dropped without error.
                    if (session.AgentSocket is { State: WebSocketState.Open } agent)
                        await agent.SendAsync(message, WebSocketMessageType.Binary, true, http.RequestAborted);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // Browser oder Agent haben die Verbindung abgebrochen.
            }

            // Cancel before awaiting, otherwise the closer keeps polling until the session itself
            // ends. Its cancelled delay is swallowed in its own catch.
            stop.Cancel();
            await closer;
            // The hook is cleared only if it still holds this browser's delegate, so a handler set
            // in the meantime stays in place.
            if (session.OnFrameAsync == forward)
                session.OnFrameAsync = null;
            return Results.Empty;
        }).RequireAuthorization();
    }

    private static bool IsInput(RemoteMessageType type)
        => type is RemoteMessageType.MouseInput or RemoteMessageType.KeyInput or RemoteMessageType.SecureAttention;

    /// <summary>Schließt den Browser-Socket, sobald die Sitzung endet oder der Agent nach seinem Beitritt wieder geht.</summary>
    private static async Task CloseWhenEndedAsync(RemoteSession session, WebSocket viewer, CancellationToken ct)
    {
        try
        {
            // Before the agent has ever joined, the browser keeps waiting. Once the agent has
            // joined, losing it closes the browser just as the end of the session does. The state
            // is polled every 500 ms.
            while (!session.Ended && !(session.EverConnected && !session.AgentConnected))
                await Task.Delay(500, ct);
            // A close description is sent only when the agent dropped. An ended session closes
            // without one.
            await viewer.CloseOutputAsync(WebSocketCloseStatus.NormalClosure,
                session.Ended ? null : "Verbindung zum PC getrennt", CancellationToken.None);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            // Der Browser hat zuerst geschlossen.
        }
    }
}
