using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Which pending Windows updates an install job applies.
/// </summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<WuUpdateSelection>))]
public enum WuUpdateSelection
{
    /// <summary>
    /// Unknown is zero, so a missing or unreadable selection never picks updates.
    /// </summary>
    Unknown = 0,
    SecurityAndCritical = 1,
    All = 2,
}
