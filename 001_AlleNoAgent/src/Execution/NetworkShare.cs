using System.Runtime.InteropServices;

namespace AlleNo.Agent.Execution;

/// <summary>
/// Verbindet die Freigabe eines UNC-Pfads (\\server\freigabe) mit den Zugangsdaten des Auftrags,
/// damit der Dienst (Systemkonto) Installer und Skripte von dort ausführen kann. Nur unter Windows.
/// </summary>
internal static class NetworkShare
{
    private const int ResourceTypeDisk = 1;

    /// <summary>Es besteht schon eine Verbindung zu dieser Freigabe (mit anderen Zugangsdaten).</summary>
    private const int ErrorSessionCredentialConflict = 1219;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2W")]
    private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string? username, int flags);

    /// <summary>Null = verbunden (oder ohne Benutzer: Zugriff mit dem Computerkonto), sonst der Grund des Scheiterns.</summary>
    public static string? Connect(string? uncPath, string? user, string? password)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Netzwerkfreigaben werden nur unter Windows unterstützt — der Auftrag wurde nicht ausgeführt.";
        }

        if (string.IsNullOrWhiteSpace(user))
        {
            return null;
        }

        string[] parts = (uncPath ?? "").Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = @"\\" + string.Join('\\', parts.Take(2)) };
        int error = WNetAddConnection2(ref resource, password, user, 0);
        return error is 0 or ErrorSessionCredentialConflict
            ? null
            : $"Verbindung zur Netzwerkfreigabe {resource.RemoteName} fehlgeschlagen (Fehler {error}).";
    }
}
