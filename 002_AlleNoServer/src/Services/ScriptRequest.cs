using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;

/// <summary>
/// Everything an admin can edit on a script, submitted from the "add or edit script" form.
/// </summary>
public sealed record ScriptRequest
{
    /// <summary>
    /// Name and Content are required, so a request cannot be built without them; every other field
    /// may be omitted and takes the default shown.
    /// </summary>
    public required string Name { get; init; }

    public string? Description { get; init; }

    public ScriptKind Kind { get; init; }

    public required string Content { get; init; }

    /// <summary>
    /// Held as text; left unset it is "0".
    /// </summary>
    public string SuccessExitCodes { get; init; } = "0";

    public int TimeoutMinutes { get; init; } = 30;

    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Path of an optional network folder used by the script.
    /// </summary>
    public string? NetworkPath { get; init; }

    public string? NetworkUser { get; init; }

    /// <summary>
    /// In cleartext.
    /// </summary>
    public string? NetworkPassword { get; init; }
}
