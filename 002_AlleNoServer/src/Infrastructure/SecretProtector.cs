using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;

namespace AlleNo.Server.Infrastructure;

/// <summary>
/// Verschlüsselt gespeicherte Geheimnisse (Passwörter, Wiederherstellungsschlüssel) mit dem
/// Data-Protection-Schlüsselbund im Datenordner. Der Schlüsselbund gehört nicht zur Sicherung,
/// die Geheimnisse sind also an diese Installation gebunden.
/// </summary>
public sealed class SecretProtector
{
    private readonly IDataProtectionProvider _provider;

    public SecretProtector(IDataProtectionProvider provider) => _provider = provider;

    private IDataProtector For(SecretPurpose purpose) => _provider.CreateProtector("AlleNo.Secrets." + purpose);

    public string? Protect(string? plain, SecretPurpose purpose = SecretPurpose.General)
        => plain is null ? null : For(purpose).Protect(plain);

    /// <summary>Null, wenn der Text fehlt oder sich nicht entschlüsseln lässt.</summary>
    public string? Unprotect(string? cipher, SecretPurpose purpose = SecretPurpose.General)
    {
        if (string.IsNullOrEmpty(cipher))
            return null;
        try
        {
            return For(purpose).Unprotect(cipher);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public bool CanUnprotect(string? cipher, SecretPurpose purpose) => Unprotect(cipher, purpose) is not null;
}
