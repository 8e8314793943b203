using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Auth;

/// <summary>
/// Benutzerkonten der Verwaltungsoberfläche. Ändernde Methoden liefern einen Fehlertext oder null.
/// </summary>
public sealed class UserService
{
    private readonly AlleNoDbContext _db;

    public UserService(AlleNoDbContext db) => _db = db;

    public async Task<IReadOnlyList<UserListItem>> GetUsersAsync()
        => await _db.Users.OrderBy(u => u.Username)
            .Select(u => new UserListItem(u.Id, u.Username, u.DisplayName, u.CreatedAtUtc, u.LastLoginAtUtc))
            .ToListAsync();

    /// <summary>
    /// The current password is verified before the new one is checked, so a wrong current password
    /// is reported first.
    /// </summary>
    public async Task<string?> ChangeOwnPasswordAsync(string username, string currentPassword, string newPassword)
    {
        var name = SetupService.NormalizeUsername(username);
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Username == name);
        if (user is null)
            return "Das Konto wurde nicht gefunden.";
        if (!SetupService.VerifyPassword(user, currentPassword))
            return "Das aktuelle Passwort ist falsch.";
        if (SetupService.CheckPassword(newPassword) is { } error)
            return error;
        user.PasswordHash = SetupService.HashPassword(user, newPassword);
        await _db.SaveChangesAsync();
        return null;
    }

    public async Task<string?> CreateUserAsync(string username, string? displayName, string password)
    {
        var name = SetupService.NormalizeUsername(username);
        // Runs on the normalized name. char.IsLetterOrDigit accepts Unicode letters, so "müller"
        // passes.
        if (name.Length == 0 || !name.All(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_'))
            return "Der Anmeldename darf nur Buchstaben, Ziffern und . - _ enthalten.";
        // Duplicates are found on the normalized name, so "Admin" and "admin" collide.
        if (await _db.Users.AnyAsync(u => u.Username == name))
            return $"Den Anmeldenamen „{name}“ gibt es bereits.";
        if (SetupService.CheckPassword(password) is { } error)
            return error;
        var user = new AppUser
        {
            Username = name,
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
            CreatedAtUtc = DateTime.UtcNow,
        };
        user.PasswordHash = SetupService.HashPassword(user, password);
        _db.Users.Add(user);
        await _db.SaveChangesAsync();
        return null;
    }

    /// <summary>
    /// Unlike ChangeOwnPasswordAsync, this needs no current password.
    /// </summary>
    public async Task<string?> ResetPasswordAsync(Guid userId, string newPassword)
    {
        var user = await _db.Users.FindAsync(userId);
        if (user is null)
            return "Das Konto wurde nicht gefunden.";
        if (SetupService.CheckPassword(newPassword) is { } error)
            return error;
        user.PasswordHash = SetupService.HashPassword(user, newPassword);
        await _db.SaveChangesAsync();
        return null;
    }

    public async Task<string?> DeleteUserAsync(Guid userId, string currentUsername)
    {
        var user = await _db.Users.FindAsync(userId);
        if (user is null)
            return "Das Konto wurde nicht gefunden.";
        // currentUsername is normalized the same way as stored names before the comparison.
        if (user.Username == SetupService.NormalizeUsername(currentUsername))
            return "Das eigene Konto kann nicht gelöscht werden.";
        // At least one account always remains, so IsSetupCompletedAsync stays true.
        if (await _db.Users.CountAsync() <= 1)
            return "Das letzte Konto kann nicht gelöscht werden.";
        _db.Users.Remove(user);
        await _db.SaveChangesAsync();
        return null;
    }
}
