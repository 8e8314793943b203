namespace AlleNo.Server.Services;

/// <summary>
/// Immutable device counts; as a record, two summaries with equal counts compare equal.
/// </summary>
public sealed record WindowsUpdateSummary(
    int DevicesWithSecurityUpdates, int DevicesWithRebootPending, int DevicesScanned);

/// <summary>
/// One device's update state; the nullable ScannedAtUtc lets a row exist without a scan time.
/// </summary>
public sealed record WindowsUpdateOverviewRow(
    Guid DeviceId, string Name, string Owner, bool HasReport, bool ScanSucceeded,
    DateTime? ScannedAtUtc, int PendingCount, int SecurityCount, int CriticalCount,
    bool RebootPending, bool ManagedByWsus, string ServiceStatus);
