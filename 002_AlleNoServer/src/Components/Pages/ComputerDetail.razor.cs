/*
 * Shows one managed PC and lets an operator act on it. LoadDataAsync fetches the device record
 * first, then the hardware and software inventory, the device's jobs, package states from the
 * update matrix, the Windows Update status and the BitLocker view, all keyed by the route's
 * DeviceId. BuildRenderTree draws a header, a quick-action bar and six tabs from those fields,
 * plus dialogs whose open state and selections live in plain fields of the component. Action
 * handlers call the injected services to create jobs or change the device, report the outcome in a
 * snackbar and mostly reload through LoadDataAsync; the shared _jobBusy flag disables confirm
 * buttons while a request runs.
 */
using System.Globalization;
using AlleNo.Server.Components.Shared;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>
/// Dashboard für genau einen PC — die Stoßrichtung der Oberfläche: vom Gerät aus
/// Hardware und Software sehen und von hier direkt etwas darauf auslösen.
///  • Schnellaktionen im Kopf: Aufschalten, Auftrag starten, Nachricht, Neu starten,
///    WOL, Freigabe, Bearbeiten.
///  • Hardware (letztes Inventar) und Software aus den zuletzt
///    eingesammelten Inventardaten; Pakete der Liste lösen gleich einen
///    Installations-/Deinstallationsauftrag aus (abgeglichen über den Anzeige-
///    namen bzw. die Zuordnung Paket ⇄ Uninstall-Eintrag).
///  • Aufträge des PCs mit Link in die Auftrags-Detailseite.
/// </summary>
[Authorize]
[Route("/computer/{DeviceId:guid}")]
public class ComputerDetail : LiveComponentBase
{
    /// <summary>
    /// Bound from the route; the guid constraint means only URLs with a valid GUID segment reach
    /// this page. Most service calls use this id directly, while the Windows Update, message and
    /// restart paths pass _device.Id instead.
    /// </summary>
    [Parameter] public Guid DeviceId { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private WindowsUpdateService WindowsUpdates { get; set; } = default!;
    [Inject] private UpdateMatrixService Matrix { get; set; } = default!;
    [Inject] private ScriptService Scripts { get; set; } = default!;
    [Inject] private PackageService Packages { get; set; } = default!;
    [Inject] private JobService Jobs { get; set; } = default!;
    [Inject] private InventoryService Inventory { get; set; } = default!;
    [Inject] private WakeOnLanService WakeSvc { get; set; } = default!;
    [Inject] private DeviceService Devices { get; set; } = default!;
    [Inject] private BitLockerService BitLocker { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Supplied by the authentication cascade and may be null; in that case RevealKeyAsync records
    /// an empty user name in the access log.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }

    /// <summary>
    /// Null before the first load and when the service finds no device for DeviceId;
    /// BuildRenderTree then shows the not-found alert, so the header, quick-action and tab
    /// renderers only run with a loaded device and dereference it with _device!.
    /// </summary>
    private DeviceDetail? _device;
    private DeviceHardwareView? _hardware;
    /// <summary>
    /// Start as empty arrays so the tabs can count and enumerate them before any data arrives.
    /// </summary>
    private IReadOnlyList<SoftwareInventoryItem> _software = Array.Empty<SoftwareInventoryItem>();
    private IReadOnlyList<JobListItem> _jobs = Array.Empty<JobListItem>();
    /// <summary>
    /// Text of the search field on the software tab; blank means no filtering. LoadDataAsync does
    /// not reset it, so a search survives live reloads.
    /// </summary>
    private string _softwareFilter = "";

    // Paket-Status dieses PCs (aus der Update-Matrix) — für die Aktualisieren-Aktion je
    // Softwarezeile. Matching über den Anzeigenamen (siehe OutdatedDisplayNames).
    private IReadOnlyList<PackageStateOnDevice> _packageStates = Array.Empty<PackageStateOnDevice>();

    // Letzte Windows-Update-Prüfung für diesen PC (null = noch keine — der Agent meldet
    // sie ab 0.13.0, d. h. nach dem nächsten Scan/Start).
    private WindowsUpdateStatus? _windowsUpdate;

    // BitLocker-Stand, Schlüssel-Safe und Zugriffsprotokoll dieses PCs (null bis zum Laden).
    private BitLockerDeviceView? _bitLocker;
    // Angezeigte Wiederherstellungskennwörter je Schlüssel; bleiben beim Live-Nachladen sichtbar,
    // bis „Verbergen“ geklickt wird.
    private readonly Dictionary<Guid, string> _revealedKeys = new();
    /// <summary>
    /// Set by the quick-action button and read by the retire dialog built in BuildRenderTree.
    /// </summary>
    private bool _retireDialogOpen;

    // Deinstallieren-Assistent: bestätigt das aufgelöste Kommando vor dem Anlegen des
    // Auftrags (siehe UninstallPlan — der Registry-Befehl wird nie stillschweigend
    // ausgeführt).
    private bool _uninstallDialogOpen;
    /// <summary>
    /// Row the uninstall dialog was opened for; set before the plan is fetched so the dialog title
    /// can show the package name at once.
    /// </summary>
    private PackageStateOnDevice? _uninstallState;
    /// <summary>
    /// Null while GetUninstallPlanAsync is running; RenderUninstallDialogContent shows a progress
    /// bar in that state and CanConfirmUninstall stays false.
    /// </summary>
    private UninstallPlan? _uninstallPlan;
    /// <summary>
    /// Bound to the checkbox that must be ticked before a command taken from the PC's registry can
    /// be confirmed; reset to false each time the dialog opens.
    /// </summary>
    private bool _uninstallRegistryConfirmed;

    /// <summary>
    /// One options instance shared by every dialog built through Dialog(): close button in the
    /// title, large maximum width, stretched to that width.
    /// </summary>
    private readonly DialogOptions _dialogOptions = new()
    {
        CloseButton = true,
        MaxWidth = MaxWidth.Large,
        FullWidth = true,
    };

    /// <summary>Fernsteuerung nur für freigegebene PCs, die gerade online sind und einen Agent
    /// ab Version 0.9.0 haben.</summary>
    private bool CanRemote()
    {
        // Property pattern: true only when the device is loaded, its Status is Active, it is
        // online and the agent reports remote support; a null _device fails the pattern.
        // RemoteHint tests the same three conditions in the same order to explain a disabled
        // button.
        return _device is { Status: DeviceStatus.Active, IsOnline: true, SupportsRemote: true };
    }

    /// <summary>
    /// Tooltip text for the remote-control button; the first failing condition wins, so an offline
    /// device that is also not approved gets the approval message, not the offline one.
    /// </summary>
    private string RemoteHint()
    {
        if (_device is null)
        {
            return string.Empty;
        }

        if (_device.Status != DeviceStatus.Active)
        {
            return "PC ist nicht freigegeben";
        }

        if (!_device.IsOnline)
        {
            return "PC ist offline — erst einschalten (Wake-on-LAN)";
        }

        if (!_device.SupportsRemote)
        {
            return "Agent zu alt — Fernwartung ab Version 0.9.0";
        }

        return "Aufschalten (Bildschirm sehen und steuern)";
    }

    /// <summary>Freigegebene Pakete, deren installierte Version dem Stand von der Update-Matrix
    /// hinterherhinkt. Losgelöst vom Softwarefilter einsehbar — ein Update ist wichtiger als
    /// eine aktuelle Suche.</summary>
    private IReadOnlyList<PackageStateOnDevice> OutdatedPackages
    {
        get
        {
            // Rebuilt from _packageStates on every access; it ignores _softwareFilter, so pending
            // updates stay listed even while a search hides the matching rows.
            return _packageStates.Where(s => s.NeedsUpdate).ToList();
        }
    }

    /// <summary>Version-Lookup für die Softwaretabelle: Zeilen, deren Anzeigename zu einem
    /// veralteten Paket gehört, zeigen einen Update-Hinweis (der Agent liefert keine
    /// Paket-ID — der Anzeigename ist die runtergebrochene Entsprechung).</summary>
    private HashSet<string> OutdatedDisplayNames
    {
        get
        {
            // Set of InstalledDisplayName values of outdated packages, skipping null or whitespace
            // names, used to put an Update chip on software rows. The set uses the default ordinal
            // comparer, so a row matches only when its DisplayName is exactly equal, including
            // case. It is built anew on each access.
            var set = new HashSet<string>();
            foreach (var name in OutdatedPackages.Select(s => s.InstalledDisplayName).Where(n => !string.IsNullOrWhiteSpace(n))!)
            {
                set.Add(name!);
            }
            return set;
        }
    }

    /// <summary>Paket-Zustand zu einer Softwarezeile (Anzeigename-Abgleich), falls das Paket auf
    /// diesem PC Status im Matrix-Umfang hat.</summary>
    private PackageStateOnDevice? ManagedStateForRow(string displayName) =>
        _packageStates.FirstOrDefault(s => s.InstalledDisplayName == displayName);

    /// <summary>
    /// Confirming needs a loaded plan and no open uninstall job for this package; then a command
    /// from the package version is enough on its own, while a registry command also needs the
    /// checkbox. Example: TrustedCommand null, RegistryCommand set, box unticked gives false,
    /// ticking it gives true; with neither command it is always false.
    /// </summary>
    private bool CanConfirmUninstall =>
        _uninstallPlan is { HasOpenUninstallJob: false }
        && (_uninstallPlan.TrustedCommand is not null
            || (_uninstallPlan.RegistryCommand is not null && _uninstallRegistryConfirmed));

    /// <summary>
    /// Opens the dialog before awaiting the plan, with the plan cleared and the confirmation reset,
    /// so the dialog appears at once with a progress bar and a plan or tick left from an earlier
    /// package cannot be confirmed for this one.
    /// </summary>
    private Task OpenUninstallDialogAsync(PackageStateOnDevice state) =>
        RunExclusiveAsync(async () =>
        {
            _uninstallState = state;
            _uninstallPlan = null;
            _uninstallRegistryConfirmed = false;
            _uninstallDialogOpen = true;
            // The plan is looked up per device and package id; its result drives both the dialog
            // content and CanConfirmUninstall.
            _uninstallPlan = await Jobs.GetUninstallPlanAsync(DeviceId, state.PackageId);
        });

    private Task ConfirmUninstallAsync() =>
        RunExclusiveAsync(async () =>
        {
            // Returns without effect when the dialog state is incomplete, for instance if confirm
            // fires before the plan has loaded.
            if (_uninstallState is null || _uninstallPlan is null)
            {
                return;
            }

            _jobBusy = true;
            try
            {
                // The command from the package version takes precedence; the registry command is
                // used only when no trusted one exists, and useRegistry tells the job service
                // which source the command line came from.
                var useRegistry = _uninstallPlan.TrustedCommand is null;
                var commandLine = useRegistry
                    ? _uninstallPlan.RegistryCommand
                    : _uninstallPlan.TrustedCommand;
                await Jobs.CreateUninstallJobAsync(
                    DeviceId, _uninstallState.PackageId, useRegistry, commandLine);

                Snackbar.Add(
                    $"Deinstallation von „{_uninstallState.PackageName}“ wurde als Auftrag angelegt.",
                    Severity.Success);
                // The dialog closes and data reloads only after the job was created; on an
                // ArgumentException or InvalidOperationException the message is shown and the
                // dialog stays open. Other exception types are not caught here, but the finally
                // block still clears _jobBusy.
                _uninstallDialogOpen = false;
                await LoadDataAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                Snackbar.Add(ex.Message, Severity.Error);
            }
            finally
            {
                _jobBusy = false;
            }
        });

    // Windows-Updates installieren (Agent ≥ 0.13.2; WSUS-PCs steuert der WSUS — dann
    // nicht angeboten, und serverseitig ohnehin abgewiesen).
    private bool _wuDialogOpen;
    /// <summary>
    /// Default choice for the install dialog; OpenWuInstallDialog resets to this value on every
    /// opening, so an earlier All choice does not carry over.
    /// </summary>
    private WuUpdateSelection _wuSelection = WuUpdateSelection.SecurityAndCritical;

    /// <summary>
    /// Requires an Active device whose agent supports Windows Update installation. The pattern "is
    /// not { ManagedByWsus: true }" is also true when no status has been reported yet, so only a
    /// device known to be WSUS-managed is excluded.
    /// </summary>
    private bool CanInstallWu() =>
        _device is { Status: DeviceStatus.Active, SupportsWindowsUpdateInstall: true }
        && _windowsUpdate is not { ManagedByWsus: true };

    /// <summary>
    /// Mirrors CanInstallWu check by check for the tooltip; the WSUS text appears only when a
    /// status exists and reports ManagedByWsus.
    /// </summary>
    private string WuInstallHint()
    {
        if (_device is null)
        {
            return "";
        }

        if (_device.Status != DeviceStatus.Active)
        {
            return "PC ist nicht freigegeben";
        }

        if (!_device.SupportsWindowsUpdateInstall)
        {
            return "Agent zu alt — Windows-Update-Installation ab Version 0.13.2";
        }

        if (_windowsUpdate?.ManagedByWsus == true)
        {
            return "WSUS-verwaltet — Updates werden zentral gesteuert";
        }

        return "Sicherheits-/kritische Updates (oder alle) auf diesem PC installieren";
    }

    private void OpenWuInstallDialog()
    {
        _wuSelection = WuUpdateSelection.SecurityAndCritical;
        _wuDialogOpen = true;
    }

    /// <summary>
    /// Creates a Windows Update job for just this device with the chosen selection. Any exception
    /// is caught and its message shown; the page data is not reloaded here.
    /// </summary>
    private async Task InstallWuAsync()
    {
        if (_device is null)
        {
            return;
        }

        _jobBusy = true;
        try
        {
            var result = await Jobs.CreateWindowsUpdateJobsAsync(new[] { _device.Id }, _wuSelection);
            _wuDialogOpen = false;
            // The result counters are checked in a fixed order and only the first non-zero one
            // produces a message; with every counter at zero a generic "no job created" warning is
            // shown.
            if (result.Created > 0)
            {
                Snackbar.Add("Windows-Update-Auftrag angelegt.", Severity.Success);
            }
            else if (result.SkippedWsus > 0)
            {
                Snackbar.Add("Übersprungen: WSUS-verwaltet — Updates werden zentral gesteuert.", Severity.Warning);
            }
            else if (result.SkippedOldAgent > 0)
            {
                Snackbar.Add("Übersprungen: Der Agent ist zu alt (Windows-Update-Installation ab 0.13.2).", Severity.Warning);
            }
            else if (result.SkippedAlreadyOpen > 0)
            {
                Snackbar.Add("Es läuft bereits ein Windows-Update-Auftrag für diesen PC.", Severity.Info);
            }
            else
            {
                Snackbar.Add("Kein Auftrag angelegt.", Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _jobBusy = false;
        }
    }

    /// <summary>
    /// Builds the line under the hostname: the display name only when set and not equal to the
    /// hostname ignoring case, always an owner entry with a placeholder when empty, and the IP
    /// address when known. Example: hostname PC-7, display name pc-7, no owner, IP present gives
    /// the placeholder, the separator and the IP.
    /// </summary>
    private string HeaderSubtitle()
    {
        if (_device is null)
        {
            return string.Empty;
        }

        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(_device.DisplayName)
            && !string.Equals(_device.DisplayName, _device.Hostname, StringComparison.OrdinalIgnoreCase))
        {
            parts.Add(_device.DisplayName!);
        }
        parts.Add(string.IsNullOrWhiteSpace(_device.Owner) ? "Besitzer nicht eingetragen" : $"Besitzer: {_device.Owner}");
        if (!string.IsNullOrWhiteSpace(_device.IpAddress))
        {
            parts.Add(_device.IpAddress!);
        }
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// Case-insensitive substring search over name and publisher, with a null publisher treated as
    /// empty. Returns the original list when the filter is blank and a new list otherwise,
    /// recomputed on each access.
    /// </summary>
    private IReadOnlyList<SoftwareInventoryItem> FilteredSoftware =>
        string.IsNullOrWhiteSpace(_softwareFilter)
            ? _software
            : _software.Where(s => s.DisplayName.Contains(_softwareFilter, StringComparison.OrdinalIgnoreCase)
                                   || (s.Publisher ?? "").Contains(_softwareFilter, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Maps the service state string reported by the agent; matching is exact and case-sensitive,
    /// and null or any other value shows as unknown.
    /// </summary>
    private static string ServiceStatusLabel(string? status) => status switch
    {
        "Running" => "läuft",
        "Stopped" => "angehalten",
        "Disabled" => "deaktiviert (bekommt keine Updates!)",
        _ => "unbekannt",
    };

    /// <summary>
    /// Lower-cases the severity with the invariant culture, so "Critical" and "critical" both map
    /// to the error colour; null or unlisted values fall back to the default colour.
    /// </summary>
    private static Color SeverityColor(string? severity) => severity?.ToLowerInvariant() switch
    {
        "critical" => Color.Error,
        "important" => Color.Warning,
        "moderate" => Color.Info,
        _ => Color.Default,
    };
    /// <summary>Lädt Gerät, Hardware- und Software-Inventar, Aufträge, Paket-Status und den
    /// Windows-Update-Stand.</summary>
    protected override async Task LoadDataAsync()
    {
        // The device is fetched first because the rest only matters for an existing PC; when it is
        // null the method returns and the other fields keep their earlier values, which the
        // not-found view does not display.
        _device = await Devices.GetDeviceAsync(DeviceId);
        if (_device is null)
        {
            return;
        }

        // The remaining sources are awaited one after another; each replaces its field completely,
        // while _revealedKeys and _softwareFilter are left untouched, so revealed keys and the
        // search persist across reloads.
        _hardware = await Inventory.GetHardwareAsync(DeviceId);
        _software = await Inventory.GetSoftwareAsync(DeviceId);
        _jobs = await Jobs.GetJobsForDeviceAsync(DeviceId, 100);
        _packageStates = await Matrix.GetForDeviceAsync(DeviceId);
        _windowsUpdate = await WindowsUpdates.GetStatusAsync(DeviceId);
        _bitLocker = await BitLocker.GetDeviceViewAsync(DeviceId);
    }

    /// <summary>Zeigt oder kopiert einen Wiederherstellungsschlüssel; der Dienst trägt jeden Zugriff
    /// ins Protokoll ein.</summary>
    private Task RevealKeyAsync(BitLockerKeyView key, BitLockerKeyAccess action) =>
        RunExclusiveAsync(async () =>
        {
            // Resolves the acting user for the access log: the dc:username claim if present,
            // otherwise the identity name, otherwise an empty string, which is also used when no
            // authentication state is cascaded.
            var user = AuthState is null ? null : (await AuthState).User;
            var (value, error) = await BitLocker.RevealAsync(key.Id, user?.FindFirst("dc:username")?.Value ?? user?.Identity?.Name ?? "", action);
            // A null value ends the action with the service's error text or a generic message;
            // nothing is stored or copied and the view is not reloaded.
            if (value is null)
            {
                Snackbar.Add(error ?? "Der Schlüssel ist nicht lesbar.", Severity.Error);
                return;
            }
            // Copying passes the plaintext to the browser function alleNo.copyText and does not
            // keep it on the page; showing stores it in _revealedKeys, so the table renders it
            // until Verbergen removes the entry.
            if (action == BitLockerKeyAccess.Copied)
            {
                await JS.InvokeVoidAsync("alleNo.copyText", value);
                Snackbar.Add("Wiederherstellungsschlüssel in die Zwischenablage kopiert.", Severity.Info);
            }
            else
            {
                _revealedKeys[key.Id] = value;
            }
            // Only the BitLocker view is reloaded afterwards, so the new access appears in the log
            // table without refetching the rest of the page.
            _bitLocker = await BitLocker.GetDeviceViewAsync(DeviceId);
        });

    /// <summary>
    /// Shows a message only when the service returns true; a false result passes without feedback.
    /// </summary>
    private Task RequestBitLockerRefreshAsync() =>
        RunExclusiveAsync(async () =>
        {
            if (await BitLocker.RequestRefreshAsync(DeviceId))
            {
                Snackbar.Add("Angefordert — der PC meldet den BitLocker-Stand mit seinem nächsten Inventar.", Severity.Info);
            }
        });

    /// <summary>
    /// Closes the confirmation dialog first, then retires the device; the page reloads whether or
    /// not the service reports a change, so the header and quick actions switch to the retired
    /// state.
    /// </summary>
    private Task RetireAsync() =>
        RunExclusiveAsync(async () =>
        {
            _retireDialogOpen = false;
            if (await Devices.RetireDeviceAsync(DeviceId))
            {
                Snackbar.Add("PC stillgelegt — offene Aufträge storniert, der Agent hat keinen Zugang mehr.", Severity.Success);
            }
            await LoadDataAsync();
        });

    /// <summary>Paket-Aktualisieren: legt für genau dieses Gerät einen Installations-Auftrag der
    /// neuesten Version an — derselbe Weg wie die Update-Matrix (Duplikat-Schutz inklusive).</summary>
    private Task InstallUpdateAsync(PackageStateOnDevice state) =>
        RunExclusiveAsync(async () =>
        {
            // A state without a newest version id has nothing to install, so the click is ignored.
            if (state.NewestVersionId is not { } versionId)
            {
                return;
            }

            _jobBusy = true;
            try
            {
                // Same call as the package tab of the job dialog: an Install job for the newest
                // version on this single device. Created == 0 is read as an already open job and
                // reported as info rather than as an error.
                var result = await Jobs.CreateJobsAsync(new[] { DeviceId }, versionId, JobAction.Install);
                Snackbar.Add(result.Created > 0
                        ? $"{state.PackageName} {state.NewestVersion}: Auftrag angelegt."
                        : $"{state.PackageName} {state.NewestVersion}: Für diesen PC ist bereits ein Auftrag offen.",
                    result.Created > 0 ? Severity.Success : Severity.Info);
                await LoadDataAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                Snackbar.Add(ex.Message, Severity.Error);
            }
            finally
            {
                _jobBusy = false;
            }
        });

    /// <summary>
    /// Runs outside RunExclusiveAsync and reloads through the base class's ReloadAsync only when
    /// the service reports a change; if nothing changed, no message appears.
    /// </summary>
    private async Task ApproveAsync()
    {
        var changed = await Devices.ApproveDeviceAsync(DeviceId);
        if (changed)
        {
            Snackbar.Add("Gerät freigegeben — Aufträge werden ab jetzt ausgeliefert.", Severity.Success);
            await ReloadAsync();
        }
    }

    // Bearbeiten-Dialog (<DeviceEditDialog>).
    private DeviceEditDialog? _editDialog;

    private void OpenEditDialog()
    {
        if (_device is not null)
        {
            // The dialog reference is captured during rendering, so before the first render it is
            // null and the call is skipped; the current device values prefill the form.
            _editDialog?.Open(_device.Id, _device.Hostname, _device.Owner, _device.DisplayName, _device.Notes, _device.Kind, _device.RequireRemoteConsent);
        }
    }

    private Task SaveDeviceAsync(DeviceEditResult result) =>
        RunExclusiveAsync(async () =>
        {
            _jobBusy = true;
            try
            {
                // The dialog result carries its own device id, which is used here instead of
                // DeviceId.
                var changed = await Devices.UpdateDeviceAsync(result.DeviceId, result.DisplayName, result.Owner, result.Notes, result.Kind, result.RequireRemoteConsent);
                if (changed)
                {
                    Snackbar.Add("Änderungen gespeichert.", Severity.Success);
                }
                // The dialog closes even when nothing changed. Exceptions from the update are not
                // caught here; the finally block still clears _jobBusy, and the reload below runs
                // only when no exception escaped.
                _editDialog?.Close();
            }
            finally
            {
                _jobBusy = false;
            }
            await LoadDataAsync();
        });

    // --- Schnellaktionen im Kopf ---
    // Wake-on-LAN ist inline (kein Dialog nötig); Nachricht und Neu starten öffnen ihre
    // extrahierten Dialog-Komponenten, die beim Senden je einen Auftrag anlegen und hier
    // per OnSend zurückgemeldet werden.
    private SendMessageDialog? _messageDialog;
    private RestartDialog? _restartDialog;

    private void OpenMessageDialog()
    {
        if (_device is not null)
        {
            // The dialog takes an array of device ids so it can target several PCs; here it always
            // receives just this one.
            _messageDialog?.Open(new[] { _device.Id }, _device.Hostname);
        }
    }

    private Task SendMessageAsync(MessageDraft draft) =>
        RunExclusiveAsync(async () =>
        {
            _jobBusy = true;
            try
            {
                var result = await Jobs.CreateMessageJobsAsync(draft.DeviceIds, draft.Title, draft.Body);
                // The summary text comes from UiHelpers.MessageBatchSummary and is shown with
                // success severity whenever the call returns.
                Snackbar.Add(UiHelpers.MessageBatchSummary(result), Severity.Success);
                _messageDialog?.Close();
                await LoadDataAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                Snackbar.Add(ex.Message, Severity.Error);
            }
            finally
            {
                _jobBusy = false;
            }
        });

    /// <summary>
    /// Sends the wake request immediately, without a dialog and without reloading; the service's
    /// message is shown as success or warning depending on its Success flag.
    /// </summary>
    private Task WakeAsync() =>
        RunExclusiveAsync(async () =>
        {
            var result = await WakeSvc.WakeAsync(DeviceId);
            Snackbar.Add(result.Message, result.Success ? Severity.Success : Severity.Warning);
        });

    private void OpenRestartDialog()
    {
        if (_device is not null)
        {
            _restartDialog?.Open(new[] { _device.Id }, _device.Hostname);
        }
    }

    /// <summary>
    /// Mirrors SendMessageAsync: delay and message come from the dialog, and the dialog closes and
    /// data reloads only after the jobs were created.
    /// </summary>
    private Task RestartAsync(RestartDraft draft) =>
        RunExclusiveAsync(async () =>
        {
            _jobBusy = true;
            try
            {
                await Jobs.CreateRestartJobsAsync(draft.DeviceIds, draft.DelayMinutes, draft.Message);
                Snackbar.Add("Neustart wurde als Auftrag angelegt.", Severity.Success);
                _restartDialog?.Close();
                await LoadDataAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                Snackbar.Add(ex.Message, Severity.Error);
            }
            finally
            {
                _jobBusy = false;
            }
        });

    // --- Auftrag-starten-Dialog (verteilbare Pakete + Skripte) ---
    private bool _jobDialogOpen;
    /// <summary>
    /// Shared busy flag for all job-creating actions; it is passed as Busy to the three dialog
    /// components and disables the confirm, update and uninstall buttons. Each handler that sets it
    /// clears it again in a finally block.
    /// </summary>
    private bool _jobBusy;
    /// <summary>
    /// Must agree with the tab order in RenderJobDialogContent, because StartJobAsync chooses
    /// between the script and package path by this index.
    /// </summary>
    private int _jobTabIndex; // 0 = Paket, 1 = Skript
    /// <summary>
    /// Filled by OpenJobDialog with packages that have at least one usable version; _jobVersions
    /// then holds the usable versions of the selected package.
    /// </summary>
    private IReadOnlyList<Package> _packages = Array.Empty<Package>();
    private IReadOnlyList<PackageVersion> _jobVersions = Array.Empty<PackageVersion>();
    private Guid? _jobPackageId;
    private Guid? _jobVersionId;
    private IReadOnlyList<Script> _scripts = Array.Empty<Script>();
    private Guid? _jobScriptId;

    /// <summary>
    /// Loads packages and scripts fresh every time the dialog opens and clears any earlier
    /// selection, so the dialog starts on the package tab with nothing chosen.
    /// </summary>
    private Task OpenJobDialog() =>
        RunExclusiveAsync(async () =>
        {
            // Packages without a version that is enabled and not deleted are left out, since they
            // would offer nothing to select.
            _packages = (await Packages.GetPackagesAsync())
                .Where(p => p.Versions.Any(v => v.IsEnabled && !v.IsDeleted))
                .ToList();
            _scripts = (await Scripts.GetScriptsAsync(false)).ToArray();
            _jobPackageId = null;
            _jobVersionId = null;
            _jobScriptId = null;
            _jobVersions = Array.Empty<PackageVersion>();
            _jobTabIndex = 0;
            _jobDialogOpen = true;
        });

    /// <summary>
    /// Called when the package select changes. It keeps only enabled, non-deleted versions, orders
    /// them by VersionNormalized descending and preselects the first, so the top version by that
    /// ordering is chosen unless the user picks another. A null or unknown package id yields an
    /// empty list and no version.
    /// </summary>
    private void OnJobPackageChanged(Guid? packageId)
    {
        _jobPackageId = packageId;
        var package = _packages.FirstOrDefault(p => p.Id == packageId);
        _jobVersions = package is null
            ? Array.Empty<PackageVersion>()
            : package.Versions.Where(v => v.IsEnabled && !v.IsDeleted)
                .OrderByDescending(v => v.VersionNormalized)
                .ToList();
        _jobVersionId = _jobVersions.FirstOrDefault()?.Id;
    }

    private Task StartJobAsync() =>
        RunExclusiveAsync(async () =>
        {
            _jobBusy = true;
            try
            {
                // Index 1 is the script tab; any other value takes the package path.
                if (_jobTabIndex == 1)
                {
                    if (_jobScriptId is not { } scriptId)
                    {
                        Snackbar.Add("Bitte ein Skript auswählen.", Severity.Warning);
                        // Returning inside the try still runs the finally block, so _jobBusy is
                        // cleared while the dialog stays open for a selection.
                        return;
                    }
                    await Jobs.CreateScriptJobsAsync(new[] { DeviceId }, scriptId);
                    Snackbar.Add("Skript-Auftrag angelegt.", Severity.Success);
                }
                else
                {
                    if (_jobVersionId is not { } versionId)
                    {
                        Snackbar.Add("Bitte Paket und Version auswählen.", Severity.Warning);
                        return;
                    }
                    var result = await Jobs.CreateJobsAsync(new[] { DeviceId }, versionId, JobAction.Install);
                    Snackbar.Add(result.Created > 0
                            ? "Installationsauftrag angelegt."
                            : "Für diesen PC ist bereits ein Auftrag offen.",
                        result.Created > 0 ? Severity.Success : Severity.Info);
                }
                // Reached only after a job call returned; the dialog closes and the page reloads,
                // also when no install job was created because one is already open.
                _jobDialogOpen = false;
                await LoadDataAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                Snackbar.Add(ex.Message, Severity.Error);
            }
            finally
            {
                _jobBusy = false;
            }
        });

    /// <summary>Tabellenzeile aus Beschriftung und Wert; leere Werte erscheinen als „—“.</summary>
    private static RenderFragment RenderRow(string label, string? value) => builder =>
    {
        // Emits a two-cell table row; whitespace-only values count as empty and show a dash. The
        // fixed sequence numbers let Blazor diff repeated calls.
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.AddAttribute(2, "style", "width:220px; font-weight:500;");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "td");
        builder.AddContent(5, string.IsNullOrWhiteSpace(value) ? "—" : value);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Unlisted enum values fall back to the enum member's name.
    /// </summary>
    private static string StatusText(DeviceStatus status) => status switch
    {
        DeviceStatus.PendingApproval => "Wartet auf Freigabe",
        DeviceStatus.Active => "Freigegeben",
        DeviceStatus.Disabled => "Gesperrt",
        DeviceStatus.Retired => "Stillgelegt",
        _ => status.ToString(),
    };

    /// <summary>
    /// Values below 1024 stay in megabytes; larger ones are divided by 1024 and shown with at most
    /// one decimal in the current culture. Examples: 512 gives "512 MB", 1536 gives "1.5 GB" with
    /// the culture's separator, 16384 gives "16 GB".
    /// </summary>
    private static string FormatMb(long megabytes)
    {
        if (megabytes < 1024)
        {
            return $"{megabytes} MB";
        }
        return $"{megabytes / 1024.0:0.#} GB";
    }

    /// <summary>WMI-Datum (yyyyMMdd) lesbar machen; unbekannte Formate unverändert zeigen.</summary>
    private static string FormatInstallDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Exact yyyyMMdd parse using the current culture; on success the short date pattern is
        // used, and any string that does not fit is returned unchanged.
        return DateTime.TryParseExact(raw, "yyyyMMdd", null,
            DateTimeStyles.None, out var date)
            ? date.ToString("d")
            : raw;
    }

    // --- Oberfläche ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title falls back to "PC" while no device is loaded.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", Plain($"{_device?.Name ?? "PC"} – AlleNo"));
        builder.CloseComponent();

        // IsLoading comes from the base class; the three branches use distinct sequence numbers so
        // Blazor keeps their content apart when switching between them.
        if (IsLoading)
        {
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.CloseComponent();
        }
        else if (_device is null)
        {
            builder.AddContent(4, Alert(Severity.Error, Plain("Dieser PC existiert nicht (mehr).")));
            builder.AddContent(5, Button("Zur PC-Liste", startIcon: Icons.Material.Filled.ArrowBack, href: "/computer", cssClass: "mt-3"));
        }
        else
        {
            builder.AddContent(6, RenderHeader());
            builder.AddContent(7, RenderQuickActions());
            builder.AddContent(8, RenderTabs());
        }

        // The edit, message and restart components are rendered outside the branches above, so
        // they exist in every state and their references are captured for the Open calls of the
        // quick actions.
        builder.OpenComponent<DeviceEditDialog>(9);
        builder.AddComponentParameter(10, "Busy", _jobBusy);
        builder.AddComponentParameter(11, "OnSave", EventCallback.Factory.Create<DeviceEditResult>(this, SaveDeviceAsync));
        builder.AddComponentReferenceCapture(12, component => _editDialog = (DeviceEditDialog)component);
        builder.CloseComponent();

        builder.OpenComponent<SendMessageDialog>(13);
        builder.AddComponentParameter(14, "Busy", _jobBusy);
        builder.AddComponentParameter(15, "OnSend", EventCallback.Factory.Create<MessageDraft>(this, SendMessageAsync));
        builder.AddComponentReferenceCapture(16, component => _messageDialog = (SendMessageDialog)component);
        builder.CloseComponent();

        builder.OpenComponent<RestartDialog>(17);
        builder.AddComponentParameter(18, "Busy", _jobBusy);
        builder.AddComponentParameter(19, "OnSend", EventCallback.Factory.Create<RestartDraft>(this, RestartAsync));
        builder.AddComponentReferenceCapture(20, component => _restartDialog = (RestartDialog)component);
        builder.CloseComponent();

        // Inline dialogs are always part of the tree; the Visible flag decides whether they show,
        // and the setter lambda writes the state back when the user closes one.
        builder.AddContent(21, Dialog(_jobDialogOpen, value => _jobDialogOpen = value,
            TextLine(Typo.h6, Plain($"Auftrag starten – {_device?.Name}")),
            RenderJobDialogContent(),
            RenderJobDialogActions()));

        builder.AddContent(22, Dialog(_wuDialogOpen, value => _wuDialogOpen = value,
            TextLine(Typo.h6, Plain($"Windows-Updates installieren – {_device?.Name}")),
            RenderWuDialogContent(),
            RenderWuDialogActions()));

        // The title reads _uninstallState, which stays set after closing; only the Visible flag
        // hides the dialog.
        builder.AddContent(23, Dialog(_uninstallDialogOpen, value => _uninstallDialogOpen = value,
            TextLine(Typo.h6, Plain($"Deinstallieren – {_uninstallState?.PackageName}")),
            RenderUninstallDialogContent(),
            RenderUninstallDialogActions()));

        // Retirement is confirmed here; the actions fragment is written inline because it only
        // holds the cancel and retire buttons.
        builder.AddContent(24, Dialog(_retireDialogOpen, value => _retireDialogOpen = value,
            TextLine(Typo.h6, Plain($"Stilllegen – {_device?.Name}")),
            Alert(Severity.Warning, Plain("Offene Aufträge werden storniert und der Agent verliert seinen Zugang. Der PC bleibt mit seinen Daten in der Liste der stillgelegten Geräte; eine erneute Anmeldung ist nicht möglich.")),
            actions =>
            {
                actions.AddContent(0, CancelButton(() => _retireDialogOpen = false));
                actions.AddContent(1, Button("Stilllegen", Variant.Filled, Color.Error, Icons.Material.Filled.Block, onClick: Click(RetireAsync)));
            }));
    }

    private RenderFragment RenderHeader() => builder =>
    {
        // Only called from the loaded branch of BuildRenderTree, so the device is non-null here.
        var device = _device!;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dc-device-header");
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.Computer);
        builder.AddComponentParameter(4, "Size", Size.Large);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "min-width:0;");
        builder.AddContent(8, TextLine(Typo.h5, Plain(device.Hostname), "dc-device-header-name"));
        builder.AddContent(9, TextLine(Typo.body2, Plain(HeaderSubtitle()), "dc-device-header-sub"));
        builder.CloseElement();

        // The online chip always shows; the approval and retirement chips exclude each other, and
        // the pending-reboot chip can appear alongside either.
        builder.AddContent(10, Chip(device.IsOnline ? Color.Success : Color.Default, device.IsOnline ? "Online" : "Offline", variant: Variant.Filled));
        if (device.Status == DeviceStatus.PendingApproval)
        {
            builder.AddContent(11, Chip(Color.Warning, "Wartet auf Freigabe"));
        }
        else if (device.Status == DeviceStatus.Retired)
        {
            builder.AddContent(12, Chip(Color.Default, "Stillgelegt"));
        }
        if (device.PendingReboot)
        {
            builder.AddContent(13, Chip(Color.Warning, "Neustart ausstehend"));
        }

        builder.OpenComponent<MudSpacer>(14);
        builder.CloseComponent();

        builder.AddContent(15, Tooltip("Besitzer, Anzeigename und Notiz bearbeiten", button =>
        {
            button.OpenComponent<MudIconButton>(0);
            button.AddComponentParameter(1, "Icon", Icons.Material.Filled.Edit);
            button.AddComponentParameter(2, "Size", Size.Small);
            button.AddComponentParameter(3, "OnClick", Click(OpenEditDialog));
            button.AddComponentParameter(4, "aria-label", "PC bearbeiten");
            button.CloseComponent();
        }));
        builder.CloseElement();
    };

    private RenderFragment RenderQuickActions() => builder =>
    {
        // For a retired device the job, message and restart buttons are disabled and the WOL and
        // retire buttons are left out.
        var device = _device!;
        var decommissioned = device.Status == DeviceStatus.Retired;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; gap:8px; flex-wrap:wrap; margin:12px 0 20px 0; align-items:center;");
        builder.AddContent(2, Button("Zur PC-Liste", Variant.Text, startIcon: Icons.Material.Filled.ArrowBack, href: "/computer"));
        if (device.Status == DeviceStatus.PendingApproval)
        {
            builder.AddContent(3, Button("Gerät freigeben", Variant.Filled, Color.Primary, Icons.Material.Filled.CheckCircle, onClick: Click(ApproveAsync)));
        }
        // Positional arguments follow Button's parameter order: variant, color, icon, then the
        // disabled flag.
        builder.AddContent(4, Button("Auftrag starten", Variant.Filled, Color.Primary, Icons.Material.Filled.PlayArrow, decommissioned, onClick: Click(OpenJobDialog)));
        builder.AddContent(5, Button("Nachricht senden", Variant.Outlined, startIcon: Icons.Material.Filled.Message, disabled: decommissioned, onClick: Click(OpenMessageDialog)));
        // The remote-control button is a link to the remote page; it is disabled unless CanRemote
        // holds, and its tooltip says which condition failed.
        builder.AddContent(6, Tooltip(RemoteHint(),
            Button("Aufschalten", Variant.Outlined, Color.Primary, Icons.Material.Filled.ScreenShare, !CanRemote(), $"/fernwartung/{device.Id}")));
        builder.AddContent(7, Button("Neu starten", Variant.Outlined, Color.Warning, Icons.Material.Filled.RestartAlt, decommissioned, onClick: Click(OpenRestartDialog)));
        // Wake-on-LAN is offered only while the device is offline and not retired.
        if (!device.IsOnline && !decommissioned)
        {
            builder.AddContent(8, Button("Einschalten (WOL)", Variant.Outlined, Color.Success, Icons.Material.Filled.FlashOn, onClick: Click(WakeAsync)));
        }
        builder.AddContent(9, Button("Alle Aufträge", Variant.Outlined, startIcon: Icons.Material.Filled.Refresh, href: "/auftraege"));
        if (!decommissioned)
        {
            builder.AddContent(10, Button("Stilllegen", Variant.Text, Color.Error, Icons.Material.Filled.Block, onClick: Click(() => _retireDialogOpen = true)));
        }
        builder.CloseElement();
    };

    private RenderFragment RenderTabs() => builder =>
    {
        builder.OpenComponent<MudTabs>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Rounded", true);
        builder.AddComponentParameter(3, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(4, "TabPanelsClass", "pa-6");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.AddContent(0, TabPanel("Übersicht", Icons.Material.Filled.Info, RenderOverviewTab()));
            tabs.AddContent(1, TabPanel("Hardware", Icons.Material.Filled.Memory, RenderHardwareTab()));
            // The count in the tab label is the whole inventory, not the filtered rows.
            tabs.AddContent(2, TabPanel($"Software ({_software.Count})", Icons.Material.Filled.Apps, RenderSoftwareTab()));
            tabs.AddContent(3, TabPanel("Windows-Update", Icons.Material.Filled.SystemUpdate, RenderWindowsUpdateTab()));
            tabs.AddContent(4, TabPanel("BitLocker", Icons.Material.Filled.Lock, RenderBitLockerTab()));
            tabs.AddContent(5, TabPanel("Aufträge", Icons.Material.Filled.Assignment, RenderJobsTab()));
        }));
        builder.CloseComponent();
    };

