namespace AlleNo.Server.Services;

/// <summary>Antwort auf das Hochladen einer Sicherung, die beim nächsten Start angewendet wird.</summary>
public sealed record RestoreStageResult
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public bool IncludesPackages { get; init; }
}
