namespace AlleNo.Agent.Infrastructure;

/// <summary>
/// Alle Daten-Pfade des Agent-Dienstes an einer Stelle. Im Dienst-Modus liegen
/// Zustand, Cache und Logs unter ProgramData.
///
/// Override: Umgebungsvariable <c>ALLENO_AGENT_DATA</c> ersetzt die
/// Root-Wurzel (Verzeichnis-Override fuer Dev).
/// </summary>
public sealed class AgentPaths
{
    /// <summary>
    /// Used as the service root and, by ForCompanion, only when this directory already exists on
    /// the machine.
    /// </summary>
    public const string DefaultProductionRoot = @"C:\ProgramData\AlleNo\Agent";
    public const string DataRootEnvVar = "ALLENO_AGENT_DATA";

    /// <summary>
    /// A non-blank ALLENO_AGENT_DATA wins in both modes; without it the service uses ProgramData
    /// and everything else uses devdata.
    /// </summary>
    public AgentPaths(bool isWindowsService)
        : this(ResolveRoot(isWindowsService), isWindowsService)
    {
    }

    private AgentPaths(string root, bool isWindowsService)
    {
        IsWindowsService = isWindowsService;
        Root = root;
        // OutboxDir sits inside StateDir, so it moves with the state directory when the root is
        // overridden.
        StateDir = Path.Combine(Root, "state");
        OutboxDir = Path.Combine(StateDir, "outbox");
        CacheDir = Path.Combine(Root, "cache");
        LogsDir = Path.Combine(Root, "logs");
        CompanionDir = Path.Combine(Root, "companion");
    }

    /// <summary>
    /// Root-Wurzel fuer den Nicht-Service-Modus (Tray-Companion, CLI).
    /// Env-Override <see cref="DataRootEnvVar"/> hat Vorrang.
    /// Ohne Override wird die Produktions-Root verwendet, falls sie existiert;
    /// andernfalls <c>devdata</c>.
    /// </summary>
    public static AgentPaths ForCompanion()
    {
        string? root = Environment.GetEnvironmentVariable(DataRootEnvVar);
        if (!string.IsNullOrWhiteSpace(root))
        {
            // Path.GetFullPath turns a relative override into an absolute path against the current
            // working directory, so the same value can land in different places depending on where
            // the process starts.
            return new AgentPaths(Path.GetFullPath(root), isWindowsService: false);
        }

        // Lets the companion read a service installation's data without any override, and fall
        // back to devdata on a machine without one.
        if (!Directory.Exists(DefaultProductionRoot))
        {
            return new AgentPaths(Path.GetFullPath("devdata"), isWindowsService: false);
        }

        return new AgentPaths(DefaultProductionRoot, isWindowsService: false);
    }

    private static string ResolveRoot(bool isWindowsService)
    {
        string? envOverride = Environment.GetEnvironmentVariable(DataRootEnvVar);
        if (string.IsNullOrWhiteSpace(envOverride))
        {
            // Windows-Dienst ohne Override: Produktions-ProgramData-Root.
            // Nicht-Service-Modus: lokales devdata.
            return isWindowsService
                ? DefaultProductionRoot
                : Path.GetFullPath("devdata");
        }

        // A whitespace-only value counts as unset and falls through to the defaults above.
        return Path.GetFullPath(envOverride);
    }

    public bool IsWindowsService { get; }
    public string Root { get; }
    public string StateDir { get; }
    public string OutboxDir { get; }
    public string CacheDir { get; }
    public string LogsDir { get; }
    public string CompanionDir { get; }
    public string CurrentJobFile => Path.Combine(StateDir, "current-job.json");
    public string InventoryLastFile => Path.Combine(StateDir, "inventory-last.json");
    /// <summary>Agent-Update: angebotene Version und Zahl der Versuche.</summary>
    public string AgentUpdateStateFile => Path.Combine(StateDir, "agent-update.json");
    /// <summary>Protokoll des Agent-Updates (mit dem msiexec-Protokoll).</summary>
    public string AgentUpdateLogFile => Path.Combine(LogsDir, "agent-update.log");

    /// <summary>
    /// Entwicklungs-Fallback: Datei-Konfiguration im Root-Verzeichnis.
    /// Wird nur gelesen, wenn weder ein HKLM-Wert noch eine Umgebungsvariable greift.
    /// </summary>
    public string DevConfigFile => Path.Combine(Root, "config.json");
    /// <summary>Pfad des verschluesselten API-Tokens.</summary>
    public string TokenFile => Path.Combine(StateDir, "token.bin");

    /// <summary>
    /// Legt alle Laufzeit-Verzeichnisse an.
    /// </summary>
    public void EnsureDirectories()
    {
        // CompanionDir is not in this list, so callers that use it must create it themselves.
        foreach (string dir in new[] { Root, StateDir, OutboxDir, CacheDir, LogsDir })
        {
            Directory.CreateDirectory(dir);
        }
    }
}
