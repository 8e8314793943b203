namespace AlleNo.Shared.Enums;

/// <summary>
/// Optional AlleNo.Agent feature areas.
/// </summary>
public enum AgentFeature
{
    /// <summary>
    /// Zero is reserved for Unknown; real features start at one.
    /// </summary>
    Unknown = 0,
    RemoteShadow = 1,
    RemoteFiles = 2,
    WindowsUpdateScan = 3,
    ServerMigration = 4,
    Remote = 5,
}
