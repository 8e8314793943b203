namespace AlleNo.Server.Services;

/// <summary>Result of composing one batch of per-device messages.</summary>
public sealed record MessageBatchResult(Guid BatchId, int Created, int Skipped);
