using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Auth;

/// <summary>
/// Success is the zero value of this enum.
/// </summary>
public enum LoginResult { Success, InvalidCredentials, LockedOut, NotConfigured }

/// <summary>Ergebnis der Ersteinrichtung; Token und Fingerabdruck werden einmal angezeigt.</summary>
public sealed record SetupCompletionResult(
    bool Success,
    string? Error = null,
    AppUser? CreatedUser = null,
    string? EnrollmentToken = null,
    string? CertThumbprint = null);

/// <summary>Ersteinrichtung und Anmeldung.</summary>
public sealed class SetupService
{
    /// <summary>
    /// CheckPassword counts UTF-16 chars, not grapheme clusters.
    /// </summary>
    public const int MinPasswordLength = 12;

    /// <summary>So viele Fehlversuche in Folge sperren ein Konto für <see cref="LockoutDuration"/>.</summary>
    public const int MaxFailedLogins = 5;

    /// <summary>
    /// After a lockout the counter is back at zero, so it takes another five failures to lock
    /// again.
    /// </summary>
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromSeconds(30);

    private static readonly PasswordHasher<AppUser> Hasher = new();

    private readonly AlleNoDbContext _db;
    private readonly SettingsService _settings;
    private readonly EnrollmentService _enrollment;
    private readonly CertificateManager _certificates;

    public SetupService(AlleNoDbContext db, SettingsService settings, EnrollmentService enrollment, CertificateManager certificates)
    {
        _db = db;
        _settings = settings;
        _enrollment = enrollment;
        _certificates = certificates;
    }

    public static string HashPassword(AppUser user, string password) => Hasher.HashPassword(user, password);

    /// <summary>
    /// SuccessRehashNeeded also counts as a match; only Failed rejects.
    /// </summary>
    public static bool VerifyPassword(AppUser user, string password)
        => Hasher.VerifyHashedPassword(user, user.PasswordHash, password) != PasswordVerificationResult.Failed;

    /// <summary>Anmeldenamen werden ohne Leerraum und klein geschrieben verglichen und gespeichert.</summary>
    internal static string NormalizeUsername(string username) => username.Trim().ToLowerInvariant();

    /// <summary>Der Fehlertext für ein zu kurzes Passwort, sonst null.</summary>
    internal static string? CheckPassword(string password) => password.Length < MinPasswordLength
        ? $"Das Passwort muss mindestens {MinPasswordLength} Zeichen lang sein."
        : null;

    /// <summary>
    /// Setup counts as done once any account exists. DeleteUserAsync never removes the last one.
    /// </summary>
    public Task<bool> IsSetupCompletedAsync() => _db.Users.AnyAsync();

    public async Task<(LoginResult Result, AppUser? User)> VerifyLoginAsync(string username, string password)
    {
        if (!await IsSetupCompletedAsync())
            return (LoginResult.NotConfigured, null);

        var name = NormalizeUsername(username);
        // An unknown name returns InvalidCredentials, the same result as a wrong password, and
        // changes no counter.
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == name);
        if (user is null)
            return (LoginResult.InvalidCredentials, null);

        var now = DateTime.UtcNow;
        // The lock is checked before the password. During a lock even the right password is
        // refused, and failures are not counted.
        if (user.LockedUntilUtc > now)
            return (LoginResult.LockedOut, null);

        if (!VerifyPassword(user, password))
        {
            user.FailedLoginCount++;
            // Example: the fifth wrong password in a row sets LockedUntilUtc to now + 30 s and
            // returns LockedOut.
            var locked = user.FailedLoginCount >= MaxFailedLogins;
            if (locked)
            {
                user.FailedLoginCount = 0;
                user.LockedUntilUtc = now + LockoutDuration;
            }
            await _db.SaveChangesAsync();
            return (locked ? LoginResult.LockedOut : LoginResult.InvalidCredentials, null);
        }

        // A successful login clears both the counter and any expired lock.
        user.FailedLoginCount = 0;
        user.LockedUntilUtc = null;
        user.LastLoginAtUtc = now;
        await _db.SaveChangesAsync();
        return (LoginResult.Success, user);
    }

    public async Task<SetupCompletionResult> CompleteSetupAsync(
        string installationName, string serverUrl, string username, string password, string passwordRepeat)
    {
        // The checks stop at the first error, and nothing is written until all of them pass.
        if (await IsSetupCompletedAsync())
            return new(false, "Die Ersteinrichtung wurde bereits abgeschlossen.");
        if (string.IsNullOrWhiteSpace(installationName))
            return new(false, "Bitte einen Kundennamen angeben.");
        var name = NormalizeUsername(username);
        if (name.Length == 0)
            return new(false, "Bitte einen Benutzernamen angeben.");
        if (CheckPassword(password) is { } error)
            return new(false, error);
        if (password != passwordRepeat)
            return new(false, "Die beiden Passwörter stimmen nicht überein.");

        await _settings.SetAsync(SettingsService.InstallationNameKey, installationName.Trim());
        await _settings.SetAsync(SettingsService.ServerUrlKey, serverUrl.Trim());

        var user = new AppUser { Username = name, CreatedAtUtc = DateTime.UtcNow };
        // The hasher takes the user instance, so the hash is set after construction.
        user.PasswordHash = HashPassword(user, password);
        _db.Users.Add(user);
        await _db.SaveChangesAsync();

        // The secret goes only into the result; the first tuple item is discarded.
        var (_, secret) = await _enrollment.CreateEnrollmentTokenAsync("Ersteinrichtung");
        return new(true, CreatedUser: user, EnrollmentToken: secret, CertThumbprint: _certificates.Thumbprint);
    }
}
