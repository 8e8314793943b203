namespace AlleNo.Server.Data.Entities;

/// <summary>Ein Konto der Verwaltungsoberfläche. Anmeldenamen werden klein geschrieben.</summary>
public class AppUser
{
    public Guid Id { get; set; }
    public string Username { get; set; } = "";
    public string? DisplayName { get; set; }
    public string PasswordHash { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? LastLoginAtUtc { get; set; }
    public int FailedLoginCount { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
}

/// <summary>Ein Anmeldeschlüssel, mit dem sich Agents registrieren.</summary>
public class EnrollmentToken
{
    public Guid Id { get; set; }
    public string? Note { get; set; }
    /// <summary>SHA-256 des Schlüssels.</summary>
    public string TokenHash { get; set; } = "";
    /// <summary>Nur beim Rollout-Schlüssel: der Schlüssel, geschützt durch SecretProtector.</summary>
    public string? ProtectedSecret { get; set; }
    public bool IsRollout { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public DateTime? LastUsedAtUtc { get; set; }
}

/// <summary>Eine Einstellung als Schlüssel/Wert.</summary>
public class Setting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
