/*
 * Immutable record that holds one device's hardware snapshot, with scalar CPU, memory, firmware
 * and timing values plus lists of RAM modules, disks, volumes and network adapters typed by the
 * shared DTOs.
 */
using AlleNo.Shared.Dtos;

namespace AlleNo.Server.Services;

public sealed record DeviceHardwareView
{
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }
    public string? BiosVersion { get; init; }
    public string? CpuName { get; init; }
    public int CpuCores { get; init; }
    public int CpuLogicalProcessors { get; init; }
    public long RamTotalMb { get; init; }
    public DateTime? OsInstallDateUtc { get; init; }
    public DateTime? LastBootUtc { get; init; }
    /// <summary>
    /// Non-nullable, so it reads as DateTime.MinValue if the initializer omits it.
    /// </summary>
    public DateTime CollectedAtUtc { get; init; }
    /// <summary>
    /// These lists default to empty arrays, so a view built without them can still be enumerated
    /// without null checks.
    /// </summary>
    public IReadOnlyList<RamModuleDto> RamModules { get; init; } = Array.Empty<RamModuleDto>();
    public IReadOnlyList<PhysicalDiskDto> PhysicalDisks { get; init; } = Array.Empty<PhysicalDiskDto>();
    public IReadOnlyList<VolumeDto> Volumes { get; init; } = Array.Empty<VolumeDto>();
    public IReadOnlyList<NicDto> Nics { get; init; } = Array.Empty<NicDto>();
}
