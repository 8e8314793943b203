using System;
using System.Collections.Concurrent;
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
/// One device involved in a server move, whether it supports moving and whether it is
/// already on the pending address.
/// </summary>
public sealed record ServerMoveDeviceRow(
    Guid Id,
    string Name,
    bool IsOnline,
    string AgentVersion,
    string AdoptedUrl,
    bool SupportsMove,
    bool OnPendingAddress);
