/*
 * Code-behind for the scripts page, which lists scripts (disabled ones included) and the devices
 * they can run on. It drives three dialog flows that share this component's fields: an editor that
 * creates or updates a script, a run dialog that picks devices and creates jobs, and a delete
 * confirmation. Each action goes through RunExclusiveAsync and raises _busy until it finishes.
 * Failures the services report become snackbar messages. Save and delete then reload the lists
 * through LoadDataAsync.
 */
using AlleNo.Server.Components.Shared;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

[Authorize]
[Route("/skripte")]
public partial class Scripts : LiveComponentBase
{
    private readonly DialogOptions _wideDialog = new() { CloseButton = true, MaxWidth = MaxWidth.Medium, FullWidth = true };

    private readonly DialogOptions _smallDialog = new() { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true };

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private JobService JobSvc { get; set; } = default!;

    [Inject]
    private DeviceService DeviceSvc { get; set; } = default!;

    [Inject]
    private ScriptService ScriptSvc { get; set; } = default!;

    private ImportExchangeDialog? _importDialog;
    /// <summary>
    /// Start as empty lists so the markup can enumerate them before the first load completes.
    /// </summary>
    private IReadOnlyList<Script> _scripts = [];
    private IReadOnlyList<DeviceListItem> _devices = [];
    private bool _busy;

    // ---------------------------------------------------------------- Editor

    private bool _editorOpen;
    /// <summary>
    /// Null means the editor is creating a new script; a value means SaveAsync updates that script.
    /// </summary>
    private Guid? _editId;
    private string? _editName;
    private string? _editDescription;
    private ScriptKind _editKind;
    private string? _editContent;
    /// <summary>
    /// These defaults match the fallbacks OpenEditor applies when no script is passed.
    /// </summary>
    private string _editSuccessExitCodes = "0";
    private int _editTimeoutMinutes = 30;
    private bool _editIsEnabled = true;
    private string? _editNetworkPath;
    private string? _editNetworkUser;
    /// <summary>
    /// Holds only a password typed in this editor session, because OpenEditor resets it to null on
    /// every open.
    /// </summary>
    private string? _editNetworkPassword;

    // ---------------------------------------------------------------- Ausführen

    private bool _runOpen;
    private Script? _runTarget;
    /// <summary>
    /// A set, so repeated selects such as SelectAllDevices after manual ticks never produce
    /// duplicate ids.
    /// </summary>
    private readonly HashSet<Guid> _selectedDeviceIds = new();

    // ---------------------------------------------------------------- Löschen

    private bool _deleteOpen;
    private Script? _deleteTarget;

    private void OpenImportDialog() => _importDialog?.Open();

    private Task OnImportedAsync() => ReloadAsync();

    protected override async Task LoadDataAsync()
    {
        _scripts = await ScriptSvc.GetScriptsAsync(includeDisabled: true);
        var devices = await DeviceSvc.GetDevicesAsync();
        // Devices still pending approval are left out, so they never appear as run targets.
        _devices = devices.Where(d => d.Status != DeviceStatus.PendingApproval).ToList();
    }

    /// <summary>
    /// Counts newline-separated segments: "a\nb" gives 2, "a\n" also gives 2 because of the empty
    /// last segment, and "" gives 1.
    /// </summary>
    private static int CountLines(string content) => content.Split('\n').Length;

    // ------------------------------------------------------------ Editor

    private void OpenEditor(Script? script)
    {
        _editId = script?.Id;
        _editName = script?.Name;
        _editDescription = script?.Description;
        // With a null script every field falls back to the new-script defaults: PowerShell, exit
        // codes "0", 30 minutes, enabled.
        _editKind = script?.Kind ?? ScriptKind.PowerShell;
        _editContent = script?.Content;
        _editSuccessExitCodes = script?.SuccessExitCodes ?? "0";
        _editTimeoutMinutes = script?.TimeoutMinutes ?? 30;
        _editIsEnabled = script?.IsEnabled ?? true;
        _editNetworkPath = script?.NetworkPath;
        _editNetworkUser = script?.NetworkUser;
        _editNetworkPassword = null; // gespeichertes Passwort wird nie in den Editor geladen
        _editorOpen = true;
    }

