namespace AlleNo.Server.Services;

/// <summary>Result of composing one batch of per-device job rows.</summary>
public sealed record JobCreateResult(Guid? BatchId, int Created, int SkippedAlreadyOpen);
