using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AlleNo.Server.Infrastructure;
using AlleNo.Shared.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Context;

namespace AlleNo.Server.Services;

/// <summary>
/// Each count is recomputed from Devices on every read, and the counts overlap, so they need not
/// add up to Total. An empty list gives zero for all.
/// </summary>
public sealed record ServerMoveState(string? PendingUrl, string AdvertisedUrl, IReadOnlyList<ServerMoveDeviceRow> Devices)
{
    /// <summary>
    /// Total devices the move involves.
    /// </summary>
    public int Total => Devices.Count;

    /// <summary>
    /// Devices that already switched to the pending address.
    /// </summary>
    public int OnPending => Devices.Count(d => d.OnPendingAddress);

    /// <summary>
    /// Devices that cannot move at all.
    /// </summary>
    public int CannotMove => Devices.Count(d => !d.SupportsMove);

    /// <summary>
    /// Counts every online device, including those already on the pending address or unable to
    /// move.
    /// </summary>
    public int OnlineHere => Devices.Count(d => d.IsOnline);
}
