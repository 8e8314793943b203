using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Type of installer for the package.
/// </summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<InstallerType>))]
public enum InstallerType
{
    /// <summary>
    /// Members are read by name; Unknown sits at 999 so new kinds can be added below it without
    /// colliding.
    /// </summary>
    Msi,
    Exe,
    Batch,
    /// <summary>
    /// Sentinel produced by <see cref="TolerantJsonStringEnumConverter{T}"/>
    /// for any value this build doesn't know.
    /// </summary>
    Unknown = 999,
}
