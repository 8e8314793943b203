namespace AlleNo.Shared.Dtos;

/// <summary>
/// Answer to an accepted enrolment: the device id the server keeps for this machine and the API
/// token the agent sends from now on. The token is shown only in this answer.
/// </summary>
public sealed record EnrollResponse
{
    public required Guid DeviceId { get; init; }
    public required string ApiToken { get; init; }
}
