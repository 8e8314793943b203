namespace AlleNo.Server.Services;

/// <summary>Result of starting a remote execution session.</summary>
public sealed record RemoteStartResult(bool Ok, Guid SessionId, Guid LogId, string? Error);
