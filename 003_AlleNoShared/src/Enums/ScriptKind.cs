using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Script kind for execution.
/// </summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<ScriptKind>))]
public enum ScriptKind
{
    /// <summary>
    /// Unknown at 999 catches script kinds this build cannot read, so they can be rejected.
    /// </summary>
    PowerShell,
    Cmd,
    /// <summary>
    /// Sentinel for unknown strings.
    /// See <see cref="TolerantJsonStringEnumConverter{T}"/>.
    /// </summary>
    Unknown = 999,
}
