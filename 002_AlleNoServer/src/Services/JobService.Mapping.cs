using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Packaging;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Erzeugt Auftraege fuer einen Client und nimmt dessen Rueckmeldung entgegen.
/// Jeder Statuswechsel wird als HistoryEntry protokolliert.
/// </summary>
public sealed partial class JobService
{
    /// <summary>Gibt einen Auftrag inklusive Historie und allen Details fuer die Detailseite zurueck, null wenn nicht vorhanden.</summary>
    public async Task<DeploymentJob?> GetJobWithHistoryAsync(Guid jobId) =>
        await _db.DeploymentJobs.AsNoTracking()
            .Include(j => j.Device)
            .Include(j => j.PackageVersion)
                .ThenInclude(v => v!.Package)
            .Include(j => j.Script)
            .Include(j => j.PlanRun)
                .ThenInclude(r => r!.Plan)
            .Include(j => j.History.OrderBy(h => h.TimestampUtc))
            .FirstOrDefaultAsync(j => j.Id == jobId);

    private void ChangeStatus(DeploymentJob job, JobStatus newStatus, string? message, string? source)
    {
        // The history entry must be added before job.Status is overwritten, because OldStatus
        // reads the current status; after the assignment both fields would hold the new value.
        _db.JobHistoryEntries.Add(new JobHistoryEntry
        {
            JobId = job.Id,
            TimestampUtc = DateTime.UtcNow,
            OldStatus = job.Status,
            NewStatus = newStatus,
            Message = message,
            Source = source,
        });
        // Only the entity is changed here; nothing is saved, so the history entry and the status
        // change reach the database together only when the caller saves the context.
        job.Status = newStatus;
    }

    private JobDto MapToDto(DeploymentJob job, string? messageSender = null)
    {
        if (job.Action == JobAction.Restart)
        {
            // Neustart hat kein Paket - der Client startet direkt neu, ohne Download/Installer.
            int delay = job.RestartDelayMinutes ?? 0;
            return new JobDto
            {
                JobId = job.Id,
                Action = JobAction.Restart,
                PackageName = "Neustart",
                Version = delay == 0 ? "sofort" : $"in {delay} min",
                RestartDelayMinutes = delay,
                MessageBody = job.MessageBody,
                // 0 = shutdown.exe erfolgreich aufgerufen; der Neustart selbst unterbricht
                // die Agent-Verbindung, ein spaeter eingehender Exit-Code 3010/1641 waere also irrelevant.
                SuccessExitCodes = new[] { 0 },
                TimeoutMinutes = 5,
                RebootBehavior = RebootBehavior.Never,
            };
        }

        /*
         * Windows-Updates braucht kein Paket. WuSelection waehlt, welche Stufe in den Filter
         * kommt (nur Sicherheit + kritisch vs. alle Qualitaetsupdates).
         */
        if (job.Action == JobAction.InstallWindowsUpdates)
        {
            // A Windows update job without a selection runs with SecurityAndCritical, and the version
            // text the client sees shows "Sicherheit + kritisch".
            WuUpdateSelection selection = job.WuSelection ?? WuUpdateSelection.SecurityAndCritical;
            return new JobDto
            {
                JobId = job.Id,
                Action = JobAction.InstallWindowsUpdates,
                PackageName = "Windows-Updates",
                Version = selection == WuUpdateSelection.All ? "alle Qualitätsupdates" : "Sicherheit + kritisch",
                WuSelection = selection,
                SuccessExitCodes = new[] { 0 },
                TimeoutMinutes = 180,
                RebootBehavior = RebootBehavior.Never,
            };
        }

        // Nachricht hat kein Paket - der Client zeigt sie als Hinweis, startet nichts.
        if (job.Action == JobAction.ShowMessage)
        {
            return new JobDto
            {
                JobId = job.Id,
                Action = JobAction.ShowMessage,
                PackageName = job.MessageTitle ?? "Nachricht",
                Version = "",
                MessageTitle = job.MessageTitle,
                MessageBody = job.MessageBody,
                MessageSender = messageSender,
                SuccessExitCodes = new[] { 0 },
                TimeoutMinutes = 5,
                RebootBehavior = RebootBehavior.Never,
            };
        }

        // Eigenes Skript - kein Paket, keine Installer-/Uninstaller-Argumente.
        if (job.Action == JobAction.RunScript)
        {
            // A script job is expected to be loaded with its Script; without it this line throws a
            // NullReferenceException.
            Script script = job.Script!;
            return new JobDto
            {
                JobId = job.Id,
                Action = JobAction.RunScript,
                PackageName = script.Name,
                Version = script.Kind == ScriptKind.PowerShell ? "PowerShell" : "Eingabeaufforderung",
                ScriptContent = script.Content,
                ScriptKind = script.Kind,
                NetworkPath = script.NetworkPath,
                NetworkUser = script.NetworkUser,
                NetworkPassword = _secrets.Unprotect(script.NetworkPasswordEncrypted),
                SuccessExitCodes = ParseExitCodes(script.SuccessExitCodes),
                TimeoutMinutes = script.TimeoutMinutes,
                RebootBehavior = RebootBehavior.Never,
            };
        }

        // Every action not handled above is treated as a package job and needs a loaded
        // PackageVersion.
        PackageVersion v = job.PackageVersion!;
        // For an uninstall, the command stored on the job wins over the one stored on the package
        // version; for every other action no uninstall command is sent.
        return new JobDto
        {
            JobId = job.Id,
            Action = job.Action,
            PackageName = v.Package?.Name ?? "(unbekannt)",
            Version = v.Version,
            PackageVersionId = v.Id,
            SourceType = v.SourceType,
            InstallerType = v.InstallerType,
            FileName = v.OriginalFileName,
            FileSizeBytes = v.FileSizeBytes,
            Sha256 = v.Sha256 ?? "",
            InstallArgs = v.InstallArgs,
            UninstallCommand = job.Action == JobAction.Uninstall ? job.UninstallCommand ?? v.UninstallCommand : null,
            NetworkPath = v.NetworkPath,
            NetworkUser = v.NetworkUser,
            NetworkPassword = _secrets.Unprotect(v.NetworkPasswordEncrypted),
            SuccessExitCodes = ParseExitCodes(v.SuccessExitCodes),
            TimeoutMinutes = v.TimeoutMinutes,
            RebootBehavior = v.RebootBehavior,
        };
    }

    /// <summary>Parst eine kommagetrennte Liste ganzer Zahlen; Default 0, 3010, 1641.</summary>
    internal static IReadOnlyList<int> ParseExitCodes(string? csv)
    {
        // A null, empty or whitespace-only list falls back to 0, 3010 and 1641, so a package or
        // script without its own setting still treats those exit codes as success.
        if (string.IsNullOrWhiteSpace(csv))
        {
            return new[] { 0, 3010, 1641 };
        }

        List<int> codes = new();
        foreach (string part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, out int n))
            {
                codes.Add(n);
            }
        }

        // If every entry fails to parse, for example "a, b", the list is empty and the same
        // default applies, so a job never goes out with no success code at all. Input "0, x, 5"
        // gives 0 and 5, since unparsable parts are skipped silently.
        return codes.Count > 0 ? codes : new[] { 0, 3010, 1641 };
    }

    /// <summary>
    /// Strings longer than maxLength are cut to the first maxLength characters, for example
    /// "abcdef" with 4 gives "abcd"; null is returned unchanged.
    /// </summary>
    private static string? Truncate(string? value, int maxLength) =>
        value is not null && value.Length > maxLength ? value[..maxLength] : value;
}
