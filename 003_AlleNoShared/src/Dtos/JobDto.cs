using System.Text.Json.Serialization;
using AlleNo.Shared.Enums;

namespace AlleNo.Shared.Dtos;

/// <summary>
/// The work a client is sent for a single job: what to do, and the package, script or message settings it needs.
/// </summary>
public sealed record JobDto
{
    /// <summary>
    /// Deserialization fails if JobId, Action, PackageName or Version is absent, so script, message
    /// and reboot jobs must still send them.
    /// </summary>
    public required Guid JobId { get; init; }
    public required JobAction Action { get; init; }

    public required string PackageName { get; init; }
    public required string Version { get; init; }
    public Guid PackageVersionId { get; init; }
    public InstallerType InstallerType { get; init; }
    public string FileName { get; init; } = "";
    public long FileSizeBytes { get; init; }
    public string? ScriptContent { get; init; }
    public ScriptKind? ScriptKind { get; init; }
    public string? MessageTitle { get; init; }
    public string? MessageBody { get; init; }
    public string? MessageSender { get; init; }

    /// <summary>
    /// For reboot jobs: the number of minutes to wait before the restart fires.
    /// </summary>
    public int? RestartDelayMinutes { get; init; }
    public PackageSourceType SourceType { get; init; }
    public string? NetworkPath { get; init; }
    public string? NetworkUser { get; init; }
    public string? NetworkPassword { get; init; }
    public string Sha256 { get; init; } = "";
    public string InstallArgs { get; init; } = "";
    public string? UninstallCommand { get; init; }
    /// <summary>
    /// Defaults to 0, 3010 and 1641 when omitted; a sent list replaces these defaults rather than
    /// adding to them.
    /// </summary>
    public IReadOnlyList<int> SuccessExitCodes { get; init; } = [0, 3010, 1641];
    public int TimeoutMinutes { get; init; } = 60;
    public RebootBehavior RebootBehavior { get; init; }
    public bool IsFinalAttempt { get; init; }
    public bool NotifyItOnFailure { get; init; }

    /// <summary>
    /// Security and critical updates are selected when the JSON leaves this out.
    /// </summary>
    public WuUpdateSelection WuSelection { get; init; } = WuUpdateSelection.SecurityAndCritical;
}
