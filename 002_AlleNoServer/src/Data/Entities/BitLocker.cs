namespace AlleNo.Server.Data.Entities;

/// <summary>Zusammenfassung des letzten BitLocker-Berichts eines Geräts.</summary>
public class BitLockerStatus
{
    /// <summary>
    /// Primary key as configured in AlleNoDbContext, so there is one row per device.
    /// </summary>
    public Guid DeviceId { get; set; }
    public DateTime ReportedAtUtc { get; set; }
    public bool Available { get; set; }
    public string? Error { get; set; }
    public BitLockerState SystemDriveState { get; set; }
    public int SystemDrivePercent { get; set; }
    public string? Summary { get; set; }
    public int VolumeCount { get; set; }
    public int ProtectedVolumeCount { get; set; }
}

/// <summary>Ein Laufwerk laut letztem Bericht.</summary>
public class BitLockerVolume
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public string? MountPoint { get; set; }
    public BitLockerVolumeType VolumeType { get; set; }
    public BitLockerProtection Protection { get; set; }
    public BitLockerConversion Conversion { get; set; }
    public int EncryptionPercentage { get; set; }
    public string? EncryptionMethod { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>BitLockerProtectorType-Namen, kommagetrennt.</summary>
    public string ProtectorTypesCsv { get; set; } = "";
}

/// <summary>Ein Wiederherstellungsschlüssel, verschlüsselt gespeichert.</summary>
public class BitLockerRecoveryKey
{
    public Guid Id { get; set; }
    public Guid DeviceId { get; set; }
    public Device? Device { get; set; }
    public string KeyProtectorId { get; set; } = "";
    public string? MountPoint { get; set; }
    public string ProtectedRecoveryPassword { get; set; } = "";
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime? RemovedAtUtc { get; set; }
}

/// <summary>Protokoll: wer wann einen Wiederherstellungsschlüssel angesehen hat.</summary>
public class BitLockerKeyAccessLog
{
    public Guid Id { get; set; }
    public Guid RecoveryKeyId { get; set; }
    public Guid DeviceId { get; set; }
    /// <summary>
    /// The snapshot fields are plain copies without navigations, so reading an entry needs no join
    /// to the key or device row.
    /// </summary>
    public string HostnameSnapshot { get; set; } = "";
    public string KeyIdSnapshot { get; set; } = "";
    public string? MountPointSnapshot { get; set; }
    public string UserName { get; set; } = "";
    public BitLockerKeyAccess Action { get; set; }
    public DateTime AccessedAtUtc { get; set; }
}
