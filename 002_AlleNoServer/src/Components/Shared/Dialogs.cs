/*
 * Immutable records that carry a message or restart request for a list of devices, and edited
 * settings for one device.
 */
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Components.Shared;

public sealed record MessageDraft(IReadOnlyList<Guid> DeviceIds, string Title, string Body);

/// <summary>
/// Message may be null here, unlike Title and Body in MessageDraft.
/// </summary>
public sealed record RestartDraft(IReadOnlyList<Guid> DeviceIds, int DelayMinutes, string? Message);

public sealed record DeviceEditResult(
    Guid DeviceId,
    string? DisplayName,
    string? Owner,
    string? Notes,
    DeviceKind Kind,
    bool RequireRemoteConsent);
