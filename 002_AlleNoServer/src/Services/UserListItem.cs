namespace AlleNo.Server.Services;

/// <summary>Ein Konto in der Benutzerliste der Einstellungen.</summary>
public sealed record UserListItem(Guid Id, string Username, string? DisplayName, DateTime CreatedAtUtc, DateTime? LastLoginAtUtc);