    private RenderFragment RenderOverviewTab() => builder =>
    {
        // Same precondition as RenderHeader: only reached with a loaded device.
        var device = _device!;
        builder.AddContent(0, SimpleTable(rows =>
        {
            rows.OpenElement(0, "tbody");
            rows.AddContent(1, RenderRow("Hostname", device.Hostname));
            rows.AddContent(2, RenderRow("Besitzer", device.Owner));
            rows.AddContent(3, RenderRow("Kategorie", UiHelpers.DeviceKindLabel(device.Kind)));
            rows.AddContent(4, RenderRow("Anzeigename", device.DisplayName));
            rows.AddContent(5, RenderRow("Status", StatusText(device.Status)));
            rows.AddContent(6, RenderRow("Letzter Kontakt", device.LastSeenUtc.HasValue ? UiHelpers.RelativeTime(device.LastSeenUtc.Value) : "noch nie"));
            rows.AddContent(7, RenderRow("Angemeldet als", device.LastLoggedOnUser));
            // The OS version is appended in parentheses only when present; otherwise just the name
            // shows.
            rows.AddContent(8, RenderRow("Betriebssystem", string.IsNullOrWhiteSpace(device.OsVersion) ? device.OsName : $"{device.OsName} ({device.OsVersion})"));
            rows.AddContent(9, RenderRow("IP-Adresse", device.IpAddress));
            rows.AddContent(10, RenderRow("Seriennummer", device.SerialNumber));
            rows.AddContent(11, RenderRow("Agent-Version", device.AgentVersion));
            rows.AddContent(12, RenderRow("Registriert am", device.EnrolledAtUtc.ToLocalTime().ToString("g")));
            rows.AddContent(13, RenderRow("Geräte-Kennung", device.MachineUuid));
            rows.AddContent(14, RenderRow("Notiz", device.Notes));
            rows.CloseElement();
        }, style: "max-width:720px;"));
    };

