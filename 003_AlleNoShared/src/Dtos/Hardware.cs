using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace AlleNo.Shared.Dtos
{
    /// <summary>
    /// Only DriveLetter must be set. An unset FileSystem stays null and unset sizes read as zero,
    /// so they look the same as a reported zero.
    /// </summary>
    public sealed record VolumeDto
    {
        /// <summary>
        /// The drive letter of the volume (e.g. "C:\").
        /// </summary>
        public required string DriveLetter { get; init; }
        /// <summary>
        /// The file system of the volume (e.g. "NTFS").
        /// </summary>
        public string FileSystem { get; init; }
        /// <summary>
        /// The total size of the volume in gigabytes.
        /// </summary>
        public long SizeGb { get; init; }
        /// <summary>
        /// The amount of free space on the volume in gigabytes.
        /// </summary>
        public long FreeGb { get; init; }
    }
    /// <summary>
    /// IpAddresses defaults to an empty array, not null. Record equality compares that list by
    /// reference, not by its contents.
    /// </summary>
    public sealed record NicDto
    {
        /// <summary>
        /// The name of the network interface (e.g. "Ethernet").
        /// </summary>
        public required string Name { get; init; }
        /// <summary>
        /// The MAC address of the network interface.
        /// </summary>
        public string MacAddress { get; init; }
        /// <summary>
        /// A list of IP addresses assigned to the network interface.
        /// </summary>
        public IReadOnlyList<string> IpAddresses { get; init; } = Array.Empty<string>();
    }
}
