/*
 * Drives the actions of the settings page: enrollment keys, user accounts, agent self-updates with
 * a test-PC gate, SMTP mail, backup restore and display names. OnInitializedAsync reads the
 * certificate thumbprint and then calls LoadAsync, which copies every stored setting into page
 * fields. Each handler writes one change through a service and then either reruns LoadAsync,
 * reloads the users, or re-reads the single value it saved. That way the page shows what was
 * stored, not what was typed. Longer actions set the shared _busy flag and clear it in a finally
 * block, so it drops even when a service call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using AlleNo.Server.Auth;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Messaging;
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Einstellungen: Enrollment-Schlüssel verwalten und Server-Optionen.
/// </summary>
public partial class Settings : ComponentBase
{
    /// <summary>
    /// Saves the SMTP form and sends test mails. SaveSmtpAsync and SendTestMailAsync both go
    /// through it.
    /// </summary>
    [Inject] private AlleNo.Server.Messaging.SmtpMailService SmtpMail { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private CertificateManager Certificates { get; set; } = default!;
    [Inject] private UserService UsersSvc { get; set; } = default!;
    [Inject] private SetupService SetupSvc { get; set; } = default!;
    [Inject] private AlleNo.Server.Infrastructure.IAgentPackageInfo AgentPackage { get; set; } = default!;
    [Inject] private AlleNo.Server.Services.AgentUpdateService AgentUpdates { get; set; } = default!;
    [Inject] private AlleNo.Server.Services.DeviceService DeviceSvc { get; set; } = default!;
    [Inject] private SettingsService SettingsSvc { get; set; } = default!;
    [Inject] private EnrollmentService Enrollment { get; set; } = default!;
    /// <summary>
    /// When no authentication state cascades to the page, this stays null and LoadUsersAsync keeps
    /// _currentUsername as it was.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// One options instance shared by the page's dialogs: full width, up to MaxWidth.Large, with a
    /// close button.
    /// </summary>
    private readonly DialogOptions _dialogOptions = new() { CloseButton = true, MaxWidth = MaxWidth.Large, FullWidth = true };

    /// <summary>
    /// Stays true until the first LoadAsync in OnInitializedAsync has finished.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Replaced as a whole on each LoadAsync, so the list refreshes after every create, revoke,
    /// rotate or clean-up.
    /// </summary>
    private IReadOnlyList<EnrollmentTokenInfo> _tokens = Array.Empty<EnrollmentTokenInfo>();
    /// <summary>
    /// Set once in OnInitializedAsync and reused by both install-command builders.
    /// </summary>
    private string _thumbprint = "";
    /// <summary>
    /// Built with UiHelpers.TokenPlaceholder in place of a real secret. Only CreateTokenAsync puts
    /// an actual secret into a command.
    /// </summary>
    private string _installCommandTemplate = "";
    // URL, mit der Geräte den Server erreichen (Standard, hier überschreibbar).
    private string _serverBaseUrl = "";

    // Dialog: neuen Schlüssel erzeugen
    private string _createdTokenInstallCommand = "";

    // Benutzerkonten
    private IReadOnlyList<UserListItem> _users = Array.Empty<UserListItem>();
    /// <summary>
    /// Filled from the session's claims in LoadUsersAsync. It is also passed as the acting user to
    /// password changes and deletions.
    /// </summary>
    private string _currentUsername = "";

    // Datensicherung und Wiederherstellung
    private string BackupHref => "/api/admin/backup?packages=" + (_backupIncludePackages ? "true" : "false");

    // E-Mail-Benachrichtigungen (SMTP)
    private int _smtpPort = 587;
    /// <summary>
    /// These defaults hold only until LoadAsync overwrites them with the stored values.
    /// </summary>
    private SmtpEncryption _smtpEncryption = SmtpEncryption.StartTls;
    /// <summary>
    /// Read through GetSmtpDigestWindowMinutesAsync, so the unit is minutes.
    /// </summary>
    private int _smtpDigestWindow = 5;

    // Automatische Agent-Updates
    // Standard ist "an".
    private bool _agentAutoUpdate = true;
    // Test-PC: neue Versionen gehen zuerst nur an dieses Gerät
    private IReadOnlyList<DeviceListItem> _devicesForTestPick = Array.Empty<DeviceListItem>();

    /// <summary>Der Test-PC-Fortschritt der ausgelieferten Version als Anzeigefarbe.</summary>
    private Severity TestGateSeverity => _testGateState switch
    {
        TestDeviceGateState.Failed => Severity.Error,
        TestDeviceGateState.Unusable or TestDeviceGateState.Overridden => Severity.Warning,
        TestDeviceGateState.Passed => Severity.Success,
        _ => Severity.Info
    };

    /// <summary>
    /// The thumbprint has to be read before LoadAsync, because LoadAsync builds the install-command
    /// template from _thumbprint.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _thumbprint = Certificates.Thumbprint;
        await LoadAsync();
        _loading = false;
    }

    private async Task LoadAsync()
    {
        // Users are loaded first, since that also sets _currentUsername and _currentUserId from
        // the session.
        await LoadUsersAsync();
        _tokens = await Enrollment.GetEnrollmentTokensAsync();
        // The switch on the page means "auto-approve", but the stored setting means "require
        // approval", so the value is negated here. SetRequireDeviceApprovalAsync in
        // OnAutoApproveChangedAsync negates it back.
        _autoApproveDevices = !await SettingsSvc.GetRequireDeviceApprovalAsync();
        _messageSenderName = await SettingsSvc.GetMessageSenderNameAsync();
        _remoteOperatorName = await SettingsSvc.GetRemoteOperatorNameAsync();

        _smtpEnabled = await SettingsSvc.GetSmtpEnabledAsync();
        _smtpHost = await SettingsSvc.GetSmtpHostAsync();
        _smtpPort = await SettingsSvc.GetSmtpPortAsync();
        _smtpEncryption = await SettingsSvc.GetSmtpEncryptionAsync();
        _smtpUser = await SettingsSvc.GetSmtpUserAsync();
        _smtpFrom = await SettingsSvc.GetSmtpFromAsync();
        _smtpTo = await SettingsSvc.GetSmtpToAsync();
        _smtpDigestWindow = await SettingsSvc.GetSmtpDigestWindowMinutesAsync();
        _smtpHasPassword = await SettingsSvc.GetSmtpHasPasswordAsync();
        // The typed new password and the clear flag are reset on every load. After a save,
        // BuildSmtpInput therefore does not send them again.
        _smtpNewPassword = null;
        _smtpClearPassword = false;
        _smtpLastError = await SettingsSvc.GetSmtpLastErrorAsync();
        _smtpLastErrorAt = await SettingsSvc.GetSmtpLastErrorAtUtcAsync();

        _agentAutoUpdate = await SettingsSvc.GetAgentAutoUpdateAsync();
        _agentUpdateTestDeviceId = await SettingsSvc.GetAgentUpdateTestDeviceIdAsync();
        // Without a current agent package this is null, and OverrideGateAsync then returns without
        // doing anything.
        _serverAgentVersion = AgentPackage.GetCurrent()?.Version;
        // Test-PC-Auswahl: alle aktiven Geräte — ein bereits gesetzter Test-PC bleibt auch sonst
        // wählbar (sonst stünde die Auswahl still auf einem unsichtbaren Wert)
        _devicesForTestPick =
        [
            ..(await DeviceSvc.GetDevicesAsync())
                .Where(d => d.Status == DeviceStatus.Active || d.Id == _agentUpdateTestDeviceId)
        ];
        // Read after the test device id and device list are loaded. It is fetched again whenever
        // the gate inputs change.
        _testGateState = await AgentUpdates.GetTestDeviceStateAsync();

        // Standard-URL: die konfigurierte, sonst die Adresse, über die diese Verwaltung gerade erreicht wird.
        var configured = await SettingsSvc.GetServerUrlAsync();
        // Host and port come from the address this page is being served under. They are used when
        // no server URL is configured.
        var uri = new Uri(Navigation.BaseUri);
        _serverBaseUrl = UiHelpers.NormalizeServerBaseUrl(configured, uri.Host, uri.Port);

        // Vorlage des Installationsbefehls mit Platzhalter statt Schlüssel.
        _installCommandTemplate = UiHelpers.BuildInstallCommand(_serverBaseUrl, UiHelpers.TokenPlaceholder, _thumbprint, Certificates.PublicKeyPin);
    }

    /// <summary>
    /// Asks the alleNo.uploadPackage script function to upload the file from the "dc-restore-input"
    /// element to /api/admin/restore, waiting up to UploadInterop.MaxWait. It stores either the
    /// staged result or an error text. Only JSException is turned into a message; other exceptions
    /// propagate after _restoreBusy is cleared.
    /// </summary>
    private async Task StageRestoreAsync()
    {
        _restoreBusy = true;
        // A previous error is cleared so that a successful retry shows no stale message.
        _restoreError = null;
        try
        {
            var result = await JS.InvokeAsync<RestoreStageResult>(
                "alleNo.uploadPackage", UploadInterop.MaxWait, new object?[] { "dc-restore-input", "/api/admin/restore", null });
            if (result.Success)
            {
                _restoreResult = result;
                return;
            }
            // When the call fails without an error text, this fixed message is shown instead.
            _restoreError = result.Error ?? "Die Wiederherstellung konnte nicht vorbereitet werden.";
        }
        catch (JSException ex)
        {
            _restoreError = ex.Message;
        }
        finally { _restoreBusy = false; }
    }

    private async Task OnAgentAutoUpdateChangedAsync(bool enabled)
    {
        // The field is set before the save, so the switch shows the new position right away.
        _agentAutoUpdate = enabled;
        await SettingsSvc.SetAgentAutoUpdateAsync(enabled);
        Snackbar.Add(enabled
            ? "Selbst-Update eingeschaltet — Agents ziehen beim nächsten Check-in nach."
            : "Selbst-Update ausgeschaltet — Agents werden nur noch von Hand aktualisiert.", Severity.Info);
    }

    private async Task OverrideGateAsync()
    {
        // Without a known server agent version there is nothing to release, and _busy is never
        // set.
        if (_serverAgentVersion == null) return;
        _busy = true;
        try
        {
            // Records the current server version as released without a test. The gate state is
            // then read again so the page reflects the override.
            await SettingsSvc.SetAgentUpdateGateOverrideAsync(_serverAgentVersion);
            _testGateState = await AgentUpdates.GetTestDeviceStateAsync();
            Snackbar.Add($"Version {_serverAgentVersion} ist ohne Test freigegeben — die PCs ziehen beim nächsten Check-in nach.",
                Severity.Warning);
        }
        finally { _busy = false; }
    }

    private async Task ClearGateOverrideAsync()
    {
        _busy = true;
        try
        {
            // Passing null removes the override, so the test PC decides again.
            await SettingsSvc.SetAgentUpdateGateOverrideAsync(null);
            _testGateState = await AgentUpdates.GetTestDeviceStateAsync();
            Snackbar.Add("Freigabe zurückgenommen — es gilt wieder der Test-PC.", Severity.Info);
        }
        finally { _busy = false; }
    }

    // Test-PC-Gate: ohne Test-PC geht eine neu ausgelieferte Agent-Version sofort an alle
    // Geräte mit Autoupdate — ein fehlerhafter Agent tauscht dann in einem Rutsch die gesamte Flotte.
    // Mit Test-PC bleibt die neue Version gesperrt, bis dieser Test-PC im Echtbetrieb online geht.
    private async Task OnTestDeviceChangedAsync(Guid? deviceId)
    {
        // Null means no test PC, so new versions go straight to every device with auto-update.
        _agentUpdateTestDeviceId = deviceId;
        await SettingsSvc.SetAgentUpdateTestDeviceIdAsync(deviceId);
        // The gate state depends on the chosen device, so it is recomputed after each change.
        _testGateState = await AgentUpdates.GetTestDeviceStateAsync();
        Snackbar.Add(deviceId == null
            ? "Kein Test-PC — neue Agent-Versionen gehen sofort an alle."
            : "Test-PC gesetzt — neue Agent-Versionen gehen zuerst nur an diesen PC.", Severity.Info);
    }

    private async Task OnAutoApproveChangedAsync(bool autoApprove)
    {
        _autoApproveDevices = autoApprove;
        await SettingsSvc.SetRequireDeviceApprovalAsync(!autoApprove);
        Snackbar.Add(autoApprove
            ? "Neue Geräte werden ab jetzt automatisch freigegeben."
            : "Neue Geräte müssen künftig wieder einzeln freigegeben werden.", Severity.Info);
    }

    private async Task CopyAsync(string text)
    {
        // A null text is copied as an empty string.
        await JS.InvokeVoidAsync("alleNo.copyText", text ?? "");
        Snackbar.Add("In die Zwischenablage kopiert.", Severity.Info);
    }

    /// <summary>
    /// Clears the note, secret and command of any earlier creation, so reopening the dialog does
    /// not show an old key.
    /// </summary>
    private void OpenCreateTokenDialog()
    {
        _newTokenNote = null;
        _createdToken = null;
        _createdTokenInstallCommand = "";
        _createTokenDialogOpen = true;
    }

    /// <summary>
    /// Erneuert den Rollout-Anmeldeschlüssel — bereits heruntergeladene Installationsdateien werden
    /// damit ungültig.
    /// </summary>
    private async Task RotateRolloutTokenAsync()
    {
        _busy = true;
        try
        {
            // After rotating, LoadAsync refreshes the token list and rebuilds the install-command
            // template.
            await Enrollment.RotateRolloutTokenAsync();
            Snackbar.Add("Der Anmeldeschlüssel wurde erneuert. Bereits heruntergeladene Installationsdateien "
                + "sind damit ungültig — bitte neu herunterladen.", Severity.Success);
            await LoadAsync();
        }
        finally { _busy = false; }
    }

    private async Task CleanUpTokensAsync()
    {
        _busy = true;
        try
        {
            // n is the number of revoked keys. For example, n = 3 gives a success message naming 3
            // keys, and n = 0 gives an info message that there was nothing to clean up.
            int n = await Enrollment.RevokeUnusedTokensAsync();
            Snackbar.Add(n > 0 ? $"{n} nicht mehr benötigte Schlüssel widerrufen." : "Es gab nichts aufzuräumen.",
                n > 0 ? Severity.Success : Severity.Info);
            await LoadAsync();
        }
        finally { _busy = false; }
    }

    private async Task CreateTokenAsync()
    {
        _busy = true;
        try
        {
            // The token id is discarded. The plain secret is only available from this call, so it
            // is kept in _createdToken for the dialog.
            var (_, secret) = await Enrollment.CreateEnrollmentTokenAsync(_newTokenNote);
            _createdToken = secret;
            // Unlike the template, this command contains the real secret. LoadAsync afterwards
            // leaves _createdToken and this command untouched.
            _createdTokenInstallCommand = UiHelpers.BuildInstallCommand(_serverBaseUrl, secret, _thumbprint, Certificates.PublicKeyPin);
            await LoadAsync();
        }
        finally { _busy = false; }
    }

    private void OpenRevokeDialog(EnrollmentTokenInfo token)
    {
        _revokeTarget = token;
        _revokeDialogOpen = true;
    }

    private async Task RevokeTokenAsync()
    {
        // Without a selected token there is nothing to revoke.
        if (_revokeTarget == null) return;
        _busy = true;
        try
        {
            bool ok = await Enrollment.RevokeEnrollmentTokenAsync(_revokeTarget.Id);
            // The success message depends on ok. The dialog still closes and the list still
            // reloads when the service returns false.
            if (ok)
                Snackbar.Add("Enrollment-Token widerrufen.", Severity.Success);
            _revokeDialogOpen = false;
            await LoadAsync();
        }
        finally { _busy = false; }
    }

    // ---- Benutzerkonten ----

    private async Task ChangePasswordAsync()
    {
        // An empty or null new password is rejected the same way as a mismatch, before any service
        // call.
        if (string.IsNullOrEmpty(_newPassword) || _newPassword != _newPasswordRepeat)
        {
            Snackbar.Add("Die neuen Passwörter stimmen nicht überein.", Severity.Warning);
            return;
        }
        _busy = true;
        try
        {
            // The service returns null on success or an error text to show. A missing current
            // password is sent as an empty string.
            var error = await UsersSvc.ChangeOwnPasswordAsync(_currentUsername, _currentPassword ?? "", _newPassword);
            if (error != null)
            {
                Snackbar.Add(error, Severity.Error);
                return;
            }
            // All three password fields are cleared only after a successful change. After an error
            // the typed values stay in place.
            _currentPassword = _newPassword = _newPasswordRepeat = null;
            Snackbar.Add("Ihr Passwort wurde geändert.", Severity.Success);
        }
        finally { _busy = false; }
    }

    private async Task LoadUsersAsync()
    {
        _users = await UsersSvc.GetUsersAsync();
        // Der angemeldete Benutzer ist der aus der aktuellen Sitzung.
        if (AuthState != null)
        {
            // Prefers the "dc:username" claim, then the identity name, and falls back to an empty
            // string.
            var principal = (await AuthState).User;
            _currentUsername = principal.FindFirst("dc:username")?.Value
                               ?? principal.Identity?.Name ?? "";
        }
        // The comparison uses the trimmed, lowercased name. For example, " Admin " is looked up as
        // "admin". With no match, _currentUserId becomes null.
        var norm = _currentUsername.Trim().ToLowerInvariant();
        _currentUserId = _users.FirstOrDefault(u => u.Username == norm)?.Id;
    }

    private void OpenAddUserDialog()
    {
        // Clears all four inputs so the dialog opens empty.
        _newUserName = _newUserDisplayName = _newUserPassword = _newUserPasswordRepeat = null;
        _addUserDialogOpen = true;
    }

    private async Task AddUserAsync()
    {
        if (string.IsNullOrEmpty(_newUserPassword) || _newUserPassword != _newUserPasswordRepeat)
        {
            Snackbar.Add("Die Passwörter stimmen nicht überein.", Severity.Warning);
            return;
        }
        _busy = true;
        try
        {
            // A null user name is sent as an empty string. Checking it is left to CreateUserAsync.
            var error = await UsersSvc.CreateUserAsync(_newUserName ?? "", _newUserDisplayName, _newUserPassword);
            if (error != null)
            {
                Snackbar.Add(error, Severity.Error);
                return;
            }
            _addUserDialogOpen = false;
            await LoadUsersAsync();
            Snackbar.Add("Benutzer angelegt.", Severity.Success);
        }
        finally { _busy = false; }
    }

    private void OpenResetPasswordDialog(UserListItem user)
    {
        _resetPwTarget = user;
        // Clears both inputs so a password typed for another user is not offered again.
        _resetPwNew = _resetPwRepeat = null;
        _resetPwDialogOpen = true;
    }

    private async Task ResetPasswordAsync()
    {
        // Without a selected user the method returns before the password check.
        if (_resetPwTarget == null) return;
        if (string.IsNullOrEmpty(_resetPwNew) || _resetPwNew != _resetPwRepeat)
        {
            Snackbar.Add("Die Passwörter stimmen nicht überein.", Severity.Warning);
            return;
        }
        _busy = true;
        try
        {
            var error = await UsersSvc.ResetPasswordAsync(_resetPwTarget.Id, _resetPwNew);
            if (error != null)
            {
                Snackbar.Add(error, Severity.Error);
                return;
            }
            // The dialog closes only on success. After an error it stays open with the typed
            // values.
            _resetPwDialogOpen = false;
            Snackbar.Add($"Passwort von „{_resetPwTarget.Username}“ wurde zurückgesetzt.", Severity.Success);
        }
        finally { _busy = false; }
    }

    private void OpenDeleteUserDialog(UserListItem user)
    {
        _deleteUserTarget = user;
        _deleteUserDialogOpen = true;
    }

    private async Task DeleteUserAsync()
    {
        if (_deleteUserTarget == null) return;
        _busy = true;
        try
        {
            // The target's id goes along with the name of the acting user. An error text from the
            // service keeps the dialog open and the list unchanged.
            var error = await UsersSvc.DeleteUserAsync(_deleteUserTarget.Id, _currentUsername);
            if (error != null)
            {
                Snackbar.Add(error, Severity.Error);
                return;
            }
            _deleteUserDialogOpen = false;
            await LoadUsersAsync();
            Snackbar.Add("Benutzer gelöscht.", Severity.Success);
        }
        finally { _busy = false; }
    }

    // ---- Absendername für ServerMessages ----

    // Leer löscht den Namen und schaltet zurück auf den Standardtext.
    private async Task SaveMessageSenderAsync()
    {
        _busy = true;
        try
        {
            // After saving, the name is read back, so the field and the message show the stored
            // value. A null result means the default text applies again.
            await SettingsSvc.SetMessageSenderNameAsync(_messageSenderName);
            _messageSenderName = await SettingsSvc.GetMessageSenderNameAsync();
            Snackbar.Add(_messageSenderName == null
                ? "Absender gelöscht — es gilt wieder der Standardtext „Ihre IT-Betreuung“."
                : $"Absender gespeichert: „{_messageSenderName}“. Gilt ab der nächsten zugestellten Nachricht.",
                Severity.Success);
        }
        finally { _busy = false; }
    }

    // ---- E-Mail-Benachrichtigungen (SMTP) ----

    /// <summary>
    /// Speichert die SMTP-Einstellungen und lädt sie danach neu.
    /// </summary>
    private async Task SaveSmtpAsync()
    {
        _busy = true;
        try
        {
            // BuildSmtpInput captures all form fields at this moment, including a typed new
            // password and the clear flag.
            await SmtpMail.SaveConfigAsync(BuildSmtpInput());
            // Nach dem Schreiben erneut laden: das Passwortfeld zeigt so verlässlich, ob noch eine
            // Kennung hinterlegt ist (das eingegebene neue Passwort löscht sich beim Speichern)
            await LoadAsync();
            Snackbar.Add("SMTP-Einstellungen gespeichert.", Severity.Success);
        }
        finally { _busy = false; }
    }

    private async Task SendTestMailAsync()
    {
        _busy = true;
        try
        {
            // The form is saved before the test send, so the test uses the values on screen. A
            // test therefore also stores them, just as SaveSmtpAsync does.
            await SmtpMail.SaveConfigAsync(BuildSmtpInput());
            var (ok, error) = await SmtpMail.SendTestAsync();
            // The reload clears the typed new password after it has been stored, and shows the
            // error state this send has stored.
            await LoadAsync();
            // The error text comes from SendTestAsync. After LoadAsync, the last stored error and
            // its time also appear on the page.
            Snackbar.Add(ok
                ? "Testmail versendet — bitte im Postfach prüfen."
                : $"Testmail fehlgeschlagen: {error}",
                ok ? Severity.Success : Severity.Error);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The values are passed by position, so their order must match the SmtpFormInput constructor.
    /// </summary>
    private SmtpFormInput BuildSmtpInput() => new(
        _smtpEnabled, _smtpHost, _smtpPort, _smtpEncryption,
        _smtpUser, _smtpNewPassword, _smtpClearPassword, _smtpFrom, _smtpTo, _smtpDigestWindow);

    // Leer löscht den Namen und schaltet zurück auf den angemeldeten Benutzernamen im Banner.
    private async Task SaveRemoteOperatorAsync()
    {
        _busy = true;
        try
        {
            // Same pattern as SaveMessageSenderAsync: write, read back, and choose the message
            // from whether the stored name is null.
            await SettingsSvc.SetRemoteOperatorNameAsync(_remoteOperatorName);
            _remoteOperatorName = await SettingsSvc.GetRemoteOperatorNameAsync();
            Snackbar.Add(_remoteOperatorName == null
                ? "Name gelöscht — im Hinweisbanner steht wieder der angemeldete Benutzername."
                : $"Name gespeichert: „{_remoteOperatorName}“. Gilt ab der nächsten Fernwartung.",
                Severity.Success);
        }
        finally { _busy = false; }
    }
}
