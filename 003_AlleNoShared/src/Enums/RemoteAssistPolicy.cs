namespace AlleNo.Shared.Enums;

/// <summary>
/// Per-device remote-assist policy.
/// </summary>
public enum RemoteAssistPolicy
{
    /// <summary>
    /// Inherit comes first so a default-initialized policy defers to a broader setting.
    /// </summary>
    Inherit,
    Off,
    ViewOnly,
    Full
}
