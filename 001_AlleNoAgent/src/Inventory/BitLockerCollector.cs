using System.Management;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Inventory;

/// <summary>
/// Liest den BitLocker-Stand aller verschlüsselbaren Laufwerke über WMI (<c>Win32_EncryptableVolume</c>),
/// samt Schlüsselschutzvorrichtungen und Wiederherstellungskennwörtern. Läuft mit jedem Inventarlauf.
/// Scheitert die Abfrage (kein Admin, kein BitLocker), meldet der Bericht <c>Available = false</c>.
/// </summary>
public sealed class BitLockerCollector
{
    private const string Scope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

    private readonly ILogger<BitLockerCollector> _logger;

    public BitLockerCollector(ILogger<BitLockerCollector> logger)
    {
        _logger = logger;
    }

    public BitLockerReport Collect()
    {
        try
        {
            var volumes = new List<BitLockerVolumeDto>();
            using var searcher = new ManagementObjectSearcher(Scope, "SELECT DeviceID, DriveLetter, VolumeType, ProtectionStatus FROM Win32_EncryptableVolume");
            using var results = searcher.Get();
            foreach (ManagementObject volume in results)
            {
                using (volume)
                {
                    volumes.Add(ReadVolume(volume));
                }
            }

            return new BitLockerReport { CollectedAtUtc = DateTime.UtcNow, Available = true, Volumes = volumes };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "BitLocker-Status nicht lesbar.");
            return new BitLockerReport { CollectedAtUtc = DateTime.UtcNow, Available = false, Error = ex.Message };
        }
    }

    private static BitLockerVolumeDto ReadVolume(ManagementObject volume)
    {
        ManagementBaseObject conversion = Invoke(volume, "GetConversionStatus");
        var protectors = new List<BitLockerKeyProtectorDto>();
        if (Invoke(volume, "GetKeyProtectors")["VolumeKeyProtectorID"] is string[] ids)
        {
            foreach (string id in ids)
            {
                var type = (BitLockerProtectorType)Number(Invoke(volume, "GetKeyProtectorType", id)["KeyProtectorType"]);
                protectors.Add(new BitLockerKeyProtectorDto
                {
                    Id = id,
                    Type = Enum.IsDefined(type) ? type : BitLockerProtectorType.Unknown,
                    RecoveryPassword = type == BitLockerProtectorType.RecoveryPassword
                        ? Invoke(volume, "GetKeyProtectorNumericalPassword", id)["NumericalPassword"] as string
                        : null,
                });
            }
        }

        // WMI zählt VolumeType und ConversionStatus ab 0, die geteilten Enums ab 1 (0 = Unknown).
        int volumeType = Number(volume["VolumeType"]);
        int conversionStatus = Number(conversion["ConversionStatus"]);
        return new BitLockerVolumeDto
        {
            MountPoint = volume["DriveLetter"] as string ?? volume["DeviceID"] as string ?? "",
            VolumeType = volumeType is >= 0 and <= 2 ? (BitLockerVolumeType)(volumeType + 1) : BitLockerVolumeType.Unknown,
            Protection = Number(volume["ProtectionStatus"]) switch { 0 => BitLockerProtection.Off, 1 => BitLockerProtection.On, _ => BitLockerProtection.Unknown },
            Conversion = conversionStatus is >= 0 and <= 5 ? (BitLockerConversion)(conversionStatus + 1) : BitLockerConversion.Unknown,
            EncryptionPercentage = Number(conversion["EncryptionPercentage"]),
            EncryptionMethod = Number(Invoke(volume, "GetEncryptionMethod")["EncryptionMethod"]) switch
            {
                0 => "None",
                1 => "AES-128-Diffuser",
                2 => "AES-256-Diffuser",
                3 => "AES-128",
                4 => "AES-256",
                5 => "Hardware",
                6 => "XTS-AES-128",
                7 => "XTS-AES-256",
                _ => "Unknown",
            },
            IsLocked = Number(Invoke(volume, "GetLockStatus")["LockStatus"]) == 1,
            KeyProtectors = protectors,
        };
    }

    /// <summary>Ruft eine Methode des Laufwerks auf; der einzige Eingabewert ist die Schutzvorrichtungs-ID.</summary>
    private static ManagementBaseObject Invoke(ManagementObject volume, string method, string? keyProtectorId = null)
    {
        // WMI gives no parameter object for methods without input.
        ManagementBaseObject? input = volume.GetMethodParameters(method);
        if (keyProtectorId is not null && input is not null)
        {
            input["VolumeKeyProtectorID"] = keyProtectorId;
        }

        return volume.InvokeMethod(method, input, null);
    }

    private static int Number(object? value) => value is null ? -1 : Convert.ToInt32(value);
}
