namespace AlleNo.Agent.Infrastructure;

/// <summary>
/// CLI-Modi des Agent-EXE: Version und Abmeldung am Server.
/// Reine Konsolenbefehle mit kurzer Textausgabe. Der Server-Abmelde-Aufruf wird
/// best-effort ausgefuehrt und schlaegt nie hart fehl.
/// </summary>
public static class CliCommands
{
    public static int RunVersion()
    {
        Console.WriteLine($"AlleNo Agent {SystemInfo.AgentVersion}");
        return 0;
    }

    /// <summary>
    /// Best-effort-Abmeldung: meldet das Geraet am Server ab (kurzes Timeout),
    /// falls ein API-Token vorliegt — Fehler/fehlende Erreichbarkeit werden
    /// ignoriert, da lokaler Cleanup moeglich bleiben muss.
    /// </summary>
    public static async Task<int> RunUnenrollAsync()
    {
        try
        {
            // Built in service mode so that, without an override, it reads the same ProgramData
            // token and config the service uses.
            var paths = new AgentPaths(isWindowsService: true);
            var config = new ConfigProvider(paths);
            var tokenStore = new TokenStore(paths);

            string? serverUrl = config.GetServerUrl();
            // Unenrolment needs both a server URL and a stored API token; without either it is
            // skipped, and the exit code stays 0.
            if (string.IsNullOrWhiteSpace(serverUrl) || tokenStore.GetApiToken() is null)
            {
                Console.WriteLine("Abmeldung übersprungen: keine Server-Anbindung oder kein API-Token vorhanden.");
                return 0;
            }

            var logger = Microsoft.Extensions.Logging.Abstractions.NullLogger<ServerApiClient>.Instance;
            using var client = new ServerApiClient(config, tokenStore, logger);
            // Five seconds bound the whole server call, so an unreachable server cannot block the
            // cleanup that follows.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            bool ok = await client.UnenrollAsync(cts.Token);
            Console.WriteLine(ok
                ? "Abmeldung am Server erfolgreich."
                : "Abmeldung am Server nicht möglich — wird ignoriert.");
        }
        catch (Exception ex)
        {
            /* Best-effort: lokaler Cleanup darf daran nicht haengen. */
            Console.WriteLine($"Abmeldung am Server fehlgeschlagen — wird ignoriert ({ex.GetType().Name}).");
        }

        // Always 0, whether the call worked, failed or threw, so callers cannot tell the outcomes
        // apart by exit code.
        return 0;
    }
}
