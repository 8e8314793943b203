namespace AlleNo.Shared.Dtos;

/// <summary>
/// Hardware and software inventory of one machine. <see cref="InventoryHash"/> is the agent's
/// SHA-256 over the web JSON of hardware and software.
/// </summary>
public sealed record InventoryReport
{
    public required string InventoryHash { get; init; }
    public required HardwareDto Hardware { get; init; }
    public IReadOnlyList<SoftwareItemDto> Software { get; init; } = Array.Empty<SoftwareItemDto>();
}

/// <summary>
/// Property order fixes the JSON order and so the agent's inventory hash: append, never reorder.
/// </summary>
public sealed record HardwareDto
{
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? SerialNumber { get; init; }
    public string? BiosVersion { get; init; }
    public string? CpuName { get; init; }
    public int CpuCores { get; init; }
    public int CpuLogicalProcessors { get; init; }
    public long RamTotalMb { get; init; }
    public IReadOnlyList<RamModuleDto> RamModules { get; init; } = Array.Empty<RamModuleDto>();
    public IReadOnlyList<PhysicalDiskDto> PhysicalDisks { get; init; } = Array.Empty<PhysicalDiskDto>();
    public IReadOnlyList<VolumeDto> Volumes { get; init; } = Array.Empty<VolumeDto>();
    public IReadOnlyList<NicDto> Nics { get; init; } = Array.Empty<NicDto>();
    public DateTime? OsInstallDateUtc { get; init; }
    public DateTime? LastBootUtc { get; init; }
}

public sealed record RamModuleDto
{
    public long CapacityMb { get; init; }
    public string? Manufacturer { get; init; }
    public string? PartNumber { get; init; }
    public int? SpeedMhz { get; init; }
}

public sealed record PhysicalDiskDto
{
    public string? Model { get; init; }
    public long SizeGb { get; init; }
    public string? MediaType { get; init; }
}