    private Task SaveAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            // Null name and content are sent as empty strings. Validation is left to the service,
            // which reports problems through ArgumentException.
            var request = new ScriptRequest
            {
                Name = _editName ?? "",
                Description = _editDescription,
                Kind = _editKind,
                Content = _editContent ?? "",
                SuccessExitCodes = _editSuccessExitCodes,
                TimeoutMinutes = _editTimeoutMinutes,
                IsEnabled = _editIsEnabled,
                NetworkPath = _editNetworkPath,
                NetworkUser = _editNetworkUser,
                NetworkPassword = _editNetworkPassword
            };

            if (_editId is { } id)
            {
                await ScriptSvc.UpdateAsync(id, request);
                Snackbar.Add("Skript gespeichert.", MudBlazor.Severity.Success);
            }
            else
            {
                await ScriptSvc.CreateAsync(request);
                Snackbar.Add("Skript angelegt.", MudBlazor.Severity.Success);
            }

            // Reached only after a successful save, so a rejected request keeps the editor open
            // with the user's input intact.
            _editorOpen = false;
            await LoadDataAsync();
        }
        catch (ArgumentException ex)
        {
            Snackbar.Add(ex.Message, MudBlazor.Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    });

    // ------------------------------------------------------------ Ausführen

    private void OpenRunDialog(Script script)
    {
        _runTarget = script;
        // Clears the previous selection so it does not carry over to another script.
        _selectedDeviceIds.Clear();
        _runOpen = true;
    }

    private void ToggleDevice(Guid deviceId, bool selected)
    {
        if (selected)
            _selectedDeviceIds.Add(deviceId);
        else
            _selectedDeviceIds.Remove(deviceId);
    }

    private void SelectAllDevices()
    {
        // Adds to the current selection rather than replacing it.
        foreach (var device in _devices)
            _selectedDeviceIds.Add(device.Id);
    }

    private void SelectOnlineDevices()
    {
        // Clears first, so devices that were ticked but are offline end up deselected.
        _selectedDeviceIds.Clear();
        foreach (var device in _devices.Where(d => d.IsOnline))
            _selectedDeviceIds.Add(device.Id);
    }

    private Task RunAsync() => RunExclusiveAsync(async () =>
    {
        if (_runTarget == null)
            return;

        _busy = true;
        try
        {
            // The set is copied to a list for the call. The message reports the set's count, so 3
            // ticked devices read "für 3 PC(s)".
            await JobSvc.CreateScriptJobsAsync(_selectedDeviceIds.ToList(), _runTarget.Id);
            Snackbar.Add(
                $"Skript-Auftrag für {_selectedDeviceIds.Count} PC(s) angelegt — Fortschritt unter „Aufträge“.",
                MudBlazor.Severity.Success);

            _runOpen = false;
            // The user is only sent to the jobs page when job creation succeeded; on a handled
            // error the dialog stays open.
            Navigation.NavigateTo("/auftraege");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Snackbar.Add(ex.Message, MudBlazor.Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    });

    // --------------------------------------------------------------- Löschen

    private void AskDelete(Script script)
    {
        _deleteTarget = script;
        _deleteOpen = true;
    }

    private Task DeleteAsync() => RunExclusiveAsync(async () =>
    {
        if (_deleteTarget == null)
            return;

        _busy = true;
        try
        {
            // Refusal comes back as a result, not an exception. The dialog still closes and the
            // list reloads, and a missing message falls back to a generic warning.
            var (success, message) = await ScriptSvc.DeleteAsync(_deleteTarget.Id);
            Snackbar.Add(
                success ? "Skript gelöscht." : (message ?? "Löschen nicht möglich."),
                success ? MudBlazor.Severity.Success : MudBlazor.Severity.Warning);

            _deleteOpen = false;
            await LoadDataAsync();
        }
        finally
        {
            _busy = false;
        }
    });
}
