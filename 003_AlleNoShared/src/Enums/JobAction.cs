using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Action type for the job.
/// </summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<JobAction>))]
public enum JobAction
{
    /// <summary>
    /// Members are read by name; unknown action strings map to Unknown at 999 rather than failing
    /// deserialization.
    /// </summary>
    Install,
    Uninstall,
    RunScript,
    ShowMessage,
    Restart,
    InstallWindowsUpdates,
    /// <summary>
    /// Sentinel for unknown strings.
    /// See <see cref="TolerantJsonStringEnumConverter{T}"/>.
    /// </summary>
    Unknown = 999,
}
