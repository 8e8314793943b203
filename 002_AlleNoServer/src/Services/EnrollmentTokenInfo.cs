namespace AlleNo.Server.Services;

/// <summary>UI-freundliche Sicht auf einen Enrollment-Token. Klartext wird NICHT angezeigt — nur Metadaten, Note und revocation.</summary>
public sealed record EnrollmentTokenInfo(
    Guid Id,
    string Note,
    DateTime CreatedAtUtc,
    DateTime? RevokedAtUtc)
{
    /// <summary>
    /// Active only while unrevoked; any RevokedAtUtc value, even a future one, deactivates.
    /// </summary>
    public bool IsActive => RevokedAtUtc is null;
}
