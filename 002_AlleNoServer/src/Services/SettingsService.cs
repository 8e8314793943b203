using System.Globalization;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Messaging;

namespace AlleNo.Server.Services;

/// <summary>
/// Einstellungen als Schlüssel/Wert in der Tabelle <c>Settings</c>. Fehlt ein Schlüssel, gilt
/// der Standardwert.
/// </summary>
public sealed class SettingsService
{
    /// <summary>
    /// These strings are the stored row keys. Renaming one orphans existing values and its getter
    /// returns the default.
    /// </summary>
    public const string InstallationNameKey = "InstallationName";
    public const string ServerUrlKey = "ServerUrl";
    public const string OfflineThresholdSecondsKey = "OfflineThresholdSeconds";
    public const string RequireDeviceApprovalKey = "RequireDeviceApproval";
    public const string MessageSenderNameKey = "MessageSenderName";
    public const string RemoteOperatorNameKey = "RemoteOperatorName";
    public const string SmtpEnabledKey = "SmtpEnabled";
    public const string SmtpHostKey = "SmtpHost";
    public const string SmtpPortKey = "SmtpPort";
    public const string SmtpEncryptionKey = "SmtpEncryption";
    public const string SmtpUserKey = "SmtpUser";
    public const string SmtpPasswordKey = "SmtpPasswordProtected";
    public const string SmtpFromKey = "SmtpFrom";
    public const string SmtpToKey = "SmtpTo";
    public const string SmtpDigestWindowMinutesKey = "SmtpDigestWindowMinutes";
    public const string SmtpLastErrorKey = "SmtpLastError";
    public const string SmtpLastErrorAtUtcKey = "SmtpLastErrorAtUtc";
    public const string AgentAutoUpdateKey = "AgentAutoUpdate";
    public const string AgentUpdateTestDeviceIdKey = "AgentUpdateTestDeviceId";
    public const string AgentUpdateGateOverrideKey = "AgentUpdateGateOverride";

    private readonly AlleNoDbContext _db;

    public SettingsService(AlleNoDbContext db) => _db = db;

    public async Task<string?> GetAsync(string key)
        => (await _db.Settings.FindAsync(key))?.Value;

    /// <summary>Speichert den Wert; ein leerer Wert entfernt den Schlüssel.</summary>
    public async Task SetAsync(string key, string? value)
    {
        var row = await _db.Settings.FindAsync(key);
        // Blank or whitespace also removes the row, so no setting is ever stored blank and its
        // getter falls back to the default. Other values are stored untrimmed.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (row is not null)
                _db.Settings.Remove(row);
        }
        else if (row is null)
            _db.Settings.Add(new Setting { Key = key, Value = value });
        else
            row.Value = value;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// bool.TryParse ignores case. A missing or unparseable value gives the fallback.
    /// </summary>
    private async Task<bool> GetBoolAsync(string key, bool fallback)
        => bool.TryParse(await GetAsync(key), out var v) ? v : fallback;

    /// <summary>
    /// Parsed with invariant culture: "180" gives 180, while "1.5" or "abc" give the fallback.
    /// There is no range check, so "0" or negative values pass.
    /// </summary>
    private async Task<int> GetIntAsync(string key, int fallback)
        => int.TryParse(await GetAsync(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Writes lowercase text that GetBoolAsync reads back.
    /// </summary>
    public Task SetBoolAsync(string key, bool value) => SetAsync(key, value ? "true" : "false");

    public Task<string?> GetInstallationNameAsync() => GetAsync(InstallationNameKey);
    public Task<string?> GetServerUrlAsync() => GetAsync(ServerUrlKey);

    /// <summary>Ein Gerät gilt als online, solange sein letzter Kontakt jünger ist als dieser Wert.</summary>
    public Task<int> GetOfflineThresholdSecondsAsync() => GetIntAsync(OfflineThresholdSecondsKey, 180);

    public Task<bool> GetRequireDeviceApprovalAsync() => GetBoolAsync(RequireDeviceApprovalKey, true);
    public Task SetRequireDeviceApprovalAsync(bool value) => SetBoolAsync(RequireDeviceApprovalKey, value);

    public Task<string?> GetMessageSenderNameAsync() => GetAsync(MessageSenderNameKey);
    public Task SetMessageSenderNameAsync(string? value) => SetAsync(MessageSenderNameKey, value?.Trim());

    public Task<string?> GetRemoteOperatorNameAsync() => GetAsync(RemoteOperatorNameKey);
    public Task SetRemoteOperatorNameAsync(string? value) => SetAsync(RemoteOperatorNameKey, value?.Trim());

    public Task<bool> GetSmtpEnabledAsync() => GetBoolAsync(SmtpEnabledKey, false);
    public Task<string?> GetSmtpHostAsync() => GetAsync(SmtpHostKey);
    public Task<int> GetSmtpPortAsync() => GetIntAsync(SmtpPortKey, 587);

    /// <summary>
    /// Enum.TryParse matches names case-sensitively and also accepts numeric strings. Anything else
    /// falls back to StartTls.
    /// </summary>
    public async Task<SmtpEncryption> GetSmtpEncryptionAsync()
        => Enum.TryParse<SmtpEncryption>(await GetAsync(SmtpEncryptionKey), out var v) ? v : SmtpEncryption.StartTls;

    public Task<string?> GetSmtpUserAsync() => GetAsync(SmtpUserKey);
    public Task<string?> GetSmtpFromAsync() => GetAsync(SmtpFromKey);

    /// <summary>Empfänger, durch Semikolon getrennt.</summary>
    public Task<string?> GetSmtpToAsync() => GetAsync(SmtpToKey);

    public Task<int> GetSmtpDigestWindowMinutesAsync() => GetIntAsync(SmtpDigestWindowMinutesKey, 5);
    /// <summary>
    /// Any stored value counts as a password, since SetAsync never keeps a blank one.
    /// </summary>
    public async Task<bool> GetSmtpHasPasswordAsync() => await GetAsync(SmtpPasswordKey) is not null;
    public Task<string?> GetSmtpLastErrorAsync() => GetAsync(SmtpLastErrorKey);

    /// <summary>
    /// The stored text is read with invariant culture. A value without a zone is taken as UTC, and
    /// the result is always UTC.
    /// </summary>
    public async Task<DateTime?> GetSmtpLastErrorAtUtcAsync()
        => DateTime.TryParse(await GetAsync(SmtpLastErrorAtUtcKey), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v) ? v : null;

    public Task<bool> GetAgentAutoUpdateAsync() => GetBoolAsync(AgentAutoUpdateKey, true);
    public Task SetAgentAutoUpdateAsync(bool value) => SetBoolAsync(AgentAutoUpdateKey, value);

    public async Task<Guid?> GetAgentUpdateTestDeviceIdAsync()
        => Guid.TryParse(await GetAsync(AgentUpdateTestDeviceIdKey), out var id) ? id : null;

    /// <summary>
    /// Null removes the row, and the default Guid format is read back by Guid.TryParse.
    /// </summary>
    public Task SetAgentUpdateTestDeviceIdAsync(Guid? deviceId) => SetAsync(AgentUpdateTestDeviceIdKey, deviceId?.ToString());

    /// <summary>Eine ohne Test-PC freigegebene Agent-Version; null hebt die Freigabe auf.</summary>
    public Task<string?> GetAgentUpdateGateOverrideAsync() => GetAsync(AgentUpdateGateOverrideKey);
    /// <summary>
    /// A blank version removes the override just like null.
    /// </summary>
    public Task SetAgentUpdateGateOverrideAsync(string? version) => SetAsync(AgentUpdateGateOverrideKey, version);
}
