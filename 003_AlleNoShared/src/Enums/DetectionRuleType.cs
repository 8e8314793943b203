using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Type of rule used to detect installed software.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DetectionRuleType
{
    /// <summary>
    /// Serialized by name, so renaming a member breaks stored or exchanged JSON.
    /// </summary>
    MsiProductCode,     // Check MSI product code existence
    DisplayName         // Check installed program by display name
}