    private RenderFragment RenderHardwareTab() => builder =>
    {
        // Without a hardware report the tab shows only a hint and returns.
        if (_hardware is null)
        {
            builder.AddContent(0, Alert(Severity.Info,
                Plain("Noch kein Hardware-Inventar eingegangen. Der Agent meldet es kurz nach dem Dienststart und danach täglich."),
                dense: true));
            return;
        }

        var hardware = _hardware;
        // The hardware data is a snapshot; the caption shows how old it is.
        builder.AddContent(1, TextLine(Typo.caption, Plain($"Stand: {UiHelpers.RelativeTime(hardware.CollectedAtUtc)}"), "mb-3"));
        builder.AddContent(2, SimpleTable(rows =>
        {
            rows.OpenElement(0, "tbody");
            rows.AddContent(1, RenderRow("Hersteller", hardware.Manufacturer));
            rows.AddContent(2, RenderRow("Modell", hardware.Model));
            rows.AddContent(3, RenderRow("BIOS", hardware.BiosVersion));
            rows.AddContent(4, RenderRow("Prozessor", hardware.CpuName));
            rows.AddContent(5, RenderRow("Kerne", $"{hardware.CpuCores} physisch / {hardware.CpuLogicalProcessors} logisch"));
            rows.AddContent(6, RenderRow("Arbeitsspeicher", FormatMb(hardware.RamTotalMb)));
            rows.AddContent(7, RenderRow("Windows installiert am", hardware.OsInstallDateUtc?.ToLocalTime().ToString("d")));
            rows.AddContent(8, RenderRow("Letzter Start", hardware.LastBootUtc.HasValue ? UiHelpers.RelativeTime(hardware.LastBootUtc.Value) : null));
            rows.CloseElement();
        }, style: "max-width:720px;", cssClass: "mb-6"));

        // Each detail table appears only when its list has entries. Unlike RenderRow, Cell leaves
        // empty values blank instead of showing a dash.
        if (hardware.Volumes.Count > 0)
        {
            builder.AddContent(3, TextLine(Typo.h6, Plain("Laufwerke"), gutterBottom: true));
            builder.AddContent(4, SimpleTable(table =>
            {
                table.AddMarkupContent(0, "<thead><tr><th>Laufwerk</th><th>Dateisystem</th><th>Größe</th><th>Frei</th></tr></thead>");
                table.OpenElement(1, "tbody");
                foreach (var volume in hardware.Volumes)
                {
                    table.OpenElement(2, "tr");
                    table.AddContent(3, Cell(volume.DriveLetter));
                    table.AddContent(4, Cell(volume.FileSystem));
                    table.AddContent(5, Cell($"{volume.SizeGb} GB"));
                    table.AddContent(6, Cell($"{volume.FreeGb} GB"));
                    table.CloseElement();
                }
                table.CloseElement();
            }, style: "max-width:720px;", cssClass: "mb-6"));
        }

        if (hardware.PhysicalDisks.Count > 0)
        {
            builder.AddContent(5, TextLine(Typo.h6, Plain("Datenträger"), gutterBottom: true));
            builder.AddContent(6, SimpleTable(table =>
            {
                table.AddMarkupContent(0, "<thead><tr><th>Modell</th><th>Größe</th><th>Typ</th></tr></thead>");
                table.OpenElement(1, "tbody");
                foreach (var disk in hardware.PhysicalDisks)
                {
                    table.OpenElement(2, "tr");
                    table.AddContent(3, Cell(disk.Model));
                    table.AddContent(4, Cell($"{disk.SizeGb} GB"));
                    table.AddContent(5, Cell(disk.MediaType));
                    table.CloseElement();
                }
                table.CloseElement();
            }, style: "max-width:720px;", cssClass: "mb-6"));
        }

        if (hardware.RamModules.Count > 0)
        {
            builder.AddContent(7, TextLine(Typo.h6, Plain("Speichermodule"), gutterBottom: true));
            builder.AddContent(8, SimpleTable(table =>
            {
                table.AddMarkupContent(0, "<thead><tr><th>Größe</th><th>Hersteller</th><th>Teilenummer</th><th>Takt</th></tr></thead>");
                table.OpenElement(1, "tbody");
                foreach (var module in hardware.RamModules)
                {
                    table.OpenElement(2, "tr");
                    table.AddContent(3, Cell(FormatMb(module.CapacityMb)));
                    table.AddContent(4, Cell(module.Manufacturer));
                    table.AddContent(5, Cell(module.PartNumber));
                    // A null speed leaves the cell empty instead of showing a bare "MHz".
                    table.AddContent(6, Cell(module.SpeedMhz.HasValue ? $"{module.SpeedMhz} MHz" : ""));
                    table.CloseElement();
                }
                table.CloseElement();
            }, style: "max-width:720px;", cssClass: "mb-6"));
        }

        if (hardware.Nics.Count > 0)
        {
            builder.AddContent(9, TextLine(Typo.h6, Plain("Netzwerk"), gutterBottom: true));
            builder.AddContent(10, SimpleTable(table =>
            {
                table.AddMarkupContent(0, "<thead><tr><th>Adapter</th><th>MAC-Adresse</th><th>IP-Adressen</th></tr></thead>");
                table.OpenElement(1, "tbody");
                foreach (var nic in hardware.Nics)
                {
                    table.OpenElement(2, "tr");
                    table.AddContent(3, Cell(nic.Name));
                    table.AddContent(4, Cell(nic.MacAddress));
                    table.AddContent(5, Cell(string.Join(", ", nic.IpAddresses)));
                    table.CloseElement();
                }
                table.CloseElement();
            }, style: "max-width:720px;"));
        }
    };

