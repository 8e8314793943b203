namespace AlleNo.Shared.Enums;

/// <summary>
/// Server-side remote-shadow policy for a device. <see cref="Disabled"/>
/// turns shadowing off.
/// </summary>
public enum RemoteShadowPolicy
{
    /// <summary>Sentinel only.</summary>
    Unknown = -1,
    /// <summary>
    /// Disabled is zero, so an unset policy leaves shadowing off; Unknown is negative to stay out
    /// of that range.
    /// </summary>
    Disabled = 0,
    FullControlWithConsent = 1,
    FullControlNoConsent = 2,
    ViewWithConsent = 3,
    ViewNoConsent = 4,
}
