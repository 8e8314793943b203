/*
 * Sealed positional records that bundle one device's BitLocker status, volumes, keys and key
 * accesses into a single value with read-only lists.
 */
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// RemovedAtUtc may be null, while FirstSeenUtc and LastSeenUtc always hold a value.
/// </summary>
public sealed record BitLockerKeyView(
    Guid          Id,
    string        KeyId,
    string        KeyProtectorId,
    string        MountPoint,
    DateTime      FirstSeenUtc,
    DateTime      LastSeenUtc,
    DateTime?     RemovedAtUtc);

/// <summary>
/// Access entries carry the key id and mount point as plain strings, not a reference to a
/// BitLockerKeyView.
/// </summary>
public sealed record BitLockerAccessView(
    DateTime               AccessedAtUtc,
    string                 UserName,
    string                 KeyId,
    string                 MountPoint,
    BitLockerKeyAccess     Action);

/// <summary>
/// Status is nullable, so a view can be built with no status.
/// </summary>
public sealed record BitLockerDeviceView(
    BitLockerStatus?                Status,
    IReadOnlyList<BitLockerVolume>  Volumes,
    IReadOnlyList<BitLockerKeyView> Keys,
    IReadOnlyList<BitLockerAccessView> Accesses);