    private RenderFragment RenderSoftwareTab() => builder =>
    {
        // Without software inventory neither the update banner nor the search field is shown.
        if (_software.Count == 0)
        {
            builder.AddContent(0, Alert(Severity.Info, Plain("Noch kein Software-Inventar eingegangen."), dense: true));
            return;
        }

        // The outdated-package banner sits above the search field and does not depend on it.
        if (OutdatedPackages.Count > 0)
        {
            builder.OpenComponent<MudPaper>(1);
            builder.AddComponentParameter(2, "Elevation", 0);
            builder.AddComponentParameter(3, "Class", "pa-3 mb-3");
            builder.AddComponentParameter(4, "Style", "border:1px solid var(--mud-palette-warning);");
            builder.AddComponentParameter(5, "ChildContent", RenderOutdatedPackages());
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTextField<string>>(6);
        builder.AddComponentParameter(7, "Immediate", true);
        builder.AddComponentParameter(8, "Placeholder", "Software suchen …");
        builder.AddComponentParameter(9, "Variant", Variant.Outlined);
        builder.AddComponentParameter(10, "Adornment", Adornment.Start);
        builder.AddComponentParameter(11, "AdornmentIcon", Icons.Material.Filled.Search);
        builder.AddComponentParameter(12, "Class", "mb-3");
        builder.AddComponentParameter(13, "Style", "max-width:360px;");
        builder.AddComponentParameter(14, "Value", _softwareFilter);
        // Immediate makes the field report every keystroke, so the table filters while typing.
        builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _softwareFilter = value));
        builder.CloseComponent();

