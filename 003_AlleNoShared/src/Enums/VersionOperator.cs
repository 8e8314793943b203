using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Operator for version comparison in rules.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VersionOperator
{
    /// <summary>
    /// Written by name; Any ignores the version field entirely.
    /// </summary>
    Any,                // Match any version
    Equal,              // Exact version match
    GreaterOrEqual      // Version >= specified
}
