namespace AlleNo.Server.Services;

/// <summary>
/// Resolved uninstall plan for a single device.
///
/// <para>Two commands on purpose: <see cref="RegistryCommand"/> is what Add/Remove
/// Programs reports, and <see cref="TrustedCommand"/> / <see cref="VersionId"/> are
/// what the server queues as the job payload.</para>
/// </summary>
public sealed record UninstallPlan
{
    /// <summary>True when the device reports the product as installed.</summary>
    public required bool IsInstalled { get; init; }
    /// <summary>
    /// Unlike IsInstalled, this and InstalledVersion are optional, so either can be null even when
    /// IsInstalled is true; callers must handle null.
    /// </summary>
    public string? InstalledDisplayName { get; init; }
    /// <summary>
    /// Plain text from the device. Nothing in this record ties it to TrustedVersionLabel or
    /// VersionId, so the two can name different versions.
    /// </summary>
    public string? InstalledVersion { get; init; }

    /// <summary>The command the server will queue as the uninstall payload.
    /// Null when none is available.</summary>
    public string? TrustedCommand { get; init; }

    /// <summary>Label of the version the trusted command was derived from.</summary>
    public string? TrustedVersionLabel { get; init; }

    /// <summary>Raw <c>UninstallString</c> from Windows Add/Remove Programs, verbatim.
    /// Null when the registry key isn't available.</summary>
    public string? RegistryCommand { get; init; }

    /// <summary>True when <see cref="RegistryCommand"/> looks like the MSI <c>/I</c>
    /// interactive form.</summary>
    public bool RegistryCommandLooksInteractive { get; init; }

    /// <summary>Id of the version the queued command derives from, or null when
    /// none matched.</summary>
    public Guid? VersionId { get; init; }

    /// <summary>True when there's an existing unfinished uninstall job for this
    /// device.</summary>
    public bool HasOpenUninstallJob { get; init; }
}

/// <summary>Result of composing an uninstall batch of per-device jobs.</summary>
public sealed record UninstallBatchResult(
    Guid BatchId, int Created, int NotInstalled, int NoCommand, int Skipped);
