using AlleNo.Shared.Enums;

namespace AlleNo.Shared.Dtos;

/// <summary>One BitLocker-managed volume.</summary>
public sealed record BitLockerVolumeDto
{
    /// <summary>Mount point / drive letter, e.g. "C:".</summary>
    public string MountPoint { get; init; } = "";

    /// <summary>
    /// Each status enum defaults to Unknown (0) when the value was never set.
    /// </summary>
    public BitLockerVolumeType VolumeType { get; init; }

    public BitLockerProtection Protection { get; init; }

    /// <summary>
    /// Read together with EncryptionPercentage; the percentage carries no progress meaning in the
    /// Fully or Unknown states.
    /// </summary>
    public BitLockerConversion Conversion { get; init; }

    /// <summary>0–100; meaningful only while Conversion is an encryption/decryption
    /// in-progress/paused state.</summary>
    public int EncryptionPercentage { get; init; }

    /// <summary>The encryption method reported for the volume (e.g. "XTS-AES-256").</summary>
    public string EncryptionMethod { get; init; } = "";

    public bool IsLocked { get; init; }

    /// <summary>
    /// Empty by default rather than null, so a volume without protectors still enumerates.
    /// </summary>
    public IReadOnlyList<BitLockerKeyProtectorDto> KeyProtectors { get; init; }
        = Array.Empty<BitLockerKeyProtectorDto>();
}
