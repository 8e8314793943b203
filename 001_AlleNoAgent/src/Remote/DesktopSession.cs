/*
 * Wraps the user32 desktop functions for the desktop that currently receives input.
 * AttachToInputDesktop opens that desktop with full access and binds the calling thread to it.
 * Only after the binding succeeds does it close any handle it held before and store the new handle
 * and its name. QueryInputDesktopName opens the desktop read-only just long enough to read its
 * name. The instance owns at most one handle, which is closed on Dispose or on the next successful
 * attach.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AlleNo.Agent.Remote;

/// <summary>
/// Bindet den Thread an den Desktop, der gerade Eingaben annimmt, und liefert dessen Namen.
/// </summary>
internal sealed class DesktopSession : IDisposable
{
    private static class Native
    {
        public const uint DesktopReadObjects = 0x0001;
        public const uint DesktopCreateWindow = 0x0002;
        public const uint DesktopCreateMenu = 0x0004;
        public const uint DesktopHookControl = 0x0008;
        public const uint DesktopJournalRecord = 0x0010;
        public const uint DesktopJournalPlayback = 0x0020;
        public const uint DesktopEnumerate = 0x0040;
        public const uint DesktopWriteObjects = 0x0080;
        public const uint DesktopSwitchDesktop = 0x0100;
        /// <summary>
        /// The OR of the nine individual rights above.
        /// </summary>
        public const uint DesktopAllAccess = 0x01FF;

        /// <summary>
        /// Index that asks GetUserObjectInformation for the object's name.
        /// </summary>
        public const int UoiName = 2;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetThreadDesktop(nint desktop);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool CloseDesktop(nint desktop);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetUserObjectInformation(nint handle, int index, nint info, uint length, out uint lengthNeeded);
    }

    /// <summary>
    /// Zero means no handle is held.
    /// </summary>
    private nint _desktop = nint.Zero;

    /// <summary>
    /// Stays empty until an attach succeeds.
    /// </summary>
    public string Name { get; private set; } = "";

    /// <summary>Hängt den Thread an den aktuellen Eingabedesktop.</summary>
    public bool AttachToInputDesktop(out string? failureReason)
    {
        failureReason = null;

        nint desktop = Native.OpenInputDesktop(0, false, Native.DesktopAllAccess);
        if (desktop == nint.Zero)
        {
            // Reads the error code immediately after the failing call, before any other API call
            // can overwrite it.
            failureReason = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }

        if (!Native.SetThreadDesktop(desktop))
        {
            failureReason = $"Der Thread konnte nicht an den Desktop gebunden werden: {new Win32Exception(Marshal.GetLastWin32Error()).Message}";
            // Only the new handle is closed; a previously attached desktop, and its Name, stay as
            // they were.
            Native.CloseDesktop(desktop);
            return false;
        }

        // The old handle is released only after the thread is bound to the new one, so a failed
        // attach leaves the earlier state intact.
        Release();
        _desktop = desktop;
        Name = ReadName(desktop);
        return true;
    }

    /// <summary>Der Name des derzeit vorn liegenden Eingabedesktops.</summary>
    public static string? QueryInputDesktopName()
    {
        // Read access is enough to query the name.
        nint desktop = Native.OpenInputDesktop(0, false, Native.DesktopReadObjects);
        if (desktop == nint.Zero)
        {
            return null;
        }

        try
        {
            return ReadName(desktop);
        }
        finally
        {
            // Runs even if ReadName throws, so the temporary handle never leaks.
            Native.CloseDesktop(desktop);
        }
    }

    private static string ReadName(nint desktop)
    {
        // The first call passes no buffer and only asks for the required size in bytes; a size of
        // 0 yields an empty name.
        Native.GetUserObjectInformation(desktop, Native.UoiName, nint.Zero, 0, out uint needed);
        if (needed == 0)
        {
            return "";
        }

        nint buffer = Marshal.AllocHGlobal((int)needed);
        try
        {
            // If the second call fails, an empty name is returned instead of an exception.
            return Native.GetUserObjectInformation(desktop, Native.UoiName, buffer, needed, out _)
                ? Marshal.PtrToStringUni(buffer) ?? ""
                : "";
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private void Release()
    {
        if (_desktop != nint.Zero)
        {
            Native.CloseDesktop(_desktop);
            _desktop = nint.Zero;
        }
    }

    public void Dispose() => Release();
}
