/*
 * Holds enrolment data as an immutable record: the token, hostname, machine UUID and agent version
 * must be set when it is created, while serial number and OS details may stay null.
 */
using AlleNo.Shared.Enums;

namespace AlleNo.Shared.Dtos;

/// <summary>Request a client sends to enrol a machine.</summary>
public sealed record EnrollRequest
{
    public required string EnrollmentToken { get; init; }
    public required string Hostname { get; init; }
    public required string MachineUuid { get; init; }
    public string? SerialNumber { get; init; }
    public string? OsName { get; init; }
    public string? OsVersion { get; init; }
    public required string AgentVersion { get; init; }
}
