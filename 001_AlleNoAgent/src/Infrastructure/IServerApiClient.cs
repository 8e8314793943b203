using System.Net.WebSockets;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Infrastructure;

/// <summary>Die Aufrufe des Agents an den Server (umgesetzt von <see cref="ServerApiClient"/>).</summary>
public interface IServerApiClient
{
    Task<EnrollApiResult> TryEnrollOnceAsync(EnrollRequest body, CancellationToken ct);

    Task<CheckinApiResult> TryCheckinOnceAsync(CheckinRequest body, CancellationToken ct);

    Task<DownloadApiOutcome> DownloadPackageAsync(Guid packageVersionId, string destinationPath, long expectedSizeBytes,
        Func<long, long, Task>? progress, CancellationToken ct);

    Task<bool> DownloadAgentMsiAsync(string destinationPath, CancellationToken ct);

    Task<bool> UploadInventoryAsync(InventoryReport report, CancellationToken ct);

    Task<bool> UploadWindowsUpdateAsync(WindowsUpdateReport report, CancellationToken ct);

    Task<bool> UploadBitLockerAsync(BitLockerReport report, CancellationToken ct);

    Task<JobApiOutcome> ReportJobStatusAsync(Guid jobId, JobStatusReport report, CancellationToken ct);

    Task<WebSocket> ConnectRemoteAsync(Guid sessionId, string secret, CancellationToken ct);
}
