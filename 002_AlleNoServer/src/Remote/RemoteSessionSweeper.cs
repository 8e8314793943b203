using AlleNo.Server.Data;
using AlleNo.Server.Services;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Remote;

/// <summary>
/// Schließt beim Start die Protokolle der Sitzungen, die ein Neustart abgeschnitten hat (die Registry lebt nur
/// im Speicher), und beendet danach regelmäßig Sitzungen, deren Beitritts- oder Idle-Timeout abgelaufen ist.
/// </summary>
public sealed class RemoteSessionSweeper : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly RemoteSessionRegistry _registry;
    private readonly ILogger<RemoteSessionSweeper> _logger;

    public RemoteSessionSweeper(IServiceScopeFactory scopes, RemoteSessionRegistry registry, ILogger<RemoteSessionSweeper> logger)
    {
        _scopes = scopes;
        _registry = registry;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using (var scope = _scopes.CreateScope())
        {
            var now = DateTime.UtcNow;
            // Once per start and before the first sweep: every log without an end time belongs to
            // a session lost with the in-memory registry. Such logs get the current time and
            // ServerRestart.
            await scope.ServiceProvider.GetRequiredService<AlleNoDbContext>().RemoteSessionLogs
                .Where(l => l.EndedAtUtc == null)
                .ExecuteUpdateAsync(set => set
                    .SetProperty(l => l.EndedAtUtc, now)
                    .SetProperty(l => l.EndReason, RemoteSessionEndReason.ServerRestart), stoppingToken);
        }

        // The first sweep runs 30 s after the logs are closed, then every 30 s.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // The service comes from a fresh scope on each tick so its dependencies last only
                // one sweep.
                using var scope = _scopes.CreateScope();
                var remote = scope.ServiceProvider.GetRequiredService<RemoteAssistService>();
                foreach (var sessionId in _registry.FindStale())
                    await remote.EndAsync(sessionId, RemoteSessionEndReason.Timeout);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Fernwartung: Aufräumen abgelaufener Sitzungen fehlgeschlagen.");
            }
        }
    }
}
