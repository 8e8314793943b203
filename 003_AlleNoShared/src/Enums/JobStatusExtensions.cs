namespace AlleNo.Shared.Enums;

public static class JobStatusExtensions
{
    /// <summary>Values from 100 upward are final outcomes.</summary>
    public static bool IsTerminal(this JobStatus status) => (int)status >= 100;

    /// <summary>A job can be cancelled until its download has finished.</summary>
    public static bool IsCancellable(this JobStatus status)
        => status is JobStatus.Pending or JobStatus.Acknowledged or JobStatus.Downloading;
}
