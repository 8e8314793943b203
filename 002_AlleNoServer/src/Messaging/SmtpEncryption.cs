namespace AlleNo.Server.Messaging;

/// <summary>Verbindungsart zum SMTP-Server.</summary>
public enum SmtpEncryption
{
    /// <summary>STARTTLS, üblich auf Port 587.</summary>
    StartTls,
    /// <summary>TLS ab Verbindungsbeginn, üblich auf Port 465.</summary>
    SslOnConnect,
    None,
}
