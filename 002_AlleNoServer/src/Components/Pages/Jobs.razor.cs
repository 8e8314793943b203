/*
 * Code-behind for the Blazor jobs page that lists deployment jobs, filters them by status, and
 * shows a detail panel with history for one expanded job. It also runs a combined dialog for
 * package, script, message and restart jobs, plus a dialog for recurring schedules. Every action
 * that changes data goes through RunExclusiveAsync, then calls LoadDataAsync so the list, the
 * schedules and the open detail panel are fetched again. The create and schedule dialogs share the
 * _packages and _scripts fields, and whichever dialog opens last fills them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Components.Pages;

[Authorize]
public partial class Jobs : LiveComponentBase
{
    /// <summary>
    /// Holds at most 200 jobs, as fetched by LoadDataAsync; FilteredJobs narrows this list for
    /// display.
    /// </summary>
    private IReadOnlyList<JobListItem> _jobs = Array.Empty<JobListItem>();
    /// <summary>
    /// The page opens on active jobs; any other filter must be chosen by the user.
    /// </summary>
    private JobFilter _filter = JobFilter.Active;

    /// <summary>
    /// Id of the job whose detail panel is open, or null if none is open; LoadDataAsync uses it to
    /// fetch that job's history again.
    /// </summary>
    private Guid? _expandedJobId;
    /// <summary>
    /// Stays null while the history for _expandedJobId is loading.
    /// </summary>
    private DeploymentJob? _expandedJob;

    /// <summary>
    /// Shared options for the wider dialogs; _smallDialog is the narrower variant.
    /// </summary>
    private readonly DialogOptions _wideDialog = new()
    {
        MaxWidth = MaxWidth.Medium,
        FullWidth = true,
        CloseButton = true
    };

    // „Auftrag hinzufügen“ (einheitlicher Eintrittspunkt für Paket-, Skript- und Benachrichtigungsaufträge)
    private bool _createDialogOpen;
    private int _createTabIndex; // 0 = Paket, 1 = Skript, 2 = Nachricht, 3 = Neustart
    /// <summary>
    /// Only packages with at least one enabled, non-deleted version; both OpenCreateDialog and
    /// OpenScheduleDialog overwrite this list.
    /// </summary>
    private IReadOnlyList<Package> _packages = Array.Empty<Package>();
    /// <summary>
    /// Enabled, non-deleted versions of the chosen package, newest first, filled by
    /// OnCreatePackageChanged.
    /// </summary>
    private IReadOnlyList<PackageVersion> _createVersions = Array.Empty<PackageVersion>();
    private IReadOnlyList<Script> _scripts = Array.Empty<Script>();
    /// <summary>
    /// Devices shown for selection, with disabled devices already removed.
    /// </summary>
    private IReadOnlyList<DeviceListItem> _devices = Array.Empty<DeviceListItem>();
    private Guid? _createPackageId;
    private Guid? _createVersionId;
    private Guid? _createScriptId;
    private string _createMessageTitle = "";
    private string _createMessageBody = "";
    private int _createRestartDelay = 5;
    private string? _createRestartMessage;
    /// <summary>
    /// A set, so selecting the same device twice leaves one entry.
    /// </summary>
    private readonly HashSet<Guid> _selectedDeviceIds = new();
    /// <summary>
    /// Set while a create request is running and reset in finally, including on early return or
    /// error.
    /// </summary>
    private bool _busy;

    // Löschen
    private bool _deleteDialogOpen;
    /// <summary>
    /// Remembered between AskDeleteJob and DeleteJobAsync, because the confirm dialog itself
    /// carries no job.
    /// </summary>
    private JobListItem? _deleteTarget;

    // Abschlossene Aufträge aufräumen
    private bool _cleanupDialogOpen;

    // Wiederkehrende Aufträge
    private bool _scheduleDialogOpen;
    private int _scheduleTabIndex; // 0 = Paket, 1 = Skript
    /// <summary>
    /// Used together with _scheduleTabIndex: tab 0 sends only the version id, tab 1 sends only the
    /// script id.
    /// </summary>
    private IReadOnlyList<ScheduledJob> _schedules = Array.Empty<ScheduledJob>();
    private IReadOnlyList<PackageVersion> _scheduleVersions = Array.Empty<PackageVersion>();
    private string? _scheduleName;
    private Guid? _schedulePackageId;
    private Guid? _scheduleVersionId;
    private Guid? _scheduleScriptId;
    /// <summary>
    /// Default interval of 24 hours, restored each time the schedule dialog opens.
    /// </summary>
    private int _scheduleIntervalHours = 24;
    /// <summary>
    /// Null means no target kind is sent with the schedule request.
    /// </summary>
    private DeviceKind? _scheduleTargetKind;

    // Beenden erzwingen
    private bool _forceCancelDialogOpen;
    /// <summary>
    /// Remembered between AskForceCancel and ForceCancelAsync.
    /// </summary>
    private JobListItem? _forceCancelTarget;
    private readonly DialogOptions _smallDialog = new()
    {
        MaxWidth = MaxWidth.Small,
        FullWidth = true,
        CloseButton = true
    };

    /// <summary>
    /// German label for a filter, with the enum name as a fallback for any value not listed.
    /// </summary>
    private static string FilterLabel(JobFilter filter) => filter switch
    {
        JobFilter.All => "Alle",
        JobFilter.Active => "Aktiv",
        JobFilter.Succeeded => "Erfolgreich",
        JobFilter.Failed => "Fehlgeschlagen",
        JobFilter.CancelledOrExpired => "Abgebrochen/Abgelaufen",
        _ => filter.ToString()
    };

    /// <summary>
    /// Active means any non-terminal status; Succeeded also counts SucceededRebootRequired, and All
    /// falls to the default arm and returns the whole list.
    /// </summary>
    private IEnumerable<JobListItem> FilteredJobs => _filter switch
    {
        JobFilter.Active => _jobs.Where(j => !j.Status.IsTerminal()),
        JobFilter.Succeeded => _jobs.Where(j => j.Status is JobStatus.Succeeded or JobStatus.SucceededRebootRequired),
        JobFilter.Failed => _jobs.Where(j => j.Status == JobStatus.Failed),
        JobFilter.CancelledOrExpired => _jobs.Where(j =>
            j.Status is JobStatus.Cancelled or JobStatus.Expired),
        _ => _jobs,
    };

    /// <summary>
    /// Job and schedule events trigger a reload, so schedules changed elsewhere show up here too.
    /// </summary>
    protected override bool ShouldReload(UiEvent uiEvent) => uiEvent.Type is UiEventType.JobUpdated or UiEventType.SchedulesChanged;

    /// <summary>
    /// Called after every data-changing action, so it must fetch everything the page shows.
    /// </summary>
    protected override async Task LoadDataAsync()
    {
        _jobs = await JobSvc.GetJobsAsync(limit: 200);

        _schedules = await ScheduleSvc.GetSchedulesAsync();

        // Fetches the open job's history again so its detail panel stays current after a reload.
        if (_expandedJobId is { } id)
            _expandedJob = await JobSvc.GetJobWithHistoryAsync(id);
    }

    /// <summary>
    /// Uses the label of the preset whose Hours match; when that label is null, the text is built
    /// from the hour count, so 36 gives "Alle 36 h".
    /// </summary>
    private static string IntervalLabel(int hours) =>
        ScheduleService.IntervalPresets.FirstOrDefault(p => p.Hours == hours).Label ?? $"Alle {hours} h";

    /// <summary>
    /// Loads packages and scripts first, then resets every schedule field so values from the last
    /// dialog do not carry over.
    /// </summary>
    private Task OpenScheduleDialog() => RunExclusiveAsync(async () =>
    {
        var packages = await PackageSvc.GetPackagesAsync();
        _packages = packages.Where(p => p.Versions.Any(v => v.IsEnabled && !v.IsDeleted)).ToList();
        var scripts = await ScriptSvc.GetScriptsAsync();
        _scripts = scripts.ToList();

        _scheduleName = null;
        _schedulePackageId = null;
        _scheduleVersionId = null;
        _scheduleVersions = Array.Empty<PackageVersion>();
        _scheduleScriptId = null;
        _scheduleIntervalHours = 24;
        _scheduleTargetKind = null;
        _scheduleTabIndex = 0;
        _scheduleDialogOpen = true;
    });

    /// <summary>
    /// Selecting a package preselects its highest VersionNormalized; a null or unknown id empties
    /// the version list and clears the version.
    /// </summary>
    private void OnSchedulePackageChanged(Guid? packageId)
    {
        _schedulePackageId = packageId;
        var package = _packages.FirstOrDefault(p => p.Id == packageId);
        _scheduleVersions = package?.Versions
            .Where(v => v.IsEnabled && !v.IsDeleted)
            .OrderByDescending(v => v.VersionNormalized)
            .ToList() ?? new List<PackageVersion>();
        _scheduleVersionId = _scheduleVersions.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// The tab index decides whether a package version or a script is sent, and the other id is
    /// always null.
    /// </summary>
    private Task CreateScheduleAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            await ScheduleSvc.CreateAsync(new ScheduledJobRequest
            {
                Name = _scheduleName ?? "",
                PackageVersionId = _scheduleTabIndex == 0 ? _scheduleVersionId : null,
                ScriptId = _scheduleTabIndex == 1 ? _scheduleScriptId : null,
                IntervalHours = _scheduleIntervalHours,
                TargetKind = _scheduleTargetKind
            });
            Snackbar.Add("Plan angelegt — der erste Lauf startet innerhalb der nächsten Minute.",
                Severity.Success);
            _scheduleDialogOpen = false;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }

        // Runs after success and after a handled error, so the schedule list always reflects the
        // server.
        await LoadDataAsync();
    });

    /// <summary>
    /// Sends the opposite of the current flag; the message reads the old value, so a schedule that
    /// was enabled reports "pausiert".
    /// </summary>
    private Task ToggleScheduleAsync(ScheduledJob schedule) => RunExclusiveAsync(async () =>
    {
        var updated = await ScheduleSvc.SetEnabledAsync(schedule.Id, !schedule.IsEnabled);
        if (updated)
            Snackbar.Add(schedule.IsEnabled ? "Plan pausiert." : "Plan fortgesetzt.", Severity.Info);
        await LoadDataAsync();
    });

    /// <summary>
    /// The message says existing jobs stay; only the schedule is removed.
    /// </summary>
    private Task DeleteScheduleAsync(ScheduledJob schedule) => RunExclusiveAsync(async () =>
    {
        var deleted = await ScheduleSvc.DeleteAsync(schedule.Id);
        if (deleted)
            Snackbar.Add($"Plan „{schedule.Name}“ gelöscht — bereits angelegte Aufträge bleiben.",
                Severity.Info);
        await LoadDataAsync();
    });

    /// <summary>
    /// Clicking the open job again collapses it; clicking another job switches the panel to it.
    /// </summary>
    private Task ToggleDetailsAsync(Guid jobId) => RunExclusiveAsync(async () =>
    {
        if (_expandedJobId == jobId)
        {
            _expandedJobId = null;
            _expandedJob = null;
            return;
        }

        _expandedJobId = jobId;
        // Cleared before the await so the previous job's history does not appear under the new id
        // while loading.
        _expandedJob = null;
        _expandedJob = await JobSvc.GetJobWithHistoryAsync(jobId);
    });

    /// <summary>
    /// A false result from CancelAsync is reported as a job that can no longer be cancelled, and
    /// the list is reloaded either way.
    /// </summary>
    private Task CancelJobAsync(Guid jobId) => RunExclusiveAsync(async () =>
    {
        var cancelled = await JobSvc.CancelAsync(jobId);
        if (cancelled)
        {
            Snackbar.Add("Auftrag abgebrochen.", Severity.Info);
        }
        else
        {
            Snackbar.Add("Der Auftrag kann nicht mehr abgebrochen werden (Installation läuft bereits oder ist abgeschlossen).", Severity.Warning);
        }

        await LoadDataAsync();
    });

    /// <summary>
    /// A failed retry shows no message; the reload still runs.
    /// </summary>
    private Task RetryJobAsync(Guid jobId) => RunExclusiveAsync(async () =>
    {
        var retried = await JobSvc.RetryAsync(jobId);
        if (retried)
            Snackbar.Add("Auftrag wird wiederholt.", Severity.Success);

        await LoadDataAsync();
    });

    /// <summary>
    /// Same reset pattern as OpenScheduleDialog, plus the device list and an empty selection.
    /// </summary>
    private Task OpenCreateDialog() => RunExclusiveAsync(async () =>
    {
        var packages = await PackageSvc.GetPackagesAsync();
        _packages = packages.Where(p => p.Versions.Any(v => v.IsEnabled && !v.IsDeleted)).ToList();
        var scripts = await ScriptSvc.GetScriptsAsync();
        _scripts = scripts.ToList();
        var devices = await DeviceSvc.GetDevicesAsync();
        _devices = devices.Where(d => d.Status != DeviceStatus.Disabled).ToList();

        _createPackageId = null;
        _createVersionId = null;
        _createScriptId = null;
        _createMessageTitle = "";
        _createMessageBody = "";
        _createRestartDelay = 5;
        _createRestartMessage = null;
        _createVersions = Array.Empty<PackageVersion>();
        _selectedDeviceIds.Clear();
        _createTabIndex = 0;
        _createDialogOpen = true;
    });

    /// <summary>
    /// Same version selection as OnSchedulePackageChanged, but it fills the create dialog's fields.
    /// </summary>
    private void OnCreatePackageChanged(Guid? packageId)
    {
        _createPackageId = packageId;
        var package = _packages.FirstOrDefault(p => p.Id == packageId);
        _createVersions = package?.Versions
            .Where(v => v.IsEnabled && !v.IsDeleted)
            .OrderByDescending(v => v.VersionNormalized)
            .ToList() ?? new List<PackageVersion>();
        _createVersionId = _createVersions.FirstOrDefault()?.Id;
    }

    private void ToggleDevice(Guid deviceId, bool selected)
    {
        if (selected) _selectedDeviceIds.Add(deviceId);
        else _selectedDeviceIds.Remove(deviceId);
    }

    /// <summary>
    /// Adds to the current selection without clearing it first, unlike the two methods below, which
    /// replace it.
    /// </summary>
    private void SelectAllDevices()
    {
        foreach (var d in _devices) _selectedDeviceIds.Add(d.Id);
    }

    private void SelectOnlineDevices()
    {
        _selectedDeviceIds.Clear();
        foreach (var d in _devices.Where(d => d.IsOnline)) _selectedDeviceIds.Add(d.Id);
    }

    private void SelectKind(DeviceKind kind)
    {
        _selectedDeviceIds.Clear();
        foreach (var d in _devices.Where(d => d.Kind == kind)) _selectedDeviceIds.Add(d.Id);
    }

    /// <summary>
    /// Tab 3 creates restart jobs, 2 message jobs, 1 script jobs, and any other index a package
    /// install.
    /// </summary>
    private Task CreateJobsAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            // Copied so the request does not depend on the live set.
            var deviceIds = _selectedDeviceIds.ToList();

            string? overrideMessage = null;
            if (_createTabIndex == 3)
            {
                // Neustart-Auftrag
                await JobSvc.CreateRestartJobsAsync(deviceIds, _createRestartDelay, _createRestartMessage);
            }
            else if (_createTabIndex == 2)
            {
                // Benachrichtigungsauftrag
                await JobSvc.CreateMessageJobsAsync(deviceIds, _createMessageTitle, _createMessageBody);
            }
            else if (_createTabIndex == 1)
            {
                // Skriptauftrag
                if (_createScriptId is not { } skriptId)
                {
                    Snackbar.Add("Bitte ein Skript auswählen.", Severity.Warning);
                    // Returning here keeps the dialog open; finally still clears _busy.
                    return;
                }
                await JobSvc.CreateScriptJobsAsync(deviceIds, skriptId);
            }
            else
            {
                if (_createVersionId is not { } versionId)
                {
                    Snackbar.Add("Bitte Paket und Version auswählen.", Severity.Warning);
                    return;
                }
                var result = await JobSvc.CreateJobsAsync(deviceIds, versionId, JobAction.Install);
                // Only package installs report counts from the service: with 3 created and 2
                // already open, the text is "Auftrag für 3 PC(s) angelegt (2 bereits offen).", and
                // 0 created shows the nothing-new text.
                overrideMessage = result.Created == 0
                    ? "Für die ausgewählten PCs ist bereits ein Auftrag offen — nichts Neues angelegt."
                    : result.SkippedAlreadyOpen > 0
                        ? $"Auftrag für {result.Created} PC(s) angelegt ({result.SkippedAlreadyOpen} bereits offen)."
                        : $"Auftrag für {result.Created} PC(s) angelegt.";
            }

            // Restart, message and script jobs fall back to the number of selected devices.
            Snackbar.Add(overrideMessage ?? $"Auftrag für {deviceIds.Count} PC(s) angelegt.",
                Severity.Success);
            _createDialogOpen = false;
            await LoadDataAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    });

    private void AskDeleteJob(JobListItem job)
    {
        _deleteTarget = job;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Closes the dialog before the null check, so the dialog also closes when no target is set.
    /// </summary>
    private Task DeleteJobAsync() => RunExclusiveAsync(async () =>
    {
        _deleteDialogOpen = false;
        if (_deleteTarget is null) return;

        // Sends one id to the batch delete; on a count of 0, the returned error text is shown, or
        // a fallback if there is none.
        var (deleted, error) = await JobSvc.DeleteJobsAsync(new[] { _deleteTarget.Id });
        Snackbar.Add(deleted > 0 ? "Auftrag gelöscht." : error ?? "Löschen nicht möglich.",
            deleted > 0 ? Severity.Success : Severity.Warning);
        _deleteTarget = null;
        await LoadDataAsync();
    });

    // -- Abgeschlossene aufräumen -------------------------------------------

    private void AskCleanup() => _cleanupDialogOpen = true;

    /// <summary>
    /// An empty cleanup is reported as info rather than success.
    /// </summary>
    private Task CleanupAsync() => RunExclusiveAsync(async () =>
    {
        _cleanupDialogOpen = false;
        var deleted = await JobSvc.DeleteAllFinishedJobsAsync();
        Snackbar.Add(deleted > 0
                ? $"{deleted} abgeschlossene Aufträge gelöscht."
                : "Es gab nichts aufzuräumen.",
            deleted > 0 ? Severity.Success : Severity.Info);
        await LoadDataAsync();
    });

    // -- Beenden erzwingen ---------------------------------------------------

    private void AskForceCancel(JobListItem job)
    {
        _forceCancelTarget = job;
        _forceCancelDialogOpen = true;
    }

    /// <summary>
    /// Uses the same close-first, then null-check order as DeleteJobAsync.
    /// </summary>
    private Task ForceCancelAsync() => RunExclusiveAsync(async () =>
    {
        _forceCancelDialogOpen = false;
        if (_forceCancelTarget is null) return;

        var forced = await JobSvc.ForceCancelAsync(_forceCancelTarget.Id);
        if (forced)
        {
            // A forced end is shown as a warning and asks the user to check the PC's installation
            // state.
            Snackbar.Add(
                "Auftrag beendet. Bitte auf dem PC prüfen, ob die Software installiert ist.",
                Severity.Warning);
        }
        else
        {
            Snackbar.Add("Der Auftrag ist bereits abgeschlossen.", Severity.Info);
        }

        _forceCancelTarget = null;
        await LoadDataAsync();
    });

    /// <summary>
    /// Filter choices used only by this page, with labels from FilterLabel and matching logic in
    /// FilteredJobs.
    /// </summary>
    private enum JobFilter
    {
        All,
        Active,
        Succeeded,
        Failed,
        CancelledOrExpired
    }
}
