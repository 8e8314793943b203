using System.Text;

namespace AlleNo.Agent.Infrastructure;

/// <summary>
/// Haelt das API-Token des Geraets in <c>state/token.bin</c>: unter Windows mit DPAPI
/// (Maschinenbereich) verschluesselt, sonst als Datei, die nur der Besitzer lesen darf.
/// </summary>
public sealed class TokenStore
{
    private readonly AgentPaths _paths;

    public TokenStore(AgentPaths paths) => _paths = paths;

    /// <summary>Null = nicht registriert (keine oder unlesbare Datei).</summary>
    public string? GetApiToken()
    {
        try
        {
            if (!File.Exists(_paths.TokenFile))
            {
                return null;
            }

            byte[] data = File.ReadAllBytes(_paths.TokenFile);
#if WINDOWS
            data = System.Security.Cryptography.ProtectedData.Unprotect(data, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
#endif
            string token = Encoding.UTF8.GetString(data);
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch
        {
            return null;
        }
    }

    public void SetApiToken(string token)
    {
        byte[] data = Encoding.UTF8.GetBytes(token);
#if WINDOWS
        data = System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.LocalMachine);
#endif
        Directory.CreateDirectory(_paths.StateDir);
        string tmpPath = _paths.TokenFile + ".tmp";
        File.Delete(tmpPath);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var stream = new FileStream(tmpPath, options))
        {
            stream.Write(data);
        }

        File.Move(tmpPath, _paths.TokenFile, overwrite: true);
    }

    /// <summary>Nach einem 401: das Token gilt nicht mehr, der Agent registriert sich neu.</summary>
    public void Clear() => File.Delete(_paths.TokenFile);
}
