using System.Text.Json.Serialization;

namespace AlleNo.Shared.Enums;

/// <summary>
/// Status of a job in the deployment system.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobStatus
{
    /// <summary>
    /// Gaps of ten leave room for new states; values from 100 upward are terminal outcomes.
    /// </summary>
    Pending = 0,
    Acknowledged = 10,
    Downloading = 20,
    Installing = 30,
    Succeeded = 100,
    SucceededRebootRequired = 101,
    Failed = 110,
    Cancelled = 120,
    Expired = 130
}
