namespace AlleNo.Server.Services;

/// <summary>
/// Result of composing one batch of Windows Update remediation jobs. Mirrors
/// <see cref="JobCreateResult"/> but carries the skip breakdown reasons.
/// </summary>
public sealed record WuJobBatchResult(
    int Created, int SkippedInactive, int SkippedWsus, int SkippedOldAgent, int SkippedAlreadyOpen)
{
    /// <summary>
    /// Counts every skip reason but not Created, e.g. 2 inactive, 1 WSUS, 0 old agent and 3 already
    /// open give 6.
    /// </summary>
    public int SkippedTotal => SkippedInactive + SkippedWsus + SkippedOldAgent + SkippedAlreadyOpen;
}
