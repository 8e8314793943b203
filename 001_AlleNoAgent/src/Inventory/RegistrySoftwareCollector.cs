using AlleNo.Shared.Dtos;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AlleNo.Agent.Inventory;

/// <summary>
/// Liest die installierte Software aus den Uninstall-Schlüsseln von HKLM (64- und 32-Bit-Ansicht).
/// Einträge ohne Anzeigenamen und Systemkomponenten fehlen wie in „Programme und Features“.
/// Außerhalb von Windows gibt es keine Registry: die Liste bleibt leer.
/// </summary>
public sealed class RegistrySoftwareCollector
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly ILogger<RegistrySoftwareCollector> _logger;

    public RegistrySoftwareCollector(ILogger<RegistrySoftwareCollector> logger)
    {
        _logger = logger;
    }

    public List<SoftwareItemDto> Collect()
    {
        var items = new List<SoftwareItemDto>();
        if (!OperatingSystem.IsWindows())
        {
            return items;
        }

        foreach (var (view, hive) in new[] { (RegistryView.Registry64, "HKLM64"), (RegistryView.Registry32, "HKLM32") })
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? uninstall = baseKey.OpenSubKey(UninstallKey);
                foreach (string name in uninstall?.GetSubKeyNames() ?? [])
                {
                    using RegistryKey? entry = uninstall!.OpenSubKey(name);
                    if (entry?.GetValue("DisplayName") is not string displayName || string.IsNullOrWhiteSpace(displayName)
                        || entry.GetValue("SystemComponent") is 1)
                    {
                        continue;
                    }

                    items.Add(new SoftwareItemDto
                    {
                        DisplayName = displayName.Trim(),
                        DisplayVersion = (entry.GetValue("DisplayVersion") as string)?.Trim()!,
                        Publisher = (entry.GetValue("Publisher") as string)?.Trim()!,
                        // MSI-Installationen tragen den ProductCode als Schlüsselnamen.
                        ProductCode = Guid.TryParse(name, out _) ? name : null!,
                        QuietUninstallString = (entry.GetValue("QuietUninstallString") as string)?.Trim()!,
                        InstallDate = (entry.GetValue("InstallDate") as string)?.Trim()!,
                        EstimatedSizeKb = entry.GetValue("EstimatedSize") is int size ? size : null,
                        RegistryHive = hive,
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Uninstall-Schlüssel ({Hive}) nicht lesbar.", hive);
            }
        }

        // Feste Reihenfolge, damit der Inventar-Hash nicht von der Registry-Aufzählung abhängt.
        return items
            .OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.DisplayVersion, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.RegistryHive, StringComparer.Ordinal)
            .ToList();
    }
}
