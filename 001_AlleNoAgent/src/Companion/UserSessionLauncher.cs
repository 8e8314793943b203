using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using AlleNo.Shared.Enums;

namespace AlleNo.Agent.Companion;

/// <summary>
/// Startet das Begleitprogramm aus dem Dienst (Session 0) in der aktiven Benutzersitzung: WTS liefert
/// die Sitzung und das Token des angemeldeten Benutzers, CreateProcessAsUser startet darin
/// <c>"&lt;exe&gt;" tray</c>. Nur unter Windows aufgerufen (CompanionWorker, Dienstmodus).
/// </summary>
public static class UserSessionLauncher
{
    private const int CreateUnicodeEnvironment = 0x00000400;
    private const int CreateNoWindow = 0x08000000;

    /// <summary>Läuft dieses Programm schon in der aktiven Benutzersitzung? Das ist das Begleitprogramm.</summary>
    public static bool IsTrayRunningInUserSession()
    {
        int? sessionId = ActiveSessionId();
        return sessionId != null
            && Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Any(p => p.SessionId == sessionId);
    }

    public static bool TryLaunchTray(string executablePath, out string? failure)
    {
        failure = null;
        int? sessionId = ActiveSessionId();
        if (sessionId == null)
        {
            failure = "Keine aktive Benutzersitzung.";
            return false;
        }

        if (!WTSQueryUserToken(sessionId.Value, out IntPtr token))
        {
            failure = $"Kein Benutzer-Token für Sitzung {sessionId}: {new Win32Exception().Message}";
            return false;
        }

        IntPtr environment = IntPtr.Zero;
        try
        {
            CreateEnvironmentBlock(out environment, token, false);
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // CreateNoWindow: das Programm ist eine Konsolenanwendung, das Begleitprogramm soll kein Konsolenfenster zeigen.
            if (!CreateProcessAsUser(token, null, new StringBuilder($"\"{executablePath}\" tray"), IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment | CreateNoWindow, environment, Path.GetDirectoryName(executablePath), ref startup, out ProcessInformation process))
            {
                failure = $"CreateProcessAsUser: {new Win32Exception().Message}";
                return false;
            }

            CloseHandle(process.hProcess);
            CloseHandle(process.hThread);
            return true;
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }

            CloseHandle(token);
        }
    }

    /// <summary>Die Sitzung im Zustand Active (Konsole oder Remotedesktop); Session 0 ist es nie.</summary>
    private static int? ActiveSessionId()
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count))
        {
            return null;
        }

        try
        {
            int size = Marshal.SizeOf<WtsSessionInfo>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WtsSessionInfo>(sessions + i * size);
                if (info.State == WtsSessionState.Active)
                {
                    return info.SessionId;
                }
            }

            return null;
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public WtsSessionState State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, int creationFlags, IntPtr environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
