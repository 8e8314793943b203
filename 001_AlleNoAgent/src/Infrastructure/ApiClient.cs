using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AlleNo.Shared.Dtos;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Infrastructure;

/// <summary>
/// Typed HTTP client for the agent->server API. Centralises bearer-token
/// handling.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient http;
    private readonly ILogger<ApiClient> logger;
    private readonly Uri baseUrl;

    public ApiClient(HttpClient http, ILogger<ApiClient> logger, Uri baseUrl, string? agentToken = null)
    {
        this.http = http;
        this.logger = logger;
        this.baseUrl = baseUrl;
        // Sets the header on the shared client, so every request through it carries the token,
        // enrollment included. A null or empty token leaves whatever header the client already
        // had.
        if (!string.IsNullOrEmpty(agentToken))
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AgentAuthScheme.Scheme, agentToken);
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
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "api/v1/agents/enroll"))
        {
            Content = JsonContent.Create(body, options: JsonDefaults.Web)
        };

        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            logger.LogWarning("Enroll connect failed: {Error}", ex.Message);
            return new EnrollApiResult(EnrollApiOutcome.NetworkTransient, null);
        }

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
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, "api/v1/devices/checkin"))
        {
            Content = JsonContent.Create(body, options: JsonDefaults.Web)
        };

        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransient(ex))
        {
            logger.LogWarning("Check-in connect failed: {Error}", ex.Message);
            // Check-in reports connection failures as Transient, the same outcome as 5xx.
            return new CheckinApiResult(CheckinApiOutcome.Transient, null);
        }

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
