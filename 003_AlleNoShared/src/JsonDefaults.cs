using System.Text.Json;

namespace AlleNo.Shared;

/// <summary>
/// The JSON options agent and server both use on the wire: web defaults (camelCase names,
/// case-insensitive reading). Enums decide their own form through their converter attributes.
/// </summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
}