        builder.AddContent(16, SimpleTable(table =>
        {
            table.AddMarkupContent(0, "<thead><tr><th>Name</th><th>Version</th><th>Hersteller</th><th>Installiert am</th><th></th></tr></thead>");
            table.OpenElement(1, "tbody");
            foreach (var item in FilteredSoftware)
            {
                table.OpenElement(2, "tr");
                table.OpenElement(3, "td");
                table.AddContent(4, item.DisplayName);
                // The Update chip is matched by exact display name against the outdated package
                // set.
                if (OutdatedDisplayNames.Contains(item.DisplayName))
                {
                    table.AddContent(5, Chip(Color.Warning, "Update", "ml-2"));
                }
                table.CloseElement();
                table.AddContent(6, Cell(item.DisplayVersion));
                table.AddContent(7, Cell(item.Publisher));
                table.AddContent(8, Cell(FormatInstallDate(item.InstallDate)));
                table.OpenElement(9, "td");
                table.AddAttribute(10, "style", "text-align:right; white-space:nowrap;");
                // Any row that maps to a package state gets an uninstall button, outdated or not;
                // rows whose name matches no state exactly have no action. The button is disabled
                // while _jobBusy is set.
                var state = ManagedStateForRow(item.DisplayName);
                if (state is not null)
                {
                    table.AddContent(11, Button("Deinstallieren…", Variant.Text, Color.Warning, Icons.Material.Filled.DeleteSweep, _jobBusy,
                        onClick: Click(() => OpenUninstallDialogAsync(state)), size: Size.Small));
                }
                table.CloseElement();
                table.CloseElement();
            }
            table.CloseElement();
        }, striped: true));

