using System.Text.Json.Serialization;

namespace AlleNo.Shared.Dtos;

#region Messages

/// <summary>
/// Base-protocol message kinds.
/// </summary>
public enum RemoteMessageType : byte
{
    /// <summary>
    /// Numbers are grouped by ten per area and travel as the message kind byte, so existing values
    /// must never be renumbered.
    /// </summary>
    ScreenInfo = 1,
    Tile = 2,
    FrameEnd = 3,

    MouseInput = 10,
    KeyInput = 11,
    SecureAttention = 12,
    ViewSettings = 13,

    DesktopChanged = 20,
    Heartbeat = 30,
    Notice = 31,
    ConsentState = 32,
}

/// <summary>
/// Outcome of a consent request for a remote session.
/// </summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<RemoteConsentOutcome>))]
public enum RemoteConsentOutcome
{
    /// <summary>
    /// Unknown is the default zero value and the fallback for unrecognized strings.
    /// </summary>
    Unknown,
    Pending,
    Granted,
    Denied,
    Timeout,
    NoUser,
}

#endregion
