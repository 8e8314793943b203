namespace AlleNo.Shared.Dtos;

/// <summary>A point-in-time snapshot of BitLocker status across the device's volumes.</summary>
public sealed record BitLockerReport
{
    /// <summary>
    /// Filled in by the collector and named as UTC; convert it before showing local time.
    /// </summary>
    public DateTime CollectedAtUtc { get; init; }

    /// <summary>True when the status query succeeded. A failure leaves
    /// Available == false with <see cref="Error"/>.</summary>
    public bool Available { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a failed report can be enumerated without a null
    /// check.
    /// </summary>
    public IReadOnlyList<BitLockerVolumeDto> Volumes { get; init; } = Array.Empty<BitLockerVolumeDto>();
}
