/*
 * Holds the state of the authorized settings page served at /einstellungen, grouped into
 * enrollment tokens, user accounts, maintenance with backup and restore, device settings, SMTP
 * mail and test devices. Each group pairs bool flags that open a dialog with nullable fields
 * naming the item the dialog acts on, and string fields holding form input.
 */
using AlleNo.Server.Services;
using AlleNo.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Serilog;

namespace AlleNo.Server.Components.Pages;

[Authorize]
[Route("/einstellungen")]
public partial class Settings : ComponentBase
{
    // Enrollment-Tokens
    private bool _busy;
    private bool _createTokenDialogOpen;
    /// <summary>
    /// Text fields start as empty strings rather than null, so they hold a non-null value from
    /// construction on.
    /// </summary>
    private string _newTokenNote = "";
    private string? _createdToken;

    private bool _revokeDialogOpen;
    /// <summary>
    /// Nullable, so null means no token is chosen; it sits beside the flag that opens the revoke
    /// dialog.
    /// </summary>
    private EnrollmentTokenInfo? _revokeTarget;

    // ── Benutzer ───────────────────────────────────────────────

    private string _currentPassword = "";
    private string _newPassword = "";
    /// <summary>
    /// The repeat fields hold a second entry of the same password beside the first.
    /// </summary>
    private string _newPasswordRepeat = "";
    private Guid? _currentUserId;

    private bool _addUserDialogOpen;
    private string _newUserName = "";
    private string _newUserDisplayName = "";
    private string _newUserPassword = "";
    private string _newUserPasswordRepeat = "";

    private bool _resetPwDialogOpen;
    private UserListItem? _resetPwTarget;
    private string _resetPwNew = "";
    private string _resetPwRepeat = "";

    private bool _deleteUserDialogOpen;
    private UserListItem? _deleteUserTarget;

    // ── Wartung ────────────────────────────────────────────────

    private bool _backupIncludePackages;
    private bool _restoreBusy;
    private string? _restoreError;
    private RestoreStageResult? _restoreResult;

    // ── Geräte-Einstellungen ───────────────────────────────────

    private bool _autoApproveDevices;

    private string _messageSenderName = "";

    private string _remoteOperatorName = "";

    // ── SMTP ───────────────────────────────────────────────────

    private bool _smtpEnabled;
    private string  _smtpHost      = "";
    private string  _smtpUser      = "";
    private string  _smtpNewPassword = "";
    private bool    _smtpHasPassword;
    private bool    _smtpClearPassword;
    private string  _smtpFrom      = "";
    private string  _smtpTo        = "";
    private string? _smtpLastError;
    /// <summary>
    /// Both error fields are nullable, so null stands for no recorded error and no time.
    /// </summary>
    private DateTime? _smtpLastErrorAt;

    // ── Test-Geräte ────────────────────────────────────────────

    private Guid? _agentUpdateTestDeviceId;
    private string? _serverAgentVersion;
    private TestDeviceGateState _testGateState;
}
