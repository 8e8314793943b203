namespace AlleNo.Shared;

/// <summary>
/// Paths of the agent API, relative and without a leading slash so that they resolve against the
/// configured server URL, and the admin export links the console offers.
/// </summary>
public static class ApiRoutes
{
    public const string Enroll = "api/v1/agents/enroll";
    public const string Checkin = "api/v1/devices/checkin";
    public const string JobStatusTemplate = "api/v1/jobs/{jobId:guid}/status";
    public const string PackageDownloadTemplate = "api/v1/packages/{packageVersionId:guid}/download";
    public const string Inventory = "api/v1/devices/inventory";
    public const string WindowsUpdates = "api/v1/devices/windows-updates";
    public const string BitLocker = "api/v1/devices/bitlocker";
    public const string Unenroll = "api/v1/devices/unenroll";
    public const string RemoteAgentTemplate = "api/remote/{sessionId:guid}";
    public const string RemoteViewerTemplate = "api/remote/{sessionId:guid}/viewer";

    public static string JobStatus(Guid jobId) => $"api/v1/jobs/{jobId}/status";
    public static string PackageDownload(Guid packageVersionId) => $"api/v1/packages/{packageVersionId}/download";
    public static string RemoteAgent(Guid sessionId) => $"api/remote/{sessionId}";
    public static string RemoteViewer(Guid sessionId) => $"api/remote/{sessionId}/viewer";

    public static string AdminExportPackage(Guid packageId) => $"/api/admin/export/package/{packageId}";
    public static string AdminExportScript(Guid scriptId) => $"/api/admin/export/script/{scriptId}";
}
