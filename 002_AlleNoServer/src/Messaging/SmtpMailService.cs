using System.Globalization;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Services;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace AlleNo.Server.Messaging;

/// <summary>
/// Versand der Benachrichtigungsmails mit den gespeicherten SMTP-Einstellungen. Das Passwort liegt
/// durch <see cref="SecretProtector"/> geschützt; jeder Fehlschlag wird als letzter Fehler vermerkt.
/// </summary>
public sealed class SmtpMailService
{
    private readonly SettingsService _settings;
    private readonly SecretProtector _secrets;

    public SmtpMailService(SettingsService settings, SecretProtector secrets)
    {
        _settings = settings;
        _secrets = secrets;
    }

    /// <summary>
    /// Password rule: ClearPassword removes it, a non-empty NewPassword replaces it in protected
    /// form, and otherwise the stored password stays.
    /// </summary>
    public async Task SaveConfigAsync(SmtpFormInput input)
    {
        await _settings.SetBoolAsync(SettingsService.SmtpEnabledKey, input.Enabled);
        await _settings.SetAsync(SettingsService.SmtpHostKey, input.Host?.Trim());
        // Invariant culture keeps the stored numbers readable regardless of the server's culture.
        await _settings.SetAsync(SettingsService.SmtpPortKey, input.Port.ToString(CultureInfo.InvariantCulture));
        await _settings.SetAsync(SettingsService.SmtpEncryptionKey, input.Encryption.ToString());
        await _settings.SetAsync(SettingsService.SmtpUserKey, input.User?.Trim());
        await _settings.SetAsync(SettingsService.SmtpFromKey, input.From?.Trim());
        await _settings.SetAsync(SettingsService.SmtpToKey, input.To?.Trim());
        await _settings.SetAsync(SettingsService.SmtpDigestWindowMinutesKey, input.DigestWindowMinutes.ToString(CultureInfo.InvariantCulture));
        if (input.ClearPassword)
            await _settings.SetAsync(SettingsService.SmtpPasswordKey, null);
        else if (!string.IsNullOrEmpty(input.NewPassword))
            await _settings.SetAsync(SettingsService.SmtpPasswordKey, _secrets.Protect(input.NewPassword));
    }

    /// <summary>Sendet eine Testmail mit den zuletzt gespeicherten Angaben.</summary>
    public Task<(bool Ok, string? Error)> SendTestAsync()
        => SendAsync("AlleNo: Testmail",
            "Diese Testmail bestätigt, dass AlleNo über die eingetragenen SMTP-Angaben Benachrichtigungen versenden kann.");

    /// <summary>
    /// Configuration and send errors are not thrown. They come back as (false, message) and are
    /// stored as the last error. Only cancellation propagates.
    /// </summary>
    public async Task<(bool Ok, string? Error)> SendAsync(string subject, string body, CancellationToken ct = default)
    {
        try
        {
            var host = await _settings.GetSmtpHostAsync()
                ?? throw new InvalidOperationException("Es ist kein SMTP-Server eingetragen.");
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(await _settings.GetSmtpFromAsync()
                ?? throw new InvalidOperationException("Es ist kein Absender eingetragen.")));
            // Recipients may be separated by semicolons or commas. Blank entries are dropped, so
            // "a; ;b" yields two recipients.
            foreach (var to in (await _settings.GetSmtpToAsync() ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                message.To.Add(MailboxAddress.Parse(to));
            if (message.To.Count == 0)
                throw new InvalidOperationException("Es ist kein Empfänger eingetragen.");
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = body };

            using var client = new SmtpClient();
            // Any encryption setting other than SslOnConnect or None uses StartTls.
            await client.ConnectAsync(host, await _settings.GetSmtpPortAsync(), await _settings.GetSmtpEncryptionAsync() switch
            {
                SmtpEncryption.SslOnConnect => SecureSocketOptions.SslOnConnect,
                SmtpEncryption.None => SecureSocketOptions.None,
                _ => SecureSocketOptions.StartTls,
            }, ct);
            // The client logs in only when a user is set. A missing password is sent as an empty
            // string.
            if (await _settings.GetSmtpUserAsync() is { } user)
                await client.AuthenticateAsync(user, _secrets.Unprotect(await _settings.GetAsync(SettingsService.SmtpPasswordKey)) ?? "", ct);
            await client.SendAsync(message, ct);
            await client.DisconnectAsync(true, ct);

            // Success clears the recorded error, so no earlier failure remains stored.
            await _settings.SetAsync(SettingsService.SmtpLastErrorKey, null);
            await _settings.SetAsync(SettingsService.SmtpLastErrorAtUtcKey, null);
            return (true, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await _settings.SetAsync(SettingsService.SmtpLastErrorKey, ex.Message);
            await _settings.SetAsync(SettingsService.SmtpLastErrorAtUtcKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            return (false, ex.Message);
        }
    }
}
