namespace AlleNo.Agent.Execution;

/// <summary>Ergebnis von <see cref="DownloadService.EnsureLocalInstallerAsync"/>: der Pfad der geprüften Datei oder der Grund des Scheiterns.</summary>
public sealed record DownloadResult(bool Success, string? InstallerPath, string? FailureReason)
{
    public static DownloadResult Ok(string installerPath) => new(true, installerPath, null);

    public static DownloadResult Fail(string reason) => new(false, null, reason);
}
