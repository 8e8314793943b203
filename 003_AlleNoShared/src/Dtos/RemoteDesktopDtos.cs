/*
 * Immutable records that carry remote desktop data: a shadow session launch, a remote session log
 * entry, the remote screen size, and mouse and keyboard input. Properties marked required must be
 * set in an object initializer. Other properties fall back to their type defaults unless a default
 * is given.
 */
using AlleNo.Shared.Enums;

namespace AlleNo.Shared.Dtos;

public sealed record ShadowLaunchDto
{
    public required Guid RemoteSessionId { get; init; }
    public required string TargetAddress { get; init; }
    public required int TargetSessionId { get; init; }
    public required bool Control { get; init; }
    public required string CommandLinePreview { get; init; }
    public required string LauncherUrl { get; init; }
    /// <summary>
    /// Not required, so an initializer that omits it leaves default(DateTime), which is
    /// DateTime.MinValue.
    /// </summary>
    public DateTime ExpiresUtc { get; init; }
}

public sealed record RemoteSessionLogDto
{
    public required Guid Id { get; init; }
    public Guid? DeviceId { get; init; }
    public required string Hostname { get; init; }
    public string? Owner { get; init; }
    public required string AdminUserName { get; init; }
    public string? AdminIp { get; init; }
    public RemoteSessionKind SessionKind { get; init; }
    public RemoteSessionMode Mode { get; init; }
    public int? TargetSessionId { get; init; }
    public string? TargetUser { get; init; }
    public required string Reason { get; init; }
    public RemoteShadowPolicy PolicyAtStart { get; init; }
    public DateTime StartedAtUtc { get; init; }
    /// <summary>
    /// Nullable, unlike StartedAtUtc, so an entry can exist without an end time.
    /// </summary>
    public DateTime? EndedAtUtc { get; init; }
    public RemoteSessionEndReason? EndReason { get; init; }
}

public sealed record RemoteScreenInfo
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public int MonitorCount { get; init; }
    /// <summary>
    /// Defaults to -1 when omitted, unlike MonitorCount, which defaults to 0.
    /// </summary>
    public int ActiveMonitor { get; init; } = -1;
    public string? DesktopName { get; init; }
}

public sealed record RemoteMouseInput
{
    public required int X { get; init; }
    public required int Y { get; init; }
    /// <summary>
    /// Optional, like Down and Wheel: an input built with only X and Y has Button 0, Down false and
    /// Wheel 0.
    /// </summary>
    public int Button { get; init; }
    public bool Down { get; init; }
    public int Wheel { get; init; }
}

public sealed record RemoteKeyInput
{
    public required int ScanCode { get; init; }
    /// <summary>
    /// The only optional key field; defaults to false.
    /// </summary>
    public bool Extended { get; init; }
    public required bool Down { get; init; }
}
