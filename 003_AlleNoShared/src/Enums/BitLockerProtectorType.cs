/*
 * Kinds of key protector a BitLocker protector DTO carries; JSON conversion goes through the
 * attribute's converter.
 */
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>Kinds of BitLocker key protectors.</summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<BitLockerProtectorType>))]
public enum BitLockerProtectorType
{
    /// <summary>
    /// Default value of an unset Type.
    /// </summary>
    Unknown = 0,
    Tpm = 1,
    ExternalKey = 2,
    RecoveryPassword = 3,
    TpmAndPin = 4,
    TpmAndStartupKey = 5,
    TpmAndPinAndStartupKey = 6,
    PublicKey = 7,
    Passphrase = 8,
    TpmCertificate = 9,
    AdAccount = 10,
}
