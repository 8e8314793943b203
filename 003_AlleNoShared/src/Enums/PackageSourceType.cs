using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Source type for the package.
/// </summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<PackageSourceType>))]
public enum PackageSourceType
{
    /// <summary>
    /// Unknown at 999 leaves room for new source types without renumbering existing ones.
    /// </summary>
    Upload,
    NetworkShare,
    /// <summary>
    /// Sentinel for unknown strings.
    /// See <see cref="TolerantJsonStringEnumConverter{T}"/>.
    /// </summary>
    Unknown = 999,
}
