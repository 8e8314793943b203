using System.Security.Cryptography;
using AlleNo.Server.Packaging;

namespace AlleNo.Server.Infrastructure;

/// <summary>Das Agent-Installationspaket, das mit dem Server ausgeliefert wird.</summary>
public sealed record AgentPackage(string Version, string Sha256, string Path, long SizeBytes);

public interface IAgentPackageInfo
{
    /// <summary>Das aktuelle Agent-MSI; null, wenn keines da ist oder sich seine Version nicht lesen lässt.</summary>
    AgentPackage? GetCurrent();
}

/// <summary>
/// Liest das Agent-MSI neben der Server-Installation (<c>agent/AlleNo.Agent.msi</c>). Die Version
/// kommt aus der MSI-Eigenschaft <c>ProductVersion</c>; das geht nur unter Windows.
/// </summary>
public sealed class AgentPackageInfo : IAgentPackageInfo
{
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, "agent", "AlleNo.Agent.msi");
    private readonly Lock _lock = new();
    private (DateTime WrittenUtc, long Size, AgentPackage? Package)? _cached;

    public AgentPackage? GetCurrent()
    {
        var file = new FileInfo(_path);
        if (!file.Exists)
            return null;
        lock (_lock)
        {
            // Prüfsumme und Version nur neu bestimmen, wenn die Datei sich geändert hat.
            if (_cached is { } c && c.WrittenUtc == file.LastWriteTimeUtc && c.Size == file.Length)
                return c.Package;
            _cached = (file.LastWriteTimeUtc, file.Length, Read(file));
            return _cached.Value.Package;
        }
    }

    private static AgentPackage? Read(FileInfo file)
    {
        try
        {
            if (!MsiPropertyReader.ReadProperties(file.FullName).TryGetValue("ProductVersion", out var version))
                return null;
            using var stream = file.OpenRead();
            return new AgentPackage(version, Convert.ToHexStringLower(SHA256.HashData(stream)), file.FullName, file.Length);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or IOException)
        {
            return null;
        }
    }
}
