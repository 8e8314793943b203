using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlleNo.Server.Infrastructure;

/// <summary>
/// Das selbstsignierte TLS-Zertifikat des Servers. Es liegt im Datenordner und wird beim ersten
/// Start erzeugt; die Agents pinnen seinen Fingerabdruck.
/// </summary>
public sealed class CertificateManager
{
    public CertificateManager(ServerPaths paths)
    {
        if (!File.Exists(paths.CertificatePath))
            File.WriteAllBytes(paths.CertificatePath, CreateSelfSigned().Export(X509ContentType.Pkcs12));
        Certificate = X509CertificateLoader.LoadPkcs12FromFile(paths.CertificatePath, null);
    }

    public X509Certificate2 Certificate { get; }

    /// <summary>SHA-1-Fingerabdruck in Großbuchstaben, wie ihn Windows anzeigt.</summary>
    public string Thumbprint => Certificate.Thumbprint;

    /// <summary>SHA-256 des öffentlichen Schlüssels in der Form, die curl --pinnedpubkey erwartet.</summary>
    public string PublicKeyPin => "sha256//" + Convert.ToBase64String(SHA256.HashData(Certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    private static X509Certificate2 CreateSelfSigned()
    {
        using var key = RSA.Create(2048);
        var host = Dns.GetHostName();
        var request = new CertificateRequest($"CN={host}, O=AlleNo", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-1), now.AddYears(20));
    }
}
