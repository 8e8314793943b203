/*
 * Status enums for a BitLocker volume DTO, each converted to and from JSON through its attribute's
 * converter, with Unknown as the zero default.
 */
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

[JsonConverter(typeof(TolerantJsonStringEnumConverter<BitLockerVolumeType>))]
public enum BitLockerVolumeType
{
    Unknown = 0,
    OperatingSystem = 1,
    FixedData = 2,
    Removable = 3,
}

[JsonConverter(typeof(TolerantJsonStringEnumConverter<BitLockerProtection>))]
public enum BitLockerProtection
{
    Unknown = 0,
    Off = 1,
    On = 2,
}

[JsonConverter(typeof(TolerantJsonStringEnumConverter<BitLockerConversion>))]
public enum BitLockerConversion
{
    Unknown = 0,
    FullyDecrypted = 1,
    FullyEncrypted = 2,
    /// <summary>
    /// Values 3 to 6 give in-progress and paused states for each direction.
    /// </summary>
    EncryptionInProgress = 3,
    DecryptionInProgress = 4,
    EncryptionPaused = 5,
    DecryptionPaused = 6,
}
