using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Classified device kind.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DeviceKind
{
    /// <summary>
    /// Unknown is zero so an unclassified device defaults to it.
    /// </summary>
    Unknown,
    Desktop,
    Laptop,
    Server
}
