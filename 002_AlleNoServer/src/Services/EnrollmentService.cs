using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Shared.Dtos;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Anmeldeschlüssel, mit denen sich neue PCs registrieren. Gespeichert wird nur ein Hash; der
/// Rollout-Schlüssel, der in jeden Installer-Download eingebettet wird, zusätzlich geschützt
/// durch <see cref="SecretProtector"/>.
/// </summary>
public sealed class EnrollmentService
{
    private readonly AlleNoDbContext _db;
    private readonly SecretProtector _secrets;
    private readonly SettingsService _settings;
    private readonly UiEventService _events;
    private readonly ILogger<EnrollmentService> _logger;

    public EnrollmentService(AlleNoDbContext db, SecretProtector secrets, SettingsService settings, UiEventService events, ILogger<EnrollmentService> logger)
    {
        _db = db;
        _secrets = secrets;
        _settings = settings;
        _events = events;
        _logger = logger;
    }

    /// <summary>
    /// Meldet einen PC mit einem gültigen Anmeldeschlüssel an. Ein neuer PC wartet auf Freigabe,
    /// sofern sie verlangt wird; ein bekannter PC (gleiche Machine-UUID) bekommt ein neues Token
    /// erst, nachdem die Neu-Anmeldung bestätigt wurde; ein stillgelegter PC gar keines.
    /// </summary>
    public async Task<EnrollmentResult> EnrollAsync(EnrollRequest request, string? peerAddress)
    {
        // Keys are looked up by hash, and revoked keys never match, so an unknown key is rejected
        // before any PC lookup.
        var hash = HashToken(request.EnrollmentToken);
        var token = await _db.EnrollmentTokens.FirstOrDefaultAsync(t => t.TokenHash == hash && t.RevokedAtUtc == null);
        if (token is null)
            return new EnrollmentResult(EnrollOutcome.InvalidToken);

        var now = DateTime.UtcNow;
        var device = await _db.Devices.FirstOrDefaultAsync(d => d.MachineUuid == request.MachineUuid);
        if (device is not null)
        {
            if (device.Status == DeviceStatus.Retired)
                return new EnrollmentResult(EnrollOutcome.Retired);
            // Re-enrollment of a known PC: the first request stamps the time and notifies once,
            // and repeats just get the waiting answer. After approval the flags are cleared, so
            // the next re-enrollment needs a new approval.
            if (device.ReEnrollApprovedAtUtc is null)
            {
                if (device.ReEnrollRequestedAtUtc is null)
                {
                    var threshold = await _settings.GetOfflineThresholdSecondsAsync();
                    device.ReEnrollRequestedAtUtc = now;
                    // Example: with a threshold of 180 s and a last contact 100 s ago this is
                    // true. A PC never seen gives false.
                    device.ReEnrollWasOnline = device.LastSeenUtc is { } seen && (now - seen).TotalSeconds < threshold;
                    await _db.SaveChangesAsync();
                    _events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, device.Id));
                    _logger.LogInformation("PC {Hostname} ({DeviceId}) bittet um Neu-Anmeldung.", device.Hostname, device.Id);
                }
                return new EnrollmentResult(EnrollOutcome.AwaitingReEnrollApproval);
            }
            device.ReEnrollRequestedAtUtc = null;
            device.ReEnrollApprovedAtUtc = null;
            device.ReEnrollWasOnline = false;
        }
        else
        {
            device = new Device
            {
                MachineUuid = request.MachineUuid,
                EnrolledAtUtc = now,
                Status = await _settings.GetRequireDeviceApprovalAsync() ? DeviceStatus.PendingApproval : DeviceStatus.Active,
            };
            _db.Devices.Add(device);
        }

        var apiToken = NewSecret();
        // Only the hash of the new token is stored, and it replaces the previous one.
        device.ApiTokenHash = HashToken(apiToken);
        device.Hostname = request.Hostname;
        // A missing serial number keeps the stored one.
        device.SerialNumber = request.SerialNumber ?? device.SerialNumber;
        device.OsName = request.OsName;
        device.OsVersion = request.OsVersion;
        device.AgentVersion = request.AgentVersion;
        device.IpAddress = peerAddress;
        device.LastSeenUtc = now;
        // A used key no longer counts as unused for RevokeUnusedTokensAsync.
        token.LastUsedAtUtc = now;
        await _db.SaveChangesAsync();
        _events.Publish(new UiEvent(UiEventType.DeviceStatusChanged, device.Id));
        _logger.LogInformation("PC {Hostname} ({DeviceId}) angemeldet, Status {Status}.", device.Hostname, device.Id, device.Status);
        return new EnrollmentResult(EnrollOutcome.Success, new EnrollResponse { DeviceId = device.Id, ApiToken = apiToken });
    }

    /// <summary>SHA-256 eines Schlüssels oder API-Tokens als Hex in Kleinbuchstaben.</summary>
    public static string HashToken(string token)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Ein neuer zufälliger Schlüssel (256 Bit, URL-sicheres Base64).</summary>
    public static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Newest first, revoked keys included.
    /// </summary>
    public async Task<IReadOnlyList<EnrollmentTokenInfo>> GetEnrollmentTokensAsync()
        => (await _db.EnrollmentTokens.OrderByDescending(t => t.CreatedAtUtc).ToListAsync())
            .Select(ToInfo).ToList();

    public async Task<(EnrollmentTokenInfo Token, string Secret)> CreateEnrollmentTokenAsync(string? note)
    {
        // A blank or whitespace note is stored as null.
        var (token, secret) = NewToken(string.IsNullOrWhiteSpace(note) ? null : note.Trim(), rollout: false);
        await _db.SaveChangesAsync();
        return (ToInfo(token), secret);
    }

    public async Task<bool> RevokeEnrollmentTokenAsync(Guid id)
    {
        var token = await _db.EnrollmentTokens.FindAsync(id);
        // False for an unknown or already revoked key, so a second revoke keeps the first time.
        if (token is null || token.RevokedAtUtc is not null)
            return false;
        token.RevokedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return true;
    }

    /// <summary>Widerruft alle aktiven Zusatzschlüssel, mit denen sich nie ein PC angemeldet hat.</summary>
    public async Task<int> RevokeUnusedTokensAsync()
    {
        // The rollout key is never revoked here, even if unused.
        var unused = await _db.EnrollmentTokens
            .Where(t => t.RevokedAtUtc == null && !t.IsRollout && t.LastUsedAtUtc == null)
            .ToListAsync();
        foreach (var token in unused)
            token.RevokedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return unused.Count;
    }

    /// <summary>
    /// Widerruft den Rollout-Schlüssel; der nächste Download legt einen neuen an.
    /// </summary>
    public async Task RotateRolloutTokenAsync()
    {
        // Every active rollout key is revoked in case more than one exists.
        foreach (var token in await _db.EnrollmentTokens.Where(t => t.IsRollout && t.RevokedAtUtc == null).ToListAsync())
            token.RevokedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
    }

    /// <summary>Der Klartext des aktiven Rollout-Schlüssels; fehlt er, wird er angelegt.</summary>
    public async Task<string> GetOrCreateRolloutSecretAsync()
    {
        var current = await _db.EnrollmentTokens
            .Where(t => t.IsRollout && t.RevokedAtUtc == null)
            .OrderByDescending(t => t.CreatedAtUtc)
            .FirstOrDefaultAsync();
        // The newest active rollout key is reused only if its plaintext comes back. Otherwise it
        // is revoked and replaced, because the installer must embed a plaintext key.
        var secret = _secrets.Unprotect(current?.ProtectedSecret);
        if (secret is not null)
            return secret;
        if (current is not null)
            current.RevokedAtUtc = DateTime.UtcNow;
        (_, secret) = NewToken("Rollout (Installer-Download)", rollout: true);
        await _db.SaveChangesAsync();
        return secret;
    }

    /// <summary>
    /// The token is only added to the context and the caller saves. Only rollout keys keep a
    /// protected plaintext; other keys exist in clear only in the return value.
    /// </summary>
    private (EnrollmentToken Token, string Secret) NewToken(string? note, bool rollout)
    {
        var secret = NewSecret();
        var token = new EnrollmentToken
        {
            Note = note,
            TokenHash = HashToken(secret),
            ProtectedSecret = rollout ? _secrets.Protect(secret) : null,
            IsRollout = rollout,
            CreatedAtUtc = DateTime.UtcNow,
        };
        _db.EnrollmentTokens.Add(token);
        return (token, secret);
    }

    private static EnrollmentTokenInfo ToInfo(EnrollmentToken t) => new(t.Id, t.Note!, t.CreatedAtUtc, t.RevokedAtUtc);
}
