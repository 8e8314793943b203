using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Reboot behavior after installation.
/// </summary>
[JsonConverter(typeof(TolerantJsonStringEnumConverter<RebootBehavior>))]
public enum RebootBehavior
{
    /// <summary>
    /// Never is zero, so an unset behavior defaults to no reboot.
    /// </summary>
    Never,
    IfRequired,
    Always
}
