using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Device enrollment and management status.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeviceStatus
{
    /// <summary>
    /// PendingApproval is zero, so a new device starts unapproved by default.
    /// </summary>
    PendingApproval,
    Active,
    Disabled,
    Retired
}
