namespace AlleNo.Server.Infrastructure;

/// <summary>Verwendungszweck eines gespeicherten Geheimnisses.</summary>
public enum SecretPurpose
{
    General,
    /// <summary>
    /// Recovery-key secrets get their own purpose, separate from General.
    /// </summary>
    BitLockerRecovery,
}
