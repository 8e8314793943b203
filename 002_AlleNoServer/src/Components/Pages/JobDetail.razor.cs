/*
 * Code-behind for an authorized page that shows one deployment job, identified by the route
 * parameter JobId, with its history timeline. Base-class events trigger reloads through
 * ShouldReload, and LoadDataAsync fetches the job with its history into _job. The render
 * properties derive their text from _job and fall back gracefully while it is still null. Retry,
 * cancel and force-cancel run inside RunExclusiveAsync. Each one sets _busy, calls JobService, and
 * then reloads so the page shows the server's current state.
 */
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace AlleNo.Server.Components.Pages;

/// <summary>Detailansicht eines einzelnen Auftrags mit vollständiger Zeitleiste.</summary>
[Authorize]
public partial class JobDetail : LiveComponentBase
{
    [Parameter] public Guid JobId { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private JobService Jobs { get; set; } = null!;

    /// <summary>
    /// Holds null until the first load completes, so every derived property below must tolerate a
    /// null job.
    /// </summary>
    private DeploymentJob? _job;
    /// <summary>
    /// Set while an action runs and cleared in finally, so it resets even if the service call
    /// throws.
    /// </summary>
    private bool _busy;
    private readonly DialogOptions _dialogOptions = new() { CloseButton = true, MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true };
    /// <summary>
    /// Controls the force-cancel confirmation dialog; only a completed ForceCancelAsync closes it.
    /// </summary>
    private bool _forceDialogOpen;

    /// <summary>
    /// Only JobUpdated events trigger a reload, and only when they carry no JobId or this page's
    /// JobId. An event for another job is ignored.
    /// </summary>
    protected override bool ShouldReload(UiEvent e)
        => e.Type == UiEventType.JobUpdated && (e.JobId is null || e.JobId == JobId);

    protected override async Task LoadDataAsync()
        => _job = await Jobs.GetJobWithHistoryAsync(JobId);

    // ----------------------------------------------------------- Ableitungen

    private string Subject => _job switch
    {
        { PackageVersion: { } v } => $"{(v.Package?.Name ?? "(unbekannt)")} {v.Version}",
        { Script: { } s } => s.Name,
        { Action: JobAction.Restart } => "Neustart",
        { Action: JobAction.InstallWindowsUpdates } => "Windows-Updates",
        _ => _job?.MessageTitle ?? "Nachricht"
    };

    private bool HasLog => !string.IsNullOrWhiteSpace(_job?.LogExcerpt);

    /// <summary>Befehlszeile, die für den Auftrag ausgeführt wird.</summary>
    private string? CommandLine => _job switch
    {
        { Action: JobAction.Install, PackageVersion: { } v } =>
            UiHelpers.BuildCommandPreview(v.InstallerType, v.OriginalFileName, v.InstallArgs,
                v.SourceType == PackageSourceType.NetworkShare),
        { Action: JobAction.Uninstall } j =>
            j.UninstallCommand ?? j.PackageVersion?.UninstallCommand,
        _ => null
    };

    /// <summary>Der letzte Hinweis „Software wird weiterhin erkannt …" des Verlaufs.</summary>
    private string? StillDetectedWarning => _job?.History
        .LastOrDefault(h => h.Message is not null && h.Message.StartsWith("Software wird weiterhin erkannt"))?.Message;

    /// <summary>
    /// A missing timestamp shows an em dash instead of a formatted time.
    /// </summary>
    private static string OptionalTime(DateTime? utc)
        => utc is null ? "—" : UiHelpers.AbsoluteTime(utc.Value);

    /// <summary>Beschriftung der Verlaufsquelle für die Zeitleiste.</summary>
    private static string SourceLabel(string? source) => source switch
    {
        "Agent" => "gemeldet vom Agent",
        "Admin" => "Aktion des Administrators",
        _ => "vom Server"
    };

    /// <summary>Farbpunkt eines Zeitleisten-Eintrags nach dem neuen Status.</summary>
    private static string DotColor(JobHistoryEntry entry) => entry.NewStatus switch
    {
        JobStatus.Succeeded => "var(--mud-palette-success)",
        JobStatus.Failed => "var(--mud-palette-error)",
        JobStatus.Expired => "var(--mud-palette-warning)",
        _ => "var(--mud-palette-info)"
    };

    // ----------------------------------------------------------- Aktionen

    private Task CopyLogAsync() => JS.InvokeVoidAsync("alleNo.copyText", _job?.LogExcerpt ?? "").AsTask();

    /// <summary>
    /// The service result only decides whether the success snackbar appears; the reload runs either
    /// way.
    /// </summary>
    private Task RetryAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            if (await Jobs.RetryAsync(JobId))
                Snackbar.Add("Der Auftrag wird wiederholt.", Severity.Success);
            await LoadDataAsync();
        }
        finally { _busy = false; }
    });

    private Task CancelAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            // A false result means the job could no longer be cancelled. Both outcomes show an
            // Info message.
            var ok = await Jobs.CancelAsync(JobId);
            Snackbar.Add(ok ? "Auftrag abgebrochen." : "Abbrechen war nicht mehr möglich — der Auftrag ist bereits in der Installation.",
                Severity.Info);
            await LoadDataAsync();
        }
        finally { _busy = false; }
    });

    private Task ForceCancelAsync() => RunExclusiveAsync(async () =>
    {
        _busy = true;
        try
        {
            // A failed force-cancel shows no message, but the reload still refreshes the status.
            var ok = await Jobs.ForceCancelAsync(JobId);
            if (ok)
                Snackbar.Add("Die Verfolgung wurde beendet — der Auftrag gilt als fehlgeschlagen.", Severity.Warning);
            // This line is skipped if ForceCancelAsync throws, which leaves the dialog open while
            // finally still clears _busy.
            _forceDialogOpen = false;
            await LoadDataAsync();
        }
        finally { _busy = false; }
    });
}