        // Software exists at this point, so an empty result can only come from a non-blank filter.
        if (FilteredSoftware.Count == 0)
        {
            builder.AddContent(17, TextLine(Typo.body2, Plain($"Keine Treffer für „{_softwareFilter}\"."), "mt-3"));
        }
    };

    /// <summary>
    /// One line per outdated package with installed and newest version and an update button bound
    /// to that state.
    /// </summary>
    private RenderFragment RenderOutdatedPackages() => builder =>
    {
        builder.AddContent(0, TextLine(Typo.subtitle2, Plain($"{OutdatedPackages.Count} Update(s) verfügbar"), gutterBottom: true));
        foreach (var state in OutdatedPackages)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-flex align-center gap-2 mb-1");
            builder.AddAttribute(3, "style", "flex-wrap:wrap;");
            builder.AddContent(4, TextLine(Typo.body2, text =>
            {
                text.OpenElement(0, "b");
                text.AddContent(1, state.PackageName);
                text.CloseElement();
                text.AddContent(2, $" {state.InstalledVersion} → {state.NewestVersion}");
            }, style: "min-width:220px;"));
            builder.AddContent(5, Button("Aktualisieren", Variant.Filled, Color.Primary, Icons.Material.Filled.SystemUpdateAlt, _jobBusy,
                onClick: Click(() => InstallUpdateAsync(state)), size: Size.Small));
            builder.CloseElement();
        }
    };

    private RenderFragment RenderWindowsUpdateTab() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; align-items:center; gap:8px; flex-wrap:wrap;");
        builder.AddAttribute(2, "class", "mb-3");
        // The install button is drawn before the status check, so it also appears when no scan has
        // been reported; CanInstallWu decides whether it is enabled.
        builder.AddContent(3, Tooltip(WuInstallHint(),
            Button("Updates installieren", Variant.Filled, Color.Primary, Icons.Material.Filled.SystemUpdateAlt, !CanInstallWu(),
                onClick: Click(OpenWuInstallDialog), size: Size.Small)));
        builder.AddContent(4, TextLine(Typo.caption,
            Plain("Installiert still, was der Windows-Update-Agent silent installieren kann (keine Feature-Updates/Treiber). Ein nötiger Neustart wird gemeldet, nicht ausgelöst."),
            "dc-kpi-hint"));
        builder.CloseElement();

        // No status yet: only the hint is shown and the rest of the tab is skipped.
        if (_windowsUpdate is null)
        {
            builder.AddContent(5, Alert(Severity.Info,
                Plain("Für diesen PC liegt noch keine Windows-Update-Prüfung vor. Sie erscheint, sobald der Agent (ab 0.13.0) den ersten Scan gemeldet hat — das kann nach dem Agent-Update ein paar Minuten dauern."),
                dense: true));
            return;
        }

        var status = _windowsUpdate;
        // A failed scan is shown as a warning, but the counts and list below are still rendered
        // from the stored status.
        if (!status.ScanSucceeded)
        {
            builder.AddContent(6, Alert(Severity.Warning,
                Plain("Der letzte Scan konnte nicht durchgeführt werden" + (string.IsNullOrWhiteSpace(status.ScanError) ? "." : ": " + status.ScanError)),
                dense: true, cssClass: "mb-3"));
        }

        if (status.ManagedByWsus)
        {
            builder.AddContent(7, Alert(Severity.Info,
                Plain("Dieser PC bezieht seine Updates zentral über WSUS"
                      + (string.IsNullOrWhiteSpace(status.WsusServer) ? "" : " (" + status.WsusServer + ")")
                      + " — die Steuerung liegt dort."),
                dense: true, cssClass: "mb-3"));
        }

        // Summary rows; a missing last install time shows as unknown.
        builder.AddContent(8, SimpleTable(rows =>
        {
            rows.OpenElement(0, "tbody");
            rows.AddContent(1, RenderRow("Offene Updates", status.PendingCount.ToString()));
            rows.AddContent(2, RenderRow("davon Sicherheit", status.SecurityCount.ToString()));
            rows.AddContent(3, RenderRow("davon kritisch", status.CriticalCount.ToString()));
            rows.AddContent(4, RenderRow("Neustart ausstehend", status.RebootPending ? "ja" : "nein"));
            rows.AddContent(5, RenderRow("Windows-Update-Dienst", ServiceStatusLabel(status.ServiceStatus)));
            rows.AddContent(6, RenderRow("Letzte Suche", UiHelpers.RelativeTime(status.ScannedAtUtc)));
            rows.AddContent(7, RenderRow("Letzte Installation", status.LastInstallUtc.HasValue ? UiHelpers.RelativeTime(status.LastInstallUtc.Value) : "unbekannt"));
            rows.CloseElement();
        }, hover: false, cssClass: "dc-compact-table mb-3"));

        // An empty pending list ends the tab with a success message, so the update table only
        // appears when something is open.
        if (status.PendingItems.Count == 0)
        {
            builder.AddContent(9, Alert(Severity.Success,
                Plain("Keine offenen Updates gefunden — dieser PC ist auf dem aktuellen Stand."),
                dense: true));
            return;
        }

        builder.AddContent(10, SimpleTable(table =>
        {
            table.AddMarkupContent(0, "<thead><tr><th>Update</th><th>KB</th><th>Schweregrad</th><th style=\"text-align:right;\">Größe</th></tr></thead>");
            table.OpenElement(1, "tbody");
            // Security updates first, since true sorts above false when descending, then by title.
            // Example: a non-security "Alpha" and a security "Zeta" are listed Zeta, then Alpha.
            foreach (var update in status.PendingItems.OrderByDescending(x => x.IsSecurity).ThenBy(x => x.Title))
            {
                table.OpenElement(2, "tr");
                table.AddContent(3, Cell(update.Title));
                table.AddContent(4, Cell(string.IsNullOrWhiteSpace(update.Kb) ? "—" : update.Kb));
                table.OpenElement(5, "td");
                if (!string.IsNullOrWhiteSpace(update.Severity))
                {
                    table.AddContent(6, Chip(SeverityColor(update.Severity), update.Severity));
                }
                if (update.IsSecurity)
                {
                    table.AddContent(7, Chip(Color.Warning, "Sicherheit"));
                }
                table.CloseElement();
                table.OpenElement(8, "td");
                table.AddAttribute(9, "style", "text-align:right;");
                // Sizes of zero or less show a dash instead of a formatted byte count.
                table.AddContent(10, update.SizeBytes > 0 ? UiHelpers.FormatBytes(update.SizeBytes) : "—");
                table.CloseElement();
                table.CloseElement();
            }
            table.CloseElement();
        }, striped: true));
    };

    private RenderFragment RenderBitLockerTab() => builder =>
    {
        // Built once and placed in both branches below; disabled only for a retired device.
        var refresh = Button("Jetzt aktualisieren", Variant.Outlined, Color.Primary, Icons.Material.Filled.Refresh,
            _device?.Status == DeviceStatus.Retired, onClick: Click(RequestBitLockerRefreshAsync), size: Size.Small);
        // Matches when the view is null or has no Status; past this check _bitLocker is known to
        // be non-null.
        if (_bitLocker?.Status is not { } status)
        {
            builder.AddContent(0, Alert(Severity.Info,
                Plain("Noch keine BitLocker-Meldung. Der Agent (ab Version 1.19.0) meldet den Stand wenige Minuten nach dem Start."),
                dense: true, cssClass: "mb-3"));
            builder.AddContent(1, refresh);
            return;
        }

        var view = _bitLocker;
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex; align-items:center; gap:8px; flex-wrap:wrap;");
        builder.AddAttribute(4, "class", "mb-3");
        // The summary chip describes the system drive; per-volume state comes from
        // BitLockerUi.VolumeState in the table below.
        builder.AddContent(5, Chip(BitLockerUi.Color(status.SystemDriveState), BitLockerUi.LongLabel(status.SystemDriveState, status.SystemDrivePercent), variant: Variant.Filled));
        builder.AddContent(6, TextLine(Typo.caption, Plain($"Stand: {UiHelpers.RelativeTime(status.ReportedAtUtc)}"), "dc-kpi-hint"));
        builder.AddContent(7, refresh);
        builder.CloseElement();
        if (status.Error is not null)
        {
            builder.AddContent(8, Alert(Severity.Warning, Plain("Der Agent meldet: " + status.Error), dense: true, cssClass: "mb-3"));
        }

        if (view.Volumes.Count > 0)
        {
            builder.AddContent(9, SimpleTable(table =>
            {
                table.AddMarkupContent(0, "<thead><tr><th>Laufwerk</th><th>Art</th><th>Zustand</th><th>Verfahren</th><th>Schutz</th></tr></thead>");
                table.OpenElement(1, "tbody");
                foreach (var volume in view.Volumes)
                {
                    var state = BitLockerUi.VolumeState(volume);
                    table.OpenElement(2, "tr");
                    table.AddContent(3, Cell(volume.MountPoint ?? "—"));
                    table.AddContent(4, Cell(BitLockerService.VolumeTypeLabel(volume.VolumeType)));
                    table.OpenElement(5, "td");
                    table.AddContent(6, Chip(BitLockerUi.Color(state), BitLockerUi.LongLabel(state, volume.EncryptionPercentage)));
                    if (volume.IsLocked)
                    {
                        table.AddContent(7, Chip(Color.Warning, "gesperrt"));
                    }
                    table.CloseElement();
                    table.AddContent(8, Cell(volume.EncryptionMethod));
                    table.AddContent(9, Cell(BitLockerService.ProtectorList(volume.ProtectorTypesCsv)));
                    table.CloseElement();
                }
                table.CloseElement();
            }, cssClass: "mb-6"));
        }

        builder.AddContent(10, TextLine(Typo.h6, Plain("Wiederherstellungsschlüssel"), gutterBottom: true));
        if (view.Keys.Count == 0)
        {
            builder.AddContent(11, Alert(Severity.Info, Plain("Der PC hat noch keinen Wiederherstellungsschlüssel gemeldet."), dense: true, cssClass: "mb-6"));
        }
        else
        {
            builder.AddContent(12, SimpleTable(table =>
            {
                table.AddMarkupContent(0, "<thead><tr><th>Laufwerk</th><th>Kennung</th><th>Wiederherstellungskennwort</th><th>Zuletzt gemeldet</th><th></th></tr></thead>");
                table.OpenElement(1, "tbody");
                foreach (var key in view.Keys)
                {
                    // A key counts as shown only while its id is in _revealedKeys; otherwise the
                    // mask is rendered, so the plaintext appears in the table only for revealed
                    // keys.
                    var shown = _revealedKeys.TryGetValue(key.Id, out var password);
                    table.OpenElement(2, "tr");
                    table.AddContent(3, Cell(key.MountPoint ?? "—"));
                    table.AddContent(4, Cell(key.KeyId));
                    table.OpenElement(5, "td");
                    table.AddContent(6, Code(shown ? password! : BitLockerUi.MaskedPassword));
                    table.CloseElement();
                    table.OpenElement(7, "td");
                    table.AddContent(8, UiHelpers.RelativeTime(key.LastSeenUtc));
                    if (key.RemovedAtUtc is not null)
                    {
                        table.AddContent(9, Chip(Color.Default, "nicht mehr auf dem PC", "ml-2"));
                    }
                    table.CloseElement();
                    table.OpenElement(10, "td");
                    table.AddAttribute(11, "style", "text-align:right; white-space:nowrap;");
                    // Verbergen only removes the local entry and calls no service; Anzeigen goes
                    // through RevealKeyAsync with the Shown access type.
                    table.AddContent(12, shown
                        ? Button("Verbergen", size: Size.Small, startIcon: Icons.Material.Filled.VisibilityOff, onClick: Click(() => _revealedKeys.Remove(key.Id)))
                        : Button("Anzeigen", size: Size.Small, startIcon: Icons.Material.Filled.Visibility, onClick: Click(() => RevealKeyAsync(key, BitLockerKeyAccess.Shown))));
                    // Copy is offered whether or not the key is shown and is logged as a separate
                    // Copied access.
                    table.AddContent(13, Button("Kopieren", size: Size.Small, startIcon: Icons.Material.Filled.ContentCopy, onClick: Click(() => RevealKeyAsync(key, BitLockerKeyAccess.Copied))));
                    table.CloseElement();
                    table.CloseElement();
                }
                table.CloseElement();
            }, cssClass: "mb-6"));
        }

        // The heading quotes the number of log entries BitLockerService is set to show; the
        // entries themselves come from the view.
        builder.AddContent(13, TextLine(Typo.h6, Plain($"Zugriffe auf Schlüssel (letzte {BitLockerService.AccessLogShown})"), gutterBottom: true));
        if (view.Accesses.Count == 0)
        {
            builder.AddContent(14, TextLine(Typo.body2, Plain("Noch kein Schlüssel angezeigt oder kopiert.")));
            return;
        }
        builder.AddContent(15, SimpleTable(table =>
        {
            table.AddMarkupContent(0, "<thead><tr><th>Zeitpunkt</th><th>Benutzer</th><th>Schlüssel</th><th>Laufwerk</th><th>Zugriff</th></tr></thead>");
            table.OpenElement(1, "tbody");
            foreach (var access in view.Accesses)
            {
                table.OpenElement(2, "tr");
                table.AddContent(3, Cell(UiHelpers.AbsoluteTime(access.AccessedAtUtc)));
                table.AddContent(4, Cell(access.UserName));
                table.AddContent(5, Cell(access.KeyId));
                table.AddContent(6, Cell(access.MountPoint ?? "—"));
                // Any action other than Copied is labelled as shown.
                table.AddContent(7, Cell(access.Action == BitLockerKeyAccess.Copied ? "kopiert" : "angezeigt"));
                table.CloseElement();
            }
            table.CloseElement();
        }, striped: true));
    };

    private RenderFragment RenderJobsTab() => builder =>
    {
        // With no jobs only a hint is rendered.
        if (_jobs.Count == 0)
        {
            builder.AddContent(0, Alert(Severity.Info, Plain("Für diesen PC gibt es noch keine Aufträge."), dense: true));
            return;
        }

        builder.AddContent(1, SimpleTable(table =>
        {
            table.AddMarkupContent(0, "<thead><tr><th>Angelegt</th><th>Paket</th><th>Aktion</th><th>Status</th><th>Exit-Code</th><th></th></tr></thead>");
            table.OpenElement(1, "tbody");
            foreach (var job in _jobs)
            {
                table.OpenElement(2, "tr");
                table.AddContent(3, Cell(UiHelpers.RelativeTime(job.CreatedAtUtc)));
                table.AddContent(4, Cell($"{job.PackageName} {job.Version}"));
                table.AddContent(5, Cell(UiHelpers.JobActionLabel(job.Action)));
                table.OpenElement(6, "td");
                table.AddContent(7, Chip(UiHelpers.JobStatusColor(job.Status), UiHelpers.JobStatusLabel(job.Status)));
                // Extra chip for jobs that wait for an agent update.
                if (job.WaitsForAgentUpdate)
                {
                    table.AddContent(8, Chip(Color.Warning, "wartet auf Agent-Update"));
                }
                table.CloseElement();
                table.OpenElement(9, "td");
                table.AddContent(10, job.ExitCode);
                table.CloseElement();
                table.OpenElement(11, "td");
                table.AddAttribute(12, "style", "text-align:right;");
                // Each row links to the job detail page by job id.
                table.AddContent(13, Tooltip("Detailseite öffnen (Zeitleiste, Befehl, Log)", link =>
                {
                    link.OpenComponent<MudIconButton>(0);
                    link.AddComponentParameter(1, "Icon", Icons.Material.Filled.OpenInNew);
                    link.AddComponentParameter(2, "Size", Size.Small);
                    link.AddComponentParameter(3, "Href", $"/auftraege/{job.Id}");
                    link.AddComponentParameter(4, "aria-label", "Detailseite öffnen");
                    link.CloseComponent();
                }));
                table.CloseElement();
                table.CloseElement();
            }
            table.CloseElement();
        }, striped: true));
    };

    private RenderFragment RenderJobDialogContent() => builder =>
    {
        // Both alerts only inform; a job can still be created for an offline or unapproved device.
        if (_device is not null && !_device.IsOnline)
        {
            builder.AddContent(0, Alert(Severity.Info,
                Plain("Der PC ist offline. Der Auftrag wird ausgeführt, sobald er sich wieder meldet."),
                dense: true, cssClass: "mb-3"));
        }
        if (_device is not null && _device.Status == DeviceStatus.PendingApproval)
        {
            builder.AddContent(1, Alert(Severity.Warning,
                Plain("Dieser PC wartet noch auf Freigabe. Der Auftrag wird erst nach der Freigabe ausgeliefert."),
                dense: true, cssClass: "mb-3"));
        }

        builder.OpenComponent<MudTabs>(2);
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddComponentParameter(4, "Rounded", true);
        builder.AddComponentParameter(5, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(6, "TabPanelsClass", "pt-4");
        // Two-way bound so StartJobAsync sees the tab the user last opened.
        builder.AddComponentParameter(7, "ActivePanelIndex", _jobTabIndex);
        builder.AddComponentParameter(8, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, value => _jobTabIndex = value));
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.AddContent(0, TabPanel("Paket", Icons.Material.Filled.Inventory2, RenderJobPackageTab()));
            tabs.AddContent(1, TabPanel("Skript", Icons.Material.Filled.Terminal, RenderJobScriptTab()));
        }));
        builder.CloseComponent();
    };

    private RenderFragment RenderJobPackageTab() => builder =>
    {
        // With no deployable packages the select is replaced by a link to create one.
        if (_packages.Count == 0)
        {
            builder.AddContent(0, Alert(Severity.Info, Plain("Es sind noch keine verteilbaren Pakete vorhanden."), cssClass: "mb-3"));
            builder.AddContent(1, Button("Erstes Paket anlegen", Variant.Filled, Color.Primary, Icons.Material.Filled.Add, href: "/pakete/neu"));
            return;
        }

        builder.OpenComponent<MudSelect<Guid?>>(2);
        builder.AddComponentParameter(3, "Label", "Paket");
        builder.AddComponentParameter(4, "Value", _jobPackageId);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, OnJobPackageChanged));
        builder.AddComponentParameter(6, "Class", "mb-3");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var package in _packages)
            {
                items.AddContent(0, SelectItem(package.Id, package.Name));
            }
        }));
        builder.CloseComponent();

        // The version select appears only once a package with usable versions is chosen.
        if (_jobVersions.Count > 0)
        {
            builder.OpenComponent<MudSelect<Guid?>>(8);
            builder.AddComponentParameter(9, "Label", "Version");
            builder.AddComponentParameter(10, "Class", "mb-3");
            builder.AddComponentParameter(11, "Value", _jobVersionId);
            builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _jobVersionId = value));
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var version in _jobVersions)
                {
                    // The label combines the version and its installer type.
                    items.AddContent(0, SelectItem(version.Id, $"{version.Version} ({version.InstallerType})"));
                }
            }));
            builder.CloseComponent();
        }
    };

    private RenderFragment RenderJobScriptTab() => builder =>
    {
        if (_scripts.Count == 0)
        {
            builder.AddContent(0, Alert(Severity.Info, Plain("Es sind noch keine freigegebenen Skripte vorhanden."), cssClass: "mb-3"));
            builder.AddContent(1, Button("Zu den Skripten", Variant.Filled, Color.Primary, Icons.Material.Filled.Add, href: "/skripte"));
            return;
        }

        // The system-rights warning is shown above the select whenever scripts exist.
        builder.AddContent(2, Alert(Severity.Warning, Plain("Skripte laufen auf dem PC mit Systemrechten."), dense: true, cssClass: "mb-3"));
        builder.OpenComponent<MudSelect<Guid?>>(3);
        builder.AddComponentParameter(4, "Label", "Skript");
        builder.AddComponentParameter(5, "Class", "mb-3");
        builder.AddComponentParameter(6, "Value", _jobScriptId);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _jobScriptId = value));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var script in _scripts)
            {
                // Any kind other than PowerShell is labelled as command prompt.
                var kind = script.Kind == ScriptKind.PowerShell ? "PowerShell" : "Eingabeaufforderung";
                items.AddContent(0, SelectItem(script.Id, $"{script.Name} ({kind})"));
            }
        }));
        builder.CloseComponent();
    };

    private RenderFragment RenderJobDialogActions() => builder =>
    {
        builder.AddContent(0, CancelButton(() => _jobDialogOpen = false));
        // Disabled while a job request runs; the selection checks happen in StartJobAsync.
        builder.AddContent(1, Button("Auftrag anlegen", Variant.Filled, Color.Primary, disabled: _jobBusy, onClick: Click(StartJobAsync)));
    };

    private RenderFragment RenderWuDialogContent() => builder =>
    {
        // Offline only defers the job; the WSUS alert uses the same status flag as CanInstallWu.
        if (_device is not null && !_device.IsOnline)
        {
            builder.AddContent(0, Alert(Severity.Info,
                Plain("Der PC ist offline. Der Auftrag wird ausgeführt, sobald er sich wieder meldet."),
                dense: true, cssClass: "mb-3"));
        }
        if (_windowsUpdate?.ManagedByWsus == true)
        {
            builder.AddContent(1, Alert(Severity.Warning,
                Plain("Dieser PC bezieht seine Updates zentral über WSUS — das Installieren wird dort gesteuert und hier übersprungen."),
                dense: true, cssClass: "mb-3"));
        }

        // Single-selection toggle bound to _wuSelection; the caption below changes with it.
        builder.OpenComponent<MudToggleGroup<WuUpdateSelection>>(2);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "CheckMark", false);
        builder.AddComponentParameter(6, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(7, "Class", "mb-3");
        builder.AddComponentParameter(8, "Value", _wuSelection);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<WuUpdateSelection>(this, value => _wuSelection = value));
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(items =>
        {
            items.AddContent(0, ToggleItem(WuUpdateSelection.SecurityAndCritical, Icons.Material.Filled.Security, "Nur Sicherheit + kritisch"));
            items.AddContent(1, ToggleItem(WuUpdateSelection.All, Icons.Material.Filled.SelectAll, "Alle Qualitätsupdates"));
        }));
        builder.CloseComponent();

        builder.AddContent(11, TextLine(Typo.caption,
            Plain(_wuSelection == WuUpdateSelection.All
                ? "Alle offenen Software-Updates (ohne Feature-Updates und Treiber)."
                : "Empfohlen: Sicherheitsupdates und als „kritisch“ eingestufte Updates."),
            "dc-kpi-hint mb-3", "display:block;"));

        builder.AddContent(12, Alert(Severity.Info,
            Plain("Ein nötiger Neustart wird gemeldet („Neustart ausstehend“), aber nicht automatisch ausgelöst — den Neustart stoßen Sie danach getrennt an."),
            dense: true));
    };

    private RenderFragment RenderWuDialogActions() => builder =>
    {
        builder.AddContent(0, CancelButton(() => _wuDialogOpen = false));
        // The positional disabled argument is _jobBusy, so the button is inactive while a request
        // runs.
        builder.AddContent(1, Button("Installieren", Variant.Filled, Color.Primary, Icons.Material.Filled.SystemUpdateAlt, _jobBusy, onClick: Click(InstallWuAsync)));
    };

    private RenderFragment RenderUninstallDialogContent() => builder =>
    {
        // Shown while the plan is being fetched after OpenUninstallDialogAsync.
        if (_uninstallPlan is null || _uninstallState is null)
        {
            builder.OpenComponent<MudProgressLinear>(0);
            builder.AddComponentParameter(1, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        var plan = _uninstallPlan;
        var state = _uninstallState;
        builder.AddContent(2, TextLine(Typo.body2, text =>
        {
            text.AddContent(0, "Installiert auf diesem PC: ");
            text.OpenElement(1, "b");
            // Prefers the name the PC reports, falling back to the package name.
            text.AddContent(2, plan.InstalledDisplayName ?? state.PackageName);
            text.CloseElement();
            if (plan.InstalledVersion is not null)
            {
                text.AddContent(3, $" (Version {plan.InstalledVersion})");
            }
        }, "mb-3"));

        // An open uninstall job stops the dialog content here, and CanConfirmUninstall also
        // returns false for it.
        if (plan.HasOpenUninstallJob)
        {
            builder.AddContent(3, Alert(Severity.Info,
                Plain("Für dieses Paket läuft auf dem PC bereits eine Deinstallation — siehe „Aufträge\"."),
                dense: true));
            return;
        }

        // A command from the package version is shown without any confirmation step, matching the
        // precedence in ConfirmUninstallAsync.
        if (plan.TrustedCommand is not null)
        {
            builder.AddContent(4, TextLine(Typo.body2,
                Plain("Ausgeführt wird der Befehl aus der Paketversion " + (plan.TrustedVersionLabel is null ? "" : plan.TrustedVersionLabel + " ") + ":"),
                "mb-1"));
            builder.AddContent(5, Code(plan.TrustedCommand));
            return;
        }

        // Registry command: a warning, the command text, an extra error when it looks interactive,
        // and the checkbox that enables confirming.
        if (plan.RegistryCommand is not null)
        {
            builder.AddContent(6, Alert(Severity.Warning,
                Markup("Im Paket ist für die installierte Version <b>kein</b> Deinstallationsbefehl hinterlegt. "
                       + "Der folgende Befehl <b>stammt aus der Registry dieses PCs</b> — bitte vor der Ausführung prüfen."),
                dense: true, cssClass: "mb-2"));
            builder.AddContent(7, Code(plan.RegistryCommand));
            if (plan.RegistryCommandLooksInteractive)
            {
                builder.AddContent(8, Alert(Severity.Error,
                    Markup("<b>Dieser Befehl enthält keinen erkennbaren „still\"-Schalter</b> "
                           + "(z. B. <code>/qn</code>, <code>/S</code>, <code>/VERYSILENT</code>). "
                           + "Der Agent läuft als Dienst und kann keine Rückfrage beantworten — der "
                           + "Deinstallations-Assistent würde unsichtbar warten, bis der Auftrag nach "
                           + "Ablauf der Zeit abgebrochen wird, und solange nimmt dieser PC keine "
                           + "weiteren Aufträge an. Besser: am Paket einen Deinstallationsbefehl "
                           + "pflegen (dort lässt sich der Schalter angeben)."),
                    dense: true, cssClass: "mb-2"));
            }

            builder.OpenComponent<MudCheckBox<bool>>(9);
            builder.AddComponentParameter(10, "Dense", true);
            builder.AddComponentParameter(11, "Label", "Ich habe den Befehl geprüft und möchte ihn ausführen.");
            builder.AddComponentParameter(12, "Value", _uninstallRegistryConfirmed);
            builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _uninstallRegistryConfirmed = value));
            builder.CloseComponent();
            return;
        }

        // Neither command exists, so the confirm button stays disabled.
        builder.AddContent(14, Alert(Severity.Error,
            Plain("Es ist kein Deinstallationsbefehl verfügbar: Im Paket ist keiner für die installierte Version hinterlegt, "
                  + "und der PC meldet auch keinen aus der Registry. Bitte am Paket einen Deinstallationsbefehl pflegen."),
            dense: true));
    };

    private RenderFragment RenderUninstallDialogActions() => builder =>
    {
        builder.AddContent(0, CancelButton(() => _uninstallDialogOpen = false));
        // Disabled unless CanConfirmUninstall holds and no job request is running.
        builder.AddContent(1, Button("Deinstallieren", Variant.Filled, Color.Warning, Icons.Material.Filled.DeleteSweep,
            !CanConfirmUninstall || _jobBusy, onClick: Click(ConfirmUninstallAsync)));
    };

    // --- Bausteine ---

    private EventCallback<MouseEventArgs> Click(Action action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Two overloads let a handler be passed as a synchronous Action or as a Func&lt;Task&gt;; both
    /// bind the callback to this component, so Blazor re-renders it after the click.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> action) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Adds the text as content, which Blazor HTML-encodes; null renders nothing.
    /// </summary>
    private static RenderFragment Plain(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Inserts the string as raw markup rather than encoded text; here it is only called with fixed
    /// strings.
    /// </summary>
    private static RenderFragment Markup(string html) => builder => builder.AddMarkupContent(0, html);

    /// <summary>
    /// Table cell without dash substitution, unlike RenderRow.
    /// </summary>
    private static RenderFragment Cell(string? text) => builder =>
    {
        builder.OpenElement(0, "td");
        builder.AddContent(1, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Used for command lines and recovery key values.
    /// </summary>
    private static RenderFragment Code(string text) => builder =>
    {
        builder.OpenElement(0, "code");
        builder.AddAttribute(1, "class", "dc-code mb-2");
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Class and style are passed even when null, so MudText receives explicit nulls for them.
    /// </summary>
    private static RenderFragment TextLine(Typo typo, RenderFragment content, string? cssClass = null, string? style = null, bool gutterBottom = false) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddComponentParameter(3, "Style", style);
        builder.AddComponentParameter(4, "GutterBottom", gutterBottom);
        builder.AddComponentParameter(5, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// Wraps MudAlert; the content is any fragment, usually from Plain or Markup.
    /// </summary>
    private static RenderFragment Alert(Severity severity, RenderFragment content, bool dense = false, string? cssClass = null) => builder =>
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", severity);
        builder.AddComponentParameter(2, "Dense", dense);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment Chip(Color color, string? text, string? cssClass = null, Variant? variant = null) => builder =>
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Color", color);
        builder.AddComponentParameter(2, "Size", Size.Small);
        // Class and Variant are only set when given, so the chip otherwise keeps MudChip's
        // defaults; the size is always small.
        if (cssClass is not null)
        {
            builder.AddComponentParameter(3, "Class", cssClass);
        }
        if (variant is not null)
        {
            builder.AddComponentParameter(4, "Variant", variant);
        }
        builder.AddComponentParameter(5, "ChildContent", Plain(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Parameter order matters for the positional calls above: text, variant, color, icon,
    /// disabled, href, then the named ones. Every parameter is passed on to MudButton, including a
    /// null href and a default onClick.
    /// </summary>
    private static RenderFragment Button(string text, Variant variant = Variant.Text, Color color = Color.Default,
        string? startIcon = null, bool disabled = false, string? href = null,
        EventCallback<MouseEventArgs> onClick = default, Size size = Size.Medium, string? cssClass = null) => builder =>
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "StartIcon", startIcon);
        builder.AddComponentParameter(4, "Disabled", disabled);
        builder.AddComponentParameter(5, "Href", href);
        builder.AddComponentParameter(6, "OnClick", onClick);
        builder.AddComponentParameter(7, "Size", size);
        builder.AddComponentParameter(8, "Class", cssClass);
        builder.AddComponentParameter(9, "ChildContent", Plain(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Instance method because Click binds the callback to this component.
    /// </summary>
    private RenderFragment CancelButton(Action close) => builder =>
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "OnClick", Click(close));
        builder.AddComponentParameter(2, "ChildContent", Plain("Abbrechen"));
        builder.CloseComponent();
    };

    private static RenderFragment Tooltip(string text, RenderFragment content) => builder =>
    {
        builder.OpenComponent<MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment TabPanel(string text, string icon, RenderFragment content) => builder =>
    {
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Icon", icon);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// Always dense; hover is on and striping off unless the caller says otherwise.
    /// </summary>
    private static RenderFragment SimpleTable(RenderFragment content, bool hover = true, bool striped = false, string? style = null, string? cssClass = null) => builder =>
    {
        builder.OpenComponent<MudSimpleTable>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Hover", hover);
        builder.AddComponentParameter(3, "Striped", striped);
        builder.AddComponentParameter(4, "Style", style);
        builder.AddComponentParameter(5, "Class", cssClass);
        builder.AddComponentParameter(6, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// The non-nullable id is passed as Value for a MudSelect&lt;Guid?&gt;.
    /// </summary>
    private static RenderFragment SelectItem(Guid value, string? text) => builder =>
    {
        builder.OpenComponent<MudSelectItem<Guid?>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", Plain(text));
        builder.CloseComponent();
    };

    private static RenderFragment ToggleItem(WuUpdateSelection value, string icon, string text) => builder =>
    {
        builder.OpenComponent<MudToggleItem<WuUpdateSelection>>(0);
        builder.AddComponentParameter(1, "Value", value);
        // ChildContent is a RenderFragment<bool>; the bool is ignored, so the item looks the same
        // whether selected or not.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment<bool>)(_ => item =>
        {
            item.OpenComponent<MudIcon>(0);
            item.AddComponentParameter(1, "Icon", icon);
            item.AddComponentParameter(2, "Size", Size.Small);
            item.AddComponentParameter(3, "Class", "mr-2");
            item.CloseComponent();
            item.AddContent(4, text);
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Binds Visible one way and writes changes back through visibleChanged, so closing from the
    /// dialog's own button updates the caller's flag.
    /// </summary>
    private RenderFragment Dialog(bool visible, Action<bool> visibleChanged, RenderFragment title, RenderFragment content, RenderFragment actions) => builder =>
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _dialogOptions);
        builder.AddComponentParameter(2, "Visible", visible);
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, visibleChanged));
        builder.AddComponentParameter(4, "TitleContent", title);
        builder.AddComponentParameter(5, "DialogContent", content);
        builder.AddComponentParameter(6, "DialogActions", actions);
        builder.CloseComponent();
    };
}
