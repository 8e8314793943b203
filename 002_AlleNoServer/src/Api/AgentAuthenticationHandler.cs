using System.Security.Claims;
using System.Text.Encodings.Web;
using AlleNo.Server.Data;
using AlleNo.Server.Services;
using AlleNo.Shared;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace AlleNo.Server.Api;

/// <summary>
/// Anmeldung der Agents: <c>Authorization: AlleNoAgent &lt;API-Token&gt;</c>. Das Gerät wird über
/// den Hash seines Tokens gefunden; ein stillgelegter PC hat keinen Hash mehr.
/// </summary>
public sealed class AgentAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, AlleNoDbContext db)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        var prefix = AgentAuthScheme.Scheme + " ";
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();

        var hash = EnrollmentService.HashToken(header[prefix.Length..].Trim());
        var deviceId = await db.Devices.Where(d => d.ApiTokenHash == hash).Select(d => (Guid?)d.Id).FirstOrDefaultAsync();
        if (deviceId is null)
            return AuthenticateResult.Fail("Unbekanntes Agent-Token.");

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, deviceId.Value.ToString())], Scheme.Name);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name));
    }
}
