using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Mirrors the Windows WTS_CONNECTSTATE_CLASS values. Serialized as its
/// integer value.
/// </summary>
public enum WtsSessionState
{
    /// <summary>
    /// Values from Active onward must follow the Windows order starting at zero, since they travel
    /// as integers.
    /// </summary>
    Unknown = -1,
    Active,
    Connected,
    ConnectQuery,
    Shadow,
    Disconnected,
    Idle,
    Listen,
    Reset,
    Down,
    Init,
}
