using AlleNo.Shared.Enums;

namespace AlleNo.Shared.Dtos;

/// <summary>A BitLocker recovery/unlock protector attached to a <see cref="BitLockerVolumeDto"/>.</summary>
public sealed class BitLockerKeyProtectorDto
{
    public string Id { get; init; } = "";

    public BitLockerProtectorType Type { get; init; }

    /// <summary>48-digit recovery password, when one was retrieved.</summary>
    public string? RecoveryPassword { get; init; }

    /// <summary>
    /// Shows only type and id, so logging a protector never prints its RecoveryPassword.
    /// </summary>
    public override string ToString() => $"{Type} {Id}";
}
