using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Execution;

/// <summary>Führt den Installer, Deinstallationsbefehl oder das Skript eines Auftrags aus.</summary>
public interface IInstallerRunner
{
    Task<InstallerRunResult> RunAsync(JobDto job, string installerFilePath, CancellationToken cancellationToken);
}

/// <summary>Exit-Code (-1 = unbekannt), die Logdatei des Laufs und ob das Zeitlimit zuschlug.</summary>
public sealed record InstallerRunResult
{
    public int ExitCode { get; init; } = -1;
    public string LogFilePath { get; init; } = "";
    public bool TimedOut { get; init; }
}
