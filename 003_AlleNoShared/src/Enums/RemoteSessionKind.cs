namespace AlleNo.Shared.Enums;

/// <summary>
/// Remote session kind.
/// </summary>
public enum RemoteSessionKind
{
    /// <summary>
    /// Serialized by integer position, so new kinds must be appended, not inserted.
    /// </summary>
    Shadow,
    Logon,
    FileManager,
    RemoteAssist = 3
}
