using System.Collections.Concurrent;
using System.Net.WebSockets;
using AlleNo.Agent.Companion;
using AlleNo.Agent.Infrastructure;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Remote;

/// <summary>
/// Der Helfer-Agent der Fernwartung: folgt der Einladung aus dem Check-in, tritt dem Relais bei, fragt bei Bedarf
/// über das Begleitprogramm um Zustimmung und sendet danach den Bildschirm (JPEG) und wendet Maus und Tastatur an.
/// </summary>
public sealed class RemoteAssistClient
{
    /// <summary>So lange hat der Benutzer am PC Zeit für seine Antwort.</summary>
    private static readonly TimeSpan ConsentTimeout = TimeSpan.FromSeconds(60);

    private readonly IServerApiClient _api;
    private readonly AgentPaths _paths;
    private readonly ILogger<RemoteAssistClient> _logger;
    private readonly ConcurrentDictionary<Guid, bool> _started = new();

    public RemoteAssistClient(IServerApiClient api, AgentPaths paths, ILogger<RemoteAssistClient> logger)
    {
        _api = api;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// Startet die Sitzung aus einer Check-in-Antwort im Hintergrund — je Sitzungs-Id nur einmal, denn der Server
    /// stellt die Einladung erneut zu, solange der Agent nicht verbunden ist.
    /// </summary>
    public void Start(CheckinResponse response, CancellationToken ct)
    {
        if (response is not { RemoteSessionId: { } sessionId, RemoteSessionSecret: { } secret } || !_started.TryAdd(sessionId, true))
        {
            return;
        }

        string adminName = response.RemoteAdminName ?? "Die IT-Betreuung";
        _ = Task.Run(() => RunAsync(sessionId, secret, adminName, response.RemoteConsentRequired, ct), ct);
    }

    private async Task RunAsync(Guid sessionId, string secret, string adminName, bool consentRequired, CancellationToken ct)
    {
        try
        {
            using WebSocket socket = await _api.ConnectRemoteAsync(sessionId, secret, ct);
            _logger.LogInformation("Fernwartung: Sitzung {SessionId} von {Admin} verbunden.", sessionId, adminName);
            if (consentRequired)
            {
                await SendAsync(socket, RemoteConsentOutcome.Pending, ct);
                RemoteConsentOutcome outcome = await CompanionChannel.AskConsentAsync(_paths, adminName, DateTime.UtcNow + ConsentTimeout, ct);
                await SendAsync(socket, outcome, ct);
                if (outcome != RemoteConsentOutcome.Granted)
                {
                    _logger.LogInformation("Fernwartung: keine Zustimmung am PC ({Outcome}).", outcome);
                    // Der Server beendet die Sitzung; bis sein Schließen ankommt, wird nur gelesen.
                    while (await RemoteProtocol.ReceiveAsync(socket, ct) is not null)
                    {
                    }

                    return;
                }
            }

            CompanionChannel.SetBanner(_paths, adminName);
            try
            {
                await ShareScreenAsync(socket, ct);
            }
            finally
            {
                CompanionChannel.SetBanner(_paths, null);
            }

            _logger.LogInformation("Fernwartung: Sitzung {SessionId} beendet.", sessionId);
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            _logger.LogWarning("Fernwartung: Sitzung {SessionId} abgebrochen: {Reason}", sessionId, ex.Message);
        }
    }

    private static Task SendAsync(WebSocket socket, RemoteConsentOutcome outcome, CancellationToken ct)
        => socket.SendAsync(RemoteProtocol.Encode(RemoteMessageType.ConsentState, new RemoteConsentState { Outcome = outcome }),
            WebSocketMessageType.Binary, true, ct);

    /// <summary>Empfang hier, Aufnahme und Eingabe auf einem eigenen Thread (unter Windows an den Eingabedesktop gebunden).</summary>
    private async Task ShareScreenAsync(WebSocket socket, CancellationToken ct)
    {
        using var inbox = new BlockingCollection<byte[]>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task screen = Task.Factory.StartNew(() => RunScreen(socket, inbox, stop.Token), TaskCreationOptions.LongRunning);
        try
        {
            while (await RemoteProtocol.ReceiveAsync(socket, ct) is { Length: > 0 } message)
            {
                inbox.Add(message);
            }
        }
        finally
        {
            stop.Cancel();
            await screen;
        }
    }

    private void RunScreen(WebSocket socket, BlockingCollection<byte[]> inbox, CancellationToken ct)
    {
        void Send(byte[] message) => socket.SendAsync(message, WebSocketMessageType.Binary, true, ct).GetAwaiter().GetResult();

        try
        {
            using var screen = new RemoteScreen();
            var settings = new RemoteViewSettings();
            RemoteScreenInfo? shown = null;
            byte[]? lastImage = null;
            while (!ct.IsCancellationRequested)
            {
                DateTime due = DateTime.UtcNow.AddMilliseconds(1000.0 / Math.Max(1, settings.MaxFps));
                while (inbox.TryTake(out byte[]? message, Math.Max(0, (int)(due - DateTime.UtcNow).TotalMilliseconds), ct))
                {
                    switch ((RemoteMessageType)message[0])
                    {
                        case RemoteMessageType.MouseInput:
                            screen.Mouse(RemoteProtocol.Decode<RemoteMouseInput>(message)!);
                            break;
                        case RemoteMessageType.KeyInput:
                            screen.Key(RemoteProtocol.Decode<RemoteKeyInput>(message)!);
                            break;
                        case RemoteMessageType.SecureAttention:
                            screen.SecureAttention();
                            break;
                        case RemoteMessageType.ViewSettings:
                            settings = RemoteProtocol.Decode<RemoteViewSettings>(message)!;
                            lastImage = null;
                            break;
                    }
                }

                RemoteScreenInfo info = screen.Refresh(settings.Monitor);
                if (info != shown)
                {
                    if (shown is not null && info.DesktopName != shown.DesktopName)
                    {
                        Send(RemoteProtocol.Encode(RemoteMessageType.DesktopChanged, info.DesktopName));
                    }

                    Send(RemoteProtocol.Encode(RemoteMessageType.ScreenInfo, info));
                    shown = info;
                    lastImage = null;
                }

                // Unverändertes Bild (gleiche JPEG-Bytes) wird nicht erneut gesendet.
                byte[] image = screen.CaptureJpeg(settings.Quality);
                if (lastImage is null || !image.AsSpan().SequenceEqual(lastImage))
                {
                    Send(RemoteProtocol.EncodeTile(0, 0, info.Width, info.Height, image));
                    Send(RemoteProtocol.Encode(RemoteMessageType.FrameEnd));
                    lastImage = image;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fernwartung: Bildschirm oder Eingabe fehlgeschlagen — Sitzung wird getrennt.");
            socket.Abort();
        }
    }
}
