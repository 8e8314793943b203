using System.Collections.Generic;

namespace AlleNo.Shared.Dtos;

public sealed record CheckinRequest
{
    /// <summary>
    /// Being required, System.Text.Json deserialization fails when this or AgentVersion is missing.
    /// </summary>
    public required string Hostname { get; init; }
    public required string AgentVersion { get; init; }
    public string? LastLoggedOnUser { get; init; }
    public bool PendingReboot { get; init; }
    public string? OsName { get; init; }
    public string? OsVersion { get; init; }
    public string? InventoryHash { get; init; }
    /// <summary>
    /// Action names the agent's executor understands. Nullable so that an
    /// agent that does not report them can be told apart from one that
    /// reported an empty list.
    /// </summary>
    public IReadOnlyList<string>? SupportedActions { get; init; }
    public string? AgentUpdateFailedVersion { get; init; }
    public IReadOnlyList<string>? SupportedFeatures { get; init; }
    public RemoteReadinessDto? RemoteReadiness { get; init; }
    public string? CurrentServerUrl { get; init; }
}

public sealed record CheckinResponse
{
    /// <summary>
    /// Applies when the server omits the field, since System.Text.Json keeps initializer values for
    /// properties absent from the payload.
    /// </summary>
    public int PollIntervalSeconds { get; init; } = 30;
    public bool InventoryRequested { get; init; }
    /// <summary>
    /// Empty by default so a response without a jobs field gives an empty list instead of null.
    /// </summary>
    public IReadOnlyList<JobDto> Jobs { get; init; } = System.Array.Empty<JobDto>();
    public string? AgentUpdateVersion { get; init; }
    public string? AgentUpdateSha256 { get; init; }
    public System.Guid? RemoteSessionId { get; init; }
    public string? RemoteSessionSecret { get; init; }
    public string? RemoteAdminName { get; init; }
    public bool RemoteConsentRequired { get; init; }
    public string? NewServerUrl { get; init; }
}
