/*
 * Resolves each device setting by looking its name up in the HKLM key, then in an optional
 * environment variable, then in the JSON file at DevConfigFile, and returns the first non-blank
 * value, trimmed. Typed getters wrap this chain and apply their own parsing and defaults. Setters
 * try the HKLM key first. When the registry write is refused or unavailable, they merge the single
 * value into the JSON file under a lock and rewrite the file through AtomicFile. Because reads
 * prefer HKLM, a value written only to the file takes effect only while the registry holds no
 * non-blank value of that name.
 */
using System.Text.Json;

namespace AlleNo.Agent.Infrastructure;

/// <summary>
/// Liest/schreibt Geraete-Konfiguration: HKLM-Registry als
/// primaerer Store, danach Umgebungsvariablen (Seams), zuletzt die
/// Entwicklungs-Fallback-Datei (DevConfigFile). Schreiben: HKLM zuerst
/// (Admin erforderlich), sonst Fallback-Datei (atomar).
/// </summary>
public sealed class ConfigProvider
{
    /// <summary>
    /// Reads and writes both use this subkey under HKLM, and each setting is a named value inside
    /// it.
    /// </summary>
    public const string RegistryPath = @"SOFTWARE\AlleNo\Agent";
    public const string SecureRegistryPath = @"SOFTWARE\AlleNo\Agent\Secure";

    private readonly AgentPaths _paths;
    private readonly object _lock = new();

    public ConfigProvider(AgentPaths paths) => _paths = paths;

    /// <summary>
    /// Only this getter and the enrollment-token and thumbprint getters consult an environment
    /// variable; the others pass null and skip step two.
    /// </summary>
    public string? GetServerUrl() => ReadString("ServerUrl", "ALLENO_SERVERURL",
        c => c.ServerUrl);

    public string? GetPreviousServerUrl() => ReadString("PreviousServerUrl", envVar: null, c => c.PreviousServerUrl);

    public string? GetEnrollmentToken() => ReadString("EnrollToken", "ALLENO_ENROLLTOKEN",
        c => c.EnrollmentToken);

    public string? GetServerCertThumbprint() => ReadString("ServerCertThumbprint", "ALLENO_CERTTHUMBPRINT",
        c => c.ServerCertThumbprint);

    public Guid? GetDeviceId()
    {
        string? raw = ReadString("DeviceId", envVar: null, c => c.DeviceId);
        // A stored value that is not a parseable GUID, e.g. "abc", yields null, just as if no ID
        // were stored.
        return Guid.TryParse(raw, out Guid id) ? id : null;
    }

    public string? GetMachineGuidFallback() => ReadString("MachineGuidFallback", envVar: null, c => c.MachineGuidFallback);

    public int GetPollIntervalSeconds()
    {
        string? raw = ReadString("PollIntervalSeconds", envVar: null, c => c.PollIntervalSeconds?.ToString());
        // A missing, non-numeric, zero or negative value falls back to 30 seconds: "0" gives 30,
        // "45" gives 45.
        return int.TryParse(raw, out int seconds) && seconds > 0
            ? seconds
            : 30;
    }

    public string GetLogLevel() => ReadString("LogLevel", envVar: null, c => c.LogLevel)
        ?? "Information";

