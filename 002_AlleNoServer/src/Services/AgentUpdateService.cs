using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Server.Packaging;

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

    /// <summary>Ist <paramref name="candidate"/> neuer als <paramref name="current"/>? Eine fehlende aktuelle Version gilt als älter.</summary>
    public static bool IsNewer(string candidate, string? current) => VersionComparer.Compare(candidate, current) > 0;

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
        // A version the agent reported as failed is not offered to it again.
        if (package is null || !await _settings.GetAgentAutoUpdateAsync() || !IsNewer(package.Version, device.AgentVersion)
            || package.Version == device.AgentUpdateFailedVersion)
            return null;
        var gateOpen = await _settings.GetAgentUpdateTestDeviceIdAsync() == device.Id
            || await GetTestDeviceStateAsync() is TestDeviceGateState.NoTestDevice or TestDeviceGateState.Passed or TestDeviceGateState.Overridden;
        return gateOpen ? new AgentUpdateOffer(package.Version, package.Sha256) : null;
    }
}
