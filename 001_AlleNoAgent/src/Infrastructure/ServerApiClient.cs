using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AlleNo.Shared.Dtos;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Infrastructure;

/// <summary>
/// Typed HTTP client for the agent->server API. Centralises bearer-token
/// handling, reads server URL and token fresh for every request and pins the
/// server certificate to the configured thumbprint.
/// </summary>
public sealed class ServerApiClient : IServerApiClient, IDisposable
{
    private readonly HttpClient http;
    private readonly ConfigProvider config;
    private readonly TokenStore tokens;
    private readonly ILogger<ServerApiClient> logger;

    public ServerApiClient(ConfigProvider config, TokenStore tokens, ILogger<ServerApiClient> logger)
        : this(config, tokens, logger, null)
    {
    }

    /// <summary>A given handler (tests: the in-process server) replaces the pinning socket handler.</summary>
    internal ServerApiClient(ConfigProvider config, TokenStore tokens, ILogger<ServerApiClient> logger, HttpMessageHandler? handler)
    {
        this.config = config;
        this.tokens = tokens;
        this.logger = logger;
        http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => IsPinnedServerCertificate(certificate) },
        });
    }

    /// <summary>
    /// Single enrollment attempt against POST /api/v1/agents/enroll. Returns a
    /// typed <see cref="EnrollApiResult"/> so the caller can distinguish
    /// transient network failures (worth scheduling a service-native retry) from
    /// permanent rejections (banned, server-side decryption failed, malformed).
    /// </summary>
    public async Task<EnrollApiResult> TryEnrollOnceAsync(EnrollRequest body, CancellationToken ct)
    {
        // The relative path resolves against baseUrl's last slash, so a base path "/srv/" gives
        // "/srv/api/v1/agents/enroll", while "/srv" gives "/api/v1/agents/enroll".
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl(), ApiRoutes.Enroll))
        {
            Content = JsonContent.Create(body, options: JsonDefaults.Web)
        };

        HttpResponseMessage resp;
        try
        {
            resp = await SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            logger.LogWarning("Enroll connect failed: {Error}", ex.Message);
            return new EnrollApiResult(EnrollApiOutcome.NetworkTransient, null);
        }

        // Disposed on every path below, also when an error reply's body is never read.
        using var _ = resp;
        if (resp.IsSuccessStatusCode)
        {
            // Sits outside the try, so a malformed body throws to the caller instead of becoming
            // an outcome.
            var payload = await resp.Content.ReadFromJsonAsync<EnrollResponse>(JsonDefaults.Web, ct).ConfigureAwait(false);
            // A literal JSON null body deserialises to null and is treated as a rejection, not a
            // retry.
            if (payload is null)
                return new EnrollApiResult(EnrollApiOutcome.Permanent, null);
            return new EnrollApiResult(EnrollApiOutcome.Success, payload);
        }

        // 408/429/5xx are worth retrying on the service-native schedule.
        // Everything else (4xx, banned, decrypt error) is permanent.
        var status = (int)resp.StatusCode;
        var isTransientStatus = status is 408 or 429 or >= 500;
        logger.LogWarning("Enroll rejected: {Status}", status);
        return new EnrollApiResult(isTransientStatus ? EnrollApiOutcome.Transient : EnrollApiOutcome.Permanent, null);
    }

    /// <summary>
    /// Single POST /api/v1/devices/checkin attempt. Returns a typed
    /// <see cref="CheckinApiResult"/> so the caller can distinguish a transient
    /// 5xx/network failure (retry) from a 401 that means our token is gone
    /// (re-enroll).
    /// </summary>
    public async Task<CheckinApiResult> TryCheckinOnceAsync(CheckinRequest body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl(), ApiRoutes.Checkin))
        {
            Content = JsonContent.Create(body, options: JsonDefaults.Web)
        };

        HttpResponseMessage resp;
        try
        {
            resp = await SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            logger.LogWarning("Check-in connect failed: {Error}", ex.Message);
            // Check-in reports connection failures as Transient, the same outcome as 5xx.
            return new CheckinApiResult(CheckinApiOutcome.Transient, null);
        }

        // Disposed on every path below, also when an error reply's body is never read.
        using var _ = resp;
        if (resp.IsSuccessStatusCode)
        {
            var payload = await resp.Content.ReadFromJsonAsync<CheckinResponse>(JsonDefaults.Web, ct).ConfigureAwait(false);
            // Success may carry a null Response when the body is JSON null, so callers must check
            // it.
            return new CheckinApiResult(CheckinApiOutcome.Success, payload);
        }

        var status = (int)resp.StatusCode;
        // Tested before the fallback so a rejected token is not lumped in with other permanent 4xx
        // errors.
        if (status == (int)HttpStatusCode.Unauthorized)
        {
            logger.LogWarning("Check-in rejected: 401 - token no longer recognised");
            return new CheckinApiResult(CheckinApiOutcome.Unauthorized, null);
        }
        var isTransientStatus = status is 408 or 429 or >= 500;
        logger.LogWarning("Check-in failed: {Status}", status);
        return new CheckinApiResult(isTransientStatus ? CheckinApiOutcome.Transient : CheckinApiOutcome.Permanent, null);
    }

    /// <summary>Writes the package file to destinationPath and reports (downloaded, total). Connection errors throw.</summary>
    public async Task<DownloadApiOutcome> DownloadPackageAsync(Guid packageVersionId, string destinationPath, long expectedSizeBytes,
        Func<long, long, Task>? progress, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUrl(), ApiRoutes.PackageDownload(packageVersionId)));
        using HttpResponseMessage resp = await SendAsync(req, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        switch (resp.StatusCode)
        {
            case HttpStatusCode.Forbidden: return DownloadApiOutcome.Forbidden;
            case HttpStatusCode.NotFound: return DownloadApiOutcome.NotFound;
            case HttpStatusCode.Unauthorized: return DownloadApiOutcome.Unauthorized;
        }

        resp.EnsureSuccessStatusCode();
        long total = resp.Content.Headers.ContentLength ?? expectedSizeBytes;
        await using Stream source = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using FileStream target = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        byte[] buffer = new byte[81920];
        long downloaded = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            downloaded += read;
            if (progress is not null)
                await progress(downloaded, total).ConfigureAwait(false);
        }

        return DownloadApiOutcome.Downloaded;
    }

    /// <summary>The agent MSI the server ships (GET downloads/agent.msi, no sign-in needed). False = not served; connection errors throw.</summary>
    public async Task<bool> DownloadAgentMsiAsync(string destinationPath, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseUrl(), "downloads/agent.msi"));
        using HttpResponseMessage resp = await SendAsync(req, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            logger.LogWarning("Agent-MSI nicht geladen: {Status}", (int)resp.StatusCode);
            return false;
        }

        await using FileStream target = new(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await resp.Content.CopyToAsync(target, ct).ConfigureAwait(false);
        return true;
    }

    public Task<bool> UploadInventoryAsync(InventoryReport report, CancellationToken ct) => PostAcceptedAsync(ApiRoutes.Inventory, report, ct);

    public Task<bool> UploadWindowsUpdateAsync(WindowsUpdateReport report, CancellationToken ct) => PostAcceptedAsync(ApiRoutes.WindowsUpdates, report, ct);

    public Task<bool> UploadBitLockerAsync(BitLockerReport report, CancellationToken ct) => PostAcceptedAsync(ApiRoutes.BitLocker, report, ct);

    /// <summary>
    /// 200 Ok, 409 Cancelled, 404 NotFound, 401 Unauthorized. Any other answer and connection errors
    /// throw, so the caller keeps the report for later.
    /// </summary>
    public async Task<JobApiOutcome> ReportJobStatusAsync(Guid jobId, JobStatusReport report, CancellationToken ct)
    {
        using HttpResponseMessage resp = await PostAsync(ApiRoutes.JobStatus(jobId), report, ct).ConfigureAwait(false);
        return resp.StatusCode switch
        {
            HttpStatusCode.Conflict => JobApiOutcome.Cancelled,
            HttpStatusCode.NotFound => JobApiOutcome.NotFound,
            HttpStatusCode.Unauthorized => JobApiOutcome.Unauthorized,
            _ when resp.IsSuccessStatusCode => JobApiOutcome.Ok,
            _ => throw new HttpRequestException($"Statusmeldung vom Server abgelehnt: {(int)resp.StatusCode}", null, resp.StatusCode),
        };
    }

    /// <summary>Best effort: the caller bounds the time and ignores failures.</summary>
    public Task<bool> UnenrollAsync(CancellationToken ct) => PostAcceptedAsync<object?>(ApiRoutes.Unenroll, null, ct);

    /// <summary>
    /// Tritt einer Fernwartungs-Sitzung am Relais bei: das API-Token wie bei jedem Aufruf, das
    /// Beitritts-Geheimnis aus dem Check-in in der Kopfzeile <see cref="RemoteProtocol.SecretHeader"/>.
    /// </summary>
    public async Task<WebSocket> ConnectRemoteAsync(Guid sessionId, string secret, CancellationToken ct)
    {
        var uri = new UriBuilder(new Uri(BaseUrl(), ApiRoutes.RemoteAgent(sessionId)));
        uri.Scheme = uri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
        var socket = new ClientWebSocket();
        socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, _) => IsPinnedServerCertificate(certificate);
        socket.Options.SetRequestHeader("Authorization", $"{AgentAuthScheme.Scheme} {tokens.GetApiToken()}");
        socket.Options.SetRequestHeader(RemoteProtocol.SecretHeader, secret);
        try
        {
            await socket.ConnectAsync(uri.Uri, ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public void Dispose() => http.Dispose();

    private async Task<bool> PostAcceptedAsync<T>(string route, T body, CancellationToken ct)
    {
        using HttpResponseMessage resp = await PostAsync(route, body, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            logger.LogWarning("{Route} abgelehnt: {Status}", route, (int)resp.StatusCode);
        return resp.IsSuccessStatusCode;
    }

    private async Task<HttpResponseMessage> PostAsync<T>(string route, T body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl(), route))
        {
            Content = body is null ? null : JsonContent.Create(body, options: JsonDefaults.Web)
        };
        return await SendAsync(req, ct).ConfigureAwait(false);
    }

    /// <summary>Adds the stored API token, if any; before enrolment there is none.</summary>
    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        if (tokens.GetApiToken() is { } token)
            req.Headers.Authorization = new AuthenticationHeaderValue(AgentAuthScheme.Scheme, token);
        return http.SendAsync(req, completion, ct);
    }

    /// <summary>Plain http only with the AllowHttp opt-in.</summary>
    private Uri BaseUrl()
    {
        string url = config.GetServerUrl() ?? throw new InvalidOperationException("Keine Server-Adresse konfiguriert (ServerUrl).");
        var uri = new Uri(url);
        if (uri.Scheme == Uri.UriSchemeHttp && !config.GetAllowHttp())
            throw new InvalidOperationException("Unverschlüsseltes HTTP ist nicht freigegeben (AllowHttp).");
        return uri;
    }

    /// <summary>
    /// The first certificate seen is stored as the pin; from then on only a certificate with that
    /// SHA-1 thumbprint is accepted (chain and name do not matter: the server's certificate is
    /// self-signed).
    /// </summary>
    private bool IsPinnedServerCertificate(X509Certificate? certificate)
    {
        if (certificate is null)
            return false;
        string actual = certificate.GetCertHashString();
        string? pinned = config.GetServerCertThumbprint();
        if (string.IsNullOrWhiteSpace(pinned))
        {
            config.SetServerCertThumbprint(actual);
            logger.LogInformation("Server-Zertifikat beim ersten Kontakt übernommen: {Thumbprint}", actual);
            return true;
        }

        if (string.Equals(pinned, actual, StringComparison.OrdinalIgnoreCase))
            return true;
        logger.LogError("Server-Zertifikat {Actual} passt nicht zum hinterlegten {Pinned} — Verbindung abgelehnt.", actual, pinned);
        return false;
    }

    /// <summary>
    /// Covers caller cancellation too: a cancelled ct surfaces as TaskCanceledException and is
    /// returned as a transient result rather than thrown. Any other exception type propagates to
    /// the caller.
    /// </summary>
    private static bool IsTransient(Exception ex)
        => ex is HttpRequestException or TaskCanceledException or TimeoutException or IOException;
}

/// <summary>
/// Outcome of a single enrollment HTTP attempt.
/// </summary>
public enum EnrollApiOutcome
{
    Success,
    NetworkTransient,   // socket / DNS / TLS / connect-timeout
    Transient,          // 408 / 429 / 5xx
    Permanent           // 4xx other than 408/429, null payload
}

/// <summary>
/// One enrollment attempt's outcome plus any parsed response body.
/// </summary>
public sealed record EnrollApiResult(EnrollApiOutcome Outcome, EnrollResponse? Response);

/// <summary>
/// Outcome of a single check-in HTTP attempt. Distinct from
/// <see cref="EnrollApiOutcome"/> because 401 means something different for a
/// device already holding a token (re-enroll) vs an unauthenticated enrollment.
/// </summary>
public enum CheckinApiOutcome
{
    Success,
    NetworkTransient,   // socket / DNS / TLS / connect-timeout
    Transient,          // 408 / 429 / 5xx
    Permanent,          // 4xx other than 401/408/429
    Unauthorized        // 401 - stored token rejected
}

/// <summary>
/// One check-in attempt's outcome plus any parsed response body.
/// </summary>
public sealed record CheckinApiResult(CheckinApiOutcome Outcome, CheckinResponse? Response);
