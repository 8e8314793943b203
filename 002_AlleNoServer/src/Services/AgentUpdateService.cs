using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;

namespace AlleNo.Server.Services;

/// <summary>Das Selbst-Update-Angebot an einen Agent beim Check-in.</summary>
public sealed record AgentUpdateOffer(string Version, string Sha256);

/// <summary>
/// Automatische Agent-Updates: Geräte mit älterem Agent bekommen die Version des mitgelieferten
/// Agent-MSI angeboten. Mit Test-PC geht sie zuerst nur an diesen, bis er sie meldet.
/// </summary>
public sealed class AgentUpdateService
{
    /// <summary>So lange darf der Test-PC schweigen, bevor er als unbrauchbar gilt.</summary>
    private static readonly TimeSpan TestDeviceSilenceLimit = TimeSpan.FromHours(24);

    private readonly AlleNoDbContext _db;
    private readonly SettingsService _settings;
    private readonly IAgentPackageInfo _package;

    public AgentUpdateService(AlleNoDbContext db, SettingsService settings, IAgentPackageInfo package)
    {
        _db = db;
        _settings = settings;
        _package = package;
    }

    /// <summary>Ist <paramref name="candidate"/> neuer als <paramref name="current"/>? Eine fehlende oder unlesbare aktuelle Version gilt als älter.</summary>
    public static bool IsNewer(string candidate, string? current)
    {
        var c = Parse(candidate);
        if (c is null)
            return false;
        var cur = Parse(current);
        if (cur is null)
            return true;
        for (var i = 0; i < Math.Max(c.Length, cur.Length); i++)
        {
            var diff = c.ElementAtOrDefault(i).CompareTo(cur.ElementAtOrDefault(i));
            if (diff != 0)
                return diff > 0;
        }
        return false;
    }

    /// <summary>"1.2.3", "v1.2.3-beta" oder "1.2.3+abc" → [1, 2, 3]; fehlende Stellen zählen als 0.</summary>
    private static int[]? Parse(string? version)
    {
        var core = version?.Trim().TrimStart('v', 'V').Split('-', '+')[0];
        if (string.IsNullOrEmpty(core))
            return null;
        var parts = core.Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out numbers[i]))
                return null;
        return numbers;
    }

    public async Task<TestDeviceGateState> GetTestDeviceStateAsync()
    {
        var package = _package.GetCurrent();
        if (package is null)
            return TestDeviceGateState.NoPackage;
        if (await _settings.GetAgentUpdateGateOverrideAsync() == package.Version)
            return TestDeviceGateState.Overridden;
        if (await _settings.GetAgentUpdateTestDeviceIdAsync() is not { } testId)
            return TestDeviceGateState.NoTestDevice;
        var device = await _db.Devices.FindAsync(testId);
        if (device is null || device.Status == DeviceStatus.Retired)
            return TestDeviceGateState.Unusable;
        if (!IsNewer(package.Version, device.AgentVersion))
            return TestDeviceGateState.Passed;
        if (device.AgentUpdateFailedVersion == package.Version)
            return TestDeviceGateState.Failed;
        if (device.LastSeenUtc is null || DateTime.UtcNow - device.LastSeenUtc > TestDeviceSilenceLimit)
            return TestDeviceGateState.Unusable;
        return TestDeviceGateState.Testing;
    }

    /// <summary>
    /// Die Version, die <paramref name="device"/> beim Check-in angeboten bekommt (mit dem dort
    /// gemeldeten Agent-Stand), oder null.
    /// </summary>
    public async Task<AgentUpdateOffer?> GetOfferAsync(Device device)
    {
        var package = _package.GetCurrent();
        if (package is null || !await _settings.GetAgentAutoUpdateAsync() || !IsNewer(package.Version, device.AgentVersion))
            return null;
        var gateOpen = await _settings.GetAgentUpdateTestDeviceIdAsync() == device.Id
            || await GetTestDeviceStateAsync() is TestDeviceGateState.NoTestDevice or TestDeviceGateState.Passed or TestDeviceGateState.Overridden;
        return gateOpen ? new AgentUpdateOffer(package.Version, package.Sha256) : null;
    }
}
