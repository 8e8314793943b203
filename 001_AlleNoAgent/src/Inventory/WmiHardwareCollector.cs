/*
 * Builds a hardware inventory of a Windows machine from WMI and returns it as a HardwareDto.
 * Collect runs a series of WQL queries through Query. Query copies each result object's properties
 * into a case-insensitive dictionary, and if the query throws it logs a warning and returns
 * whatever rows it already has. Small converters turn raw property values into trimmed strings,
 * numbers or UTC dates, and they map missing or unconvertible values to null, zero or empty lists.
 * The list sections are sorted on fixed keys, so their order does not depend on the order WMI
 * enumerates them. Apart from the logger, no state is kept between calls.
 */
using System.Management;
using System.Net;
using System.Net.Sockets;
using AlleNo.Shared.Dtos;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Inventory;

public sealed class WmiHardwareCollector
{
    private readonly ILogger<WmiHardwareCollector> _logger;

    public WmiHardwareCollector(ILogger<WmiHardwareCollector> logger)
    {
        _logger = logger;
    }

    public HardwareDto Collect()
    {
        string? manufacturer = null, model = null;
        long ramTotalMb = 0;

        // Only the first row is used. TotalPhysicalMemory is in bytes, and integer division by 1
        // 048 576 truncates it to whole megabytes, so 17 179 869 184 bytes gives 16384 MB.
        foreach (var row in Query("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem"))
        {
            manufacturer = Str(row, "Manufacturer");
            model = Str(row, "Model");
            ramTotalMb = Int64(row, "TotalPhysicalMemory") / (1024 * 1024);
            break;
        }

        // Str maps blank values to null, so this fallback also runs when a name is only
        // whitespace. It fills just the missing fields from the first product row and keeps a
        // model that is already set.
        if (manufacturer is null || model is null)
        {
            foreach (var row in Query("SELECT Vendor, Name FROM Win32_ComputerSystemProduct"))
            {
                manufacturer ??= Str(row, "Vendor");
                if (model is not null) break;
                model = Str(row, "Name");
                break;
            }
        }

        string? biosVersion = null, serialNumber = null;
        foreach (var row in Query("SELECT SMBIOSBIOSVersion, SerialNumber FROM Win32_BIOS"))
        {
            biosVersion = Str(row, "SMBIOSBIOSVersion");
            serialNumber = Str(row, "SerialNumber");
            break;
        }

        string? cpuName = null;
        int cpuCores = 0, cpuLogical = 0;
        // Unlike the other single-row queries, this loop walks every processor row. Core and
        // thread counts are summed across sockets, and the name comes from the first row that has
        // one. Two sockets with 8 cores and 16 threads each give 16 cores and 32 logical
        // processors.
        foreach (var row in Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
        {
            cpuName ??= Str(row, "Name");
            cpuCores += Int32(row, "NumberOfCores");
            cpuLogical += Int32(row, "NumberOfLogicalProcessors");
        }

        // Capacity is converted from bytes to MB. A missing Speed stays null instead of becoming
        // 0. Modules are ordered by part number (case-insensitive), then by capacity.
        var ramModules = Query("SELECT Capacity, Manufacturer, PartNumber, Speed FROM Win32_PhysicalMemory")
            .Select(m => new RamModuleDto
            {
                CapacityMb = Int64(m, "Capacity") / (1024 * 1024),
                Manufacturer = Str(m, "Manufacturer"),
                PartNumber = Str(m, "PartNumber"),
                SpeedMhz = NullableInt32(m, "Speed")
            })
            .OrderBy(m => m.PartNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.CapacityMb)
            .ToList();

        // Size is divided by 1024³ and truncated, so a disk of 512 110 190 592 bytes reports 476
        // GB.
        var physicalDisks = Query("SELECT Model, Size, MediaType FROM Win32_DiskDrive")
            .Select(d => new PhysicalDiskDto
            {
                Model = Str(d, "Model"),
                SizeGb = Int64(d, "Size") / (1024L * 1024 * 1024),
                MediaType = Str(d, "MediaType")
            })
            .OrderBy(d => d.Model, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.SizeGb)
            .ToList();

        // DriveType = 3 limits the query to local fixed disks. A volume without a DeviceID gets
        // the label "?". Size and free space are truncated to whole GB.
        var volumes = Query("SELECT DeviceID, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3")
            .Select(v => new VolumeDto
            {
                DriveLetter = Str(v, "DeviceID") ?? "?",
                FileSystem = Str(v, "FileSystem"),
                SizeGb = Int64(v, "Size") / (1024L * 1024 * 1024),
                FreeGb = Int64(v, "FreeSpace") / (1024L * 1024 * 1024)
            })
            .OrderBy(v => v.DriveLetter, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only adapters with IPEnabled are queried. Their addresses are reduced to IPv4, and any
        // adapter left with no IPv4 address is dropped from the list.
        var nics = Query("SELECT Description, MACAddress, IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE")
            .Select(n => new NicDto
            {
                Name = Str(n, "Description") ?? "Netzwerkadapter",
                MacAddress = Str(n, "MACAddress"),
                IpAddresses = OnlyIpv4(StringArray(n, "IPAddress"))
            })
            .Where(n => n.IpAddresses.Count > 0)
            .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(n => n.MacAddress, StringComparer.OrdinalIgnoreCase)
            .ToList();

        DateTime? osInstallUtc = null, lastBootUtc = null;
        foreach (var row in Query("SELECT InstallDate, LastBootUpTime FROM Win32_OperatingSystem"))
        {
            osInstallUtc = CimDateTime(row, "InstallDate");
            lastBootUtc = CimDateTime(row, "LastBootUpTime");
            break;
        }

        return new HardwareDto
        {
            Manufacturer = manufacturer,
            Model = model,
            SerialNumber = serialNumber,
            BiosVersion = biosVersion,
            CpuName = cpuName,
            CpuCores = cpuCores,
            CpuLogicalProcessors = cpuLogical,
            RamTotalMb = ramTotalMb,
            RamModules = ramModules,
            PhysicalDisks = physicalDisks,
            Volumes = volumes,
            Nics = nics,
            OsInstallDateUtc = osInstallUtc,
            LastBootUtc = lastBootUtc
        };
    }

    /// <summary>
    /// Nur die BIOS-/Seriennummer.
    /// </summary>
    public string? TryGetBiosSerialNumber()
    {
        // Returns the serial from the first BIOS row. It returns null when there is no row, when
        // the query failed, or when the value is blank.
        foreach (var row in Query("SELECT SerialNumber FROM Win32_BIOS"))
        {
            return Str(row, "SerialNumber");
        }
        return null;
    }

    /// <summary>
    /// Each WMI object is disposed once its properties are copied, so the returned rows do not
    /// depend on live WMI objects. If enumeration fails partway, the rows read before the failure
    /// are still returned.
    /// </summary>
    private List<Dictionary<string, object?>> Query(string wql)
    {
        var result = new List<Dictionary<string, object?>>();
        try
        {
            using var searcher = new ManagementObjectSearcher(wql);
            using var collection = searcher.Get();
            foreach (ManagementBaseObject item in collection)
            {
                using (item)
                {
                    var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData prop in item.Properties)
                    {
                        row[prop.Name] = prop.Value;
                    }
                    result.Add(row);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "WMI-Abfrage fehlgeschlagen: {Wql}", wql);
        }
        return result;
    }

    private static string? Str(Dictionary<string, object?> row, string name)
    {
        // A missing key, a null value and a value that trims to empty all become null.
        var value = row.GetValueOrDefault(name)?.ToString()?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static long Int64(Dictionary<string, object?> row, string name)
    {
        try
        {
            var value = row.GetValueOrDefault(name);
            // A null or missing value gives 0, and so does any value Convert rejects, such as a
            // non-numeric string or an overflow.
            return value is null ? 0 : Convert.ToInt64(value);
        }
        catch
        {
            return 0;
        }
    }

    private static int Int32(Dictionary<string, object?> row, string name)
    {
        try
        {
            var value = row.GetValueOrDefault(name);
            return value is null ? 0 : Convert.ToInt32(value);
        }
        catch
        {
            return 0;
        }
    }

    private static int? NullableInt32(Dictionary<string, object?> row, string name)
    {
        try
        {
            var value = row.GetValueOrDefault(name);
            // Returns null instead of 0 when the value is missing or cannot be converted, so
            // "unknown" is kept apart from a real zero.
            return value is null ? null : Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    internal static IReadOnlyList<string> OnlyIpv4(IReadOnlyList<string> addresses)
    {
        return [.. addresses.Where(a => IPAddress.TryParse(a, out var ip)
                                        && ip.AddressFamily == AddressFamily.InterNetwork)];
    }

    private static IReadOnlyList<string> StringArray(Dictionary<string, object?> row, string name)
    {
        try
        {
            var value = row.GetValueOrDefault(name);
            // Only a string[] value is accepted; any other type gives an empty list. Blank entries
            // are removed and the rest are trimmed.
            return value is string[] arr
                ? arr.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).ToList()
                : [];
        }
        catch
        {
            return [];
        }
    }

    // WMI liefert CIM-DATETIME als String im Format yyyyMMddHHmmss.ffffff+ZZZ
    private static DateTime? CimDateTime(Dictionary<string, object?> row, string name)
    {
        try
        {
            if (row.GetValueOrDefault(name) is not string raw || string.IsNullOrWhiteSpace(raw))
                return null;
            // The converter turns the string, including its embedded offset, into a local
            // DateTime, and ToUniversalTime then shifts it to UTC. A malformed string throws and
            // ends up as null.
            return ManagementDateTimeConverter.ToDateTime(raw).ToUniversalTime();
        }
        catch
        {
            return null;
        }
    }
}
