namespace AlleNo.Server.Infrastructure;

/// <summary>
/// Ordner des Servers. Der Datenordner kommt aus der Einstellung <c>DataDir</c>; ohne sie ist es
/// unter Windows <c>%ProgramData%\AlleNo\Server</c>, sonst <c>./data</c>.
/// </summary>
public sealed class ServerPaths
{
    public ServerPaths(IConfiguration configuration)
    {
        var configured = configuration["DataDir"];
        DataDir = Path.GetFullPath(!string.IsNullOrWhiteSpace(configured) ? configured
            : OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlleNo", "Server")
                : "data");
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogsDir);
    }

    public string DataDir { get; }
    public string LogsDir => Path.Combine(DataDir, "logs");
    public string DatabasePath => Path.Combine(DataDir, "alleno.db");
    public string KeysDir => Path.Combine(DataDir, "keys");
    public string CertificatePath => Path.Combine(DataDir, "server.pfx");
    public string PackagesDir => Path.Combine(DataDir, "packages");
    /// <summary>Vorgemerkte Wiederherstellung und die Sicherheitskopien vorheriger Stände.</summary>
    public string RestoreDir => Path.Combine(DataDir, "restore");
}
