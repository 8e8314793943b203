namespace AlleNo.Server.Messaging;

/// <summary>
/// Die SMTP-Angaben des Einstellungsformulars. Ein leeres <c>NewPassword</c> lässt das gespeicherte
/// Passwort unverändert; <c>ClearPassword</c> löscht es.
/// </summary>
public sealed record SmtpFormInput(
    bool Enabled, string? Host, int Port, SmtpEncryption Encryption, string? User, string? NewPassword,
    bool ClearPassword, string? From, string? To, int DigestWindowMinutes);
