namespace AlleNo.Server.Data.Entities;

/// <summary>Protokoll einer Fernwartungssitzung.</summary>
public class RemoteSessionLog
{
    public Guid Id { get; set; }
    /// <summary>
    /// DeviceId may be null; the hostname and owner snapshots hold those values on their own,
    /// independent of the device row.
    /// </summary>
    public Guid? DeviceId { get; set; }
    public string HostnameSnapshot { get; set; } = "";
    public string? OwnerSnapshot { get; set; }
    public string AdminUserName { get; set; } = "";
    public string? AdminIp { get; set; }
    public RemoteSessionKind SessionKind { get; set; }
    public RemoteSessionMode Mode { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }
    public RemoteSessionEndReason? EndReason { get; set; }
    public bool AgentConnected { get; set; }
    public string? DesktopSnapshot { get; set; }
    public string? Note { get; set; }
}
