using System.Text;
using AlleNo.Server.Data;
using AlleNo.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Messaging;

/// <summary>
/// Meldet endgültig fehlgeschlagene Installationen, Deinstallationen und Skripte per Mail. Fehlschläge
/// kurz nacheinander werden gebündelt: gesendet wird, wenn der älteste noch nicht gemeldete
/// Fehlschlag das Sammelfenster hinter sich hat.
/// </summary>
public sealed class SmtpFailureDigestService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SmtpFailureDigestService> _logger;

    public SmtpFailureDigestService(IServiceScopeFactory scopes, ILogger<SmtpFailureDigestService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The timer ticks once a minute. The digest window from settings decides when a mail
        // actually goes out.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // Each tick gets a new scope, so the DbContext and the scoped settings are never
                // reused between runs.
                using var scope = _scopes.CreateScope();
                await RunOnceAsync(scope.ServiceProvider, stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Fehler-Benachrichtigung per Mail fehlgeschlagen.");
            }
        }
    }

    /// <summary>Ein Durchlauf: sendet höchstens eine Sammelmail.</summary>
    private static async Task RunOnceAsync(IServiceProvider services, CancellationToken ct)
    {
        var nowUtc = DateTime.UtcNow;
        var settings = services.GetRequiredService<SettingsService>();
        if (!await settings.GetSmtpEnabledAsync())
            return;
        var db = services.GetRequiredService<AlleNoDbContext>();
        var failed = await db.DeploymentJobs
            .Include(j => j.Device)
            .Include(j => j.PackageVersion).ThenInclude(v => v!.Package)
            .Include(j => j.Script)
            .Where(j => j.Status == JobStatus.Failed && j.FailureNotifiedAtUtc == null && j.AttemptCount >= j.MaxAttempts
                && (j.Action == JobAction.Install || j.Action == JobAction.Uninstall || j.Action == JobAction.RunScript))
            .ToListAsync(ct);
        if (failed.Count == 0)
            return;
        var window = TimeSpan.FromMinutes(await settings.GetSmtpDigestWindowMinutesAsync());
        // The run waits until the oldest unreported failure is older than the window. Example:
        // window 10 min, oldest failure at 12:00. Nothing is sent before 12:10, and then every
        // failure collected by that time goes into one mail. Jobs without FinishedAtUtc count from
        // CreatedAtUtc.
        if (failed.Min(j => j.FinishedAtUtc ?? j.CreatedAtUtc) + window > nowUtc)
            return;

        var body = new StringBuilder("Folgende Aufträge sind endgültig fehlgeschlagen (nach dem letzten Wiederholungsversuch):\n\n");
        foreach (var job in failed.OrderBy(j => j.FinishedAtUtc))
        {
            // The script name is used if present. Otherwise package name and version are used,
            // trimmed so a missing part leaves no stray space.
            var what = job.Script?.Name ?? $"{job.PackageVersion?.Package?.Name} {job.PackageVersion?.Version}".Trim();
            var action = job.Action switch { JobAction.Install => "Installation", JobAction.Uninstall => "Deinstallation", _ => "Skript" };
            body.Append($"- {job.Device?.DisplayName ?? job.Device?.Hostname}: {action} „{what}“");
            body.Append(job.ExitCode is { } code ? $", Exit-Code {code}" : "");
            body.Append(string.IsNullOrWhiteSpace(job.ErrorMessage) ? "\n" : $" — {job.ErrorMessage}\n");
        }
        var subject = failed.Count == 1 ? "AlleNo: 1 Auftrag fehlgeschlagen" : $"AlleNo: {failed.Count} Aufträge fehlgeschlagen";
        var (ok, _) = await services.GetRequiredService<SmtpMailService>().SendAsync(subject, body.ToString(), ct);
        // Nothing is marked after a failed send, so the same jobs are tried again on the next
        // tick.
        if (!ok)
            return;
        // Exactly the jobs listed in the mail are marked, all with the run's start time.
        foreach (var job in failed)
            job.FailureNotifiedAtUtc = nowUtc;
        await db.SaveChangesAsync(ct);
    }
}
