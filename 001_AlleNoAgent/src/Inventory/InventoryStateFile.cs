using System.Text.Json;
using AlleNo.Agent.Infrastructure;
namespace AlleNo.Agent.Inventory;

/// <summary>Persists the inventory hash the server last confirmed, so the agent knows what the
/// server thinks it currently knows about (survives restarts).</summary>
public static class InventoryStateFile
{
    /// <summary>
    /// Web defaults give camelCase property names, so renaming Model properties changes the stored
    /// keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private sealed record Model
    {
        public required string Hash { get; init; }
        public DateTime ConfirmedAtUtc { get; init; }
    }
    public static string? LoadHash(AgentPaths paths)
    {
        try
        {
            if (!File.Exists(paths.InventoryLastFile)) return null;
            var model = JsonSerializer.Deserialize<Model>(File.ReadAllText(paths.InventoryLastFile), Json);
            // A missing, null or whitespace-only hash reads as "nothing known", so callers treat
            // it the same as no file.
            return string.IsNullOrWhiteSpace(model?.Hash) ? null : model.Hash;
        }
        catch { return null; }
    }
    public static void SaveHash(AgentPaths paths, string hash)
        => AtomicFile.WriteAllText(paths.InventoryLastFile, JsonSerializer.Serialize(new Model { Hash = hash, ConfirmedAtUtc = DateTime.UtcNow }, Json));
}
