/*
 * Works out a stable machine UUID in three stages: it reads the SMBIOS UUID over WMI, falls back
 * to a GUID stored in the configuration, and otherwise creates and stores a new GUID. IsDummyUuid
 * decides whether the hardware value can be used. The first result is cached under a lock, so all
 * later calls return the same string. Every returned value is upper-case.
 */
namespace AlleNo.Agent.Infrastructure;

using System.Management;
using Microsoft.Extensions.Logging;

/// <summary>
/// Liefert die vom Master erwartete UUID: die Windows-Hardware-UUID (SMBIOS) in Grossbuchstaben.
/// Dummy-/leere UUIDs (z. B. Homelab-VMs) werden abgelehnt; stattdessen wird EINMAL eine
/// Fallback-GUID erzeugt und dauerhaft in der Konfiguration abgelegt.
/// </summary>
public sealed class MachineIdProvider
{
    /// <summary>Bekannter generischer Dummy-Wert (Homelab-/VM-Firmware).</summary>
    internal const string KnownDummyUuid = "03000200-0400-0500-0006-000700080009";

    private readonly ConfigProvider _config;
    private readonly ILogger<MachineIdProvider> _logger;
    /// <summary>
    /// Set on each return path of GetMachineUuid, so WMI and the configuration are consulted at
    /// most once per instance.
    /// </summary>
    private string? _cached;
    /// <summary>
    /// Without the lock, two concurrent first calls could each generate and persist a different
    /// fallback GUID.
    /// </summary>
    private readonly object _lock = new();

    public MachineIdProvider(ConfigProvider config, ILogger<MachineIdProvider> logger)
    {
        _config = config;
        _logger = logger;
    }

    public string GetMachineUuid()
    {
        lock (_lock)
        {
            if (_cached is not null) return _cached;

            var raw = ReadSmbiosUuid();
            if (raw is not null && !IsDummyUuid(raw))
                return _cached = raw.ToUpperInvariant();

            // Reached only when the hardware UUID is missing or rejected. Re-formatting to "D"
            // upper-case makes a stored value match the format of a generated one.
            var persisted = _config.GetMachineGuidFallback();
            if (Guid.TryParse(persisted, out var parsed))
                return _cached = parsed.ToString("D").ToUpperInvariant();

            var generated = Guid.NewGuid().ToString("D").ToUpperInvariant();
            // Persisting before returning lets later runs reuse this GUID instead of creating
            // another.
            _config.SetMachineGuidFallback(generated);
            _logger.LogWarning(
                "Die Hardware-UUID ist unbrauchbar (Dummy-Wert oder nicht lesbar: {HardwareUuid}). "
                + "Es wurde eine Fallback-GUID erzeugt und persistiert: {FallbackGuid}. "
                + "Hinweis: Der Fallback überlebt keine OS-Neuinstallation.",
                raw ?? "<leer>", generated);
            return _cached = generated;
        }
    }

    /// <summary>True bei leeren/nicht parsebaren UUIDs sowie bekannten Dummy-Mustern
    /// (03000200-0400-0500-0006-000700080009 oder lauter identische 4-Zeichen-Gruppen).</summary>
    internal static bool IsDummyUuid(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid)) return true;

        // Whitespace and braces are stripped so that a braced form still matches KnownDummyUuid.
        var normalized = uuid.Trim().Trim('{', '}').ToUpperInvariant();
        if (!Guid.TryParse(normalized, out _)) return true;

        if (string.Equals(normalized, KnownDummyUuid, StringComparison.OrdinalIgnoreCase))
            return true;

        var hex = normalized.Replace("-", "");
        // Catches values made of one repeated character, such as all zeros.
        if (hex.Distinct().Count() <= 1) return true;

        // Alle 4-Zeichen-Gruppen identisch? (typisches Dummy-Schema)
        var firstGroup = hex[..4];
        var allEqual = true;
        // For a D-form input the 32 hex digits form eight groups, so "1234" repeated eight times
        // returns true.
        for (var i = 0; i < hex.Length; i += 4)
        {
            if (!hex.AsSpan(i, 4).SequenceEqual(firstGroup))
            {
                allEqual = false;
                break;
            }
        }
        return allEqual;
    }

    private string? ReadSmbiosUuid()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            using var results = searcher.Get();
            foreach (ManagementBaseObject mbo in results)
            {
                using (mbo)
                {
                    if (mbo["UUID"] is string s && !string.IsNullOrWhiteSpace(s))
                        return s.Trim();
                }
            }
        }
        catch (Exception ex)
        {
            // Any WMI failure yields null, which sends GetMachineUuid to the fallback path.
            _logger.LogWarning(ex, "Die Hardware-UUID konnte nicht per WMI gelesen werden.");
        }
        return null;
    }
}