    /// <summary>
    /// Entwicklungs-Opt-In fuer unverschluesseltes HTTP (Registry oder
    /// Fallback-Datei). Standardmaessig AUS.
    /// </summary>
    public bool GetAllowHttp()
    {
        string? raw = ReadString("AllowHttp", envVar: null, c => c.AllowHttp?.ToString());
        // A file value of true becomes "True" through bool.ToString, which the case-insensitive
        // compare accepts; any other text, including "yes", means off.
        return raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The "D" format writes the hyphenated form without braces, which Guid.TryParse in GetDeviceId
    /// reads back.
    /// </summary>
    public void SetDeviceId(Guid deviceId) =>
        WriteValue("DeviceId", deviceId.ToString("D"), (c, v) => c.DeviceId = v);

    public void SetMachineGuidFallback(string fallbackGuid) =>
        WriteValue("MachineGuidFallback", fallbackGuid, (c, v) => c.MachineGuidFallback = v);

    public void SetServerCertThumbprint(string thumbprint) =>
        WriteValue("ServerCertThumbprint", thumbprint, (c, v) => c.ServerCertThumbprint = v);

    public void SetServerUrl(string serverUrl) =>
        WriteValue("ServerUrl", serverUrl, (c, v) => c.ServerUrl = v);

    public void SetPreviousServerUrl(string previousServerUrl) =>
        WriteValue("PreviousServerUrl", previousServerUrl, (c, v) => c.PreviousServerUrl = v);

    /// <summary>
    /// Whitespace-only values count as absent at every step, so a blank registry value does not
    /// hide the environment variable or the file.
    /// </summary>
    private string? ReadString(string registryName, string? envVar,
        Func<DevConfigFileModel, string?> devSelector)
    {
        // 1. HKLM (primaerer Store)
        try
        {
            using Microsoft.Win32.RegistryKey? key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath);
            // ToString lets non-string registry values count as well: a DWORD 60 for the poll
            // interval reads as "60".
            string? value = key?.GetValue(registryName)?.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        catch
        {
            // Registry nicht lesbar -> Fallback-Kette.
        }

        // 2. Umgebungsvariable (Seam/Dev)
        if (envVar is not null)
        {
            string? env = Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrWhiteSpace(env))
            {
                return env.Trim();
            }
        }

        // 3. Fallback-Datei (Entwicklung)
        DevConfigFileModel? config = LoadDevConfig();
        if (config is not null)
        {
            // The file is read and parsed again on every call, and nothing is cached between
            // lookups.
            string? fromFile = devSelector(config);
            if (!string.IsNullOrWhiteSpace(fromFile))
            {
                return fromFile.Trim();
            }
        }

        return null;
    }

    private void WriteValue(string registryName, string value,
        Action<DevConfigFileModel, string> devSetter)
    {
        /* HKLM zuerst versuchen (Dienst/Admin) */
        try
        {
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryPath, writable: true)!;
            // Success returns at once, so the file is left untouched, and any older file value
            // stays shadowed by the HKLM value.
            key.SetValue(registryName, value, Microsoft.Win32.RegistryValueKind.String);
            return;
        }
        // Outside Windows Registry.LocalMachine is null, so the write throws NullReferenceException.
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or NullReferenceException)
        {
            /* Kein Schreibrecht auf HKLM (kein Admin / Dev) -> Fallback-Datei. */
        }

        lock (_lock)
        {
            // A missing or unparsable file starts from an empty model, so the next write replaces
            // the file's earlier contents. A file that cannot be read throws, so its settings stay.
            DevConfigFileModel config = LoadDevConfig(rethrowReadErrors: true) ?? new DevConfigFileModel();
            devSetter(config, value);
            AtomicFile.WriteAllText(_paths.DevConfigFile, JsonSerializer.Serialize(config, JsonOpts));
        }
    }

    /// <summary>
    /// Without rethrowReadErrors, any failure, malformed JSON included, reads as no file. With it,
    /// IO and access errors propagate, while parse errors still return null.
    /// </summary>
    private DevConfigFileModel? LoadDevConfig(bool rethrowReadErrors = false)
    {
        try
        {
            if (!File.Exists(_paths.DevConfigFile))
            {
                return null;
            }

            string json = File.ReadAllText(_paths.DevConfigFile);
            return JsonSerializer.Deserialize<DevConfigFileModel>(json, JsonOpts);
        }
        catch (Exception ex) when (!(rethrowReadErrors && ex is IOException or UnauthorizedAccessException))
        {
            return null;
        }
    }

    /// <summary>
    /// Web defaults map properties to camelCase names and match them case-insensitively when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private sealed class DevConfigFileModel
    {
        public string? ServerUrl { get; set; }
        public string? PreviousServerUrl { get; set; }
        public string? EnrollmentToken { get; set; }
        public string? ServerCertThumbprint { get; set; }
        public string? DeviceId { get; set; }
        public string? MachineGuidFallback { get; set; }
        public int? PollIntervalSeconds { get; set; }
        public string? LogLevel { get; set; }
        public bool? AllowHttp { get; set; }
    }
}
