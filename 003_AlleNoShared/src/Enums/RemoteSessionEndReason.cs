namespace AlleNo.Shared.Enums;

/// <summary>
/// Reason a remote session ended.
/// </summary>
public enum RemoteSessionEndReason
{
    /// <summary>
    /// Unknown is zero, so an unset end reason reads as Unknown.
    /// </summary>
    Unknown,
    AdminEnded,
    Timeout,
    ServerRestart,
    ConsentDenied,
    ConsentUnavailable
}
