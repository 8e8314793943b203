using System.Management;
using System.Runtime.InteropServices;

namespace AlleNo.Agent.Infrastructure;

/// <summary>Angaben ueber diesen PC und den Agent fuer Registrierung, Check-in und Update-Scan.</summary>
public static class SystemInfo
{
    /// <summary>Aus der Assembly-Version (csproj <c>Version</c>), dreistellig.</summary>
    public static string AgentVersion { get; } =
        typeof(SystemInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string HostName => Environment.MachineName;

    public static string OsName => RuntimeInformation.OSDescription;

    public static string OsVersion => Environment.OSVersion.Version.ToString();

    /// <summary>Der an der Konsole angemeldete Benutzer (WMI), null wenn keiner angemeldet oder nicht lesbar.</summary>
    public static string? GetLoggedOnUser()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            foreach (ManagementBaseObject mbo in results)
            {
                using (mbo)
                {
                    return mbo["UserName"] as string is { Length: > 0 } user ? user : null;
                }
            }
        }
        catch
        {
            // Nicht lesbar: kein Benutzer.
        }

        return null;
    }

    /// <summary>Wirft nie: ohne lesbare Registry (oder ausserhalb von Windows) ist kein Neustart ausstehend.</summary>
    public static bool IsRebootPending()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var cbs = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            using var wu = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            using var sessionManager = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager");
            return cbs is not null || wu is not null
                || sessionManager?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
        }
        catch
        {
            return false;
        }
    }
}
