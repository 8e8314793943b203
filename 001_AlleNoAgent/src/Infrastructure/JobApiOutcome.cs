/*
 * Declares four outcome values; Ok is zero, so an unset value reads as Ok.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AlleNo.Shared;

namespace AlleNo.Agent.Infrastructure;

public enum JobApiOutcome
{
    Ok,
    Cancelled,
    NotFound,
    Unauthorized,
}
