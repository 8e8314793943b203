namespace AlleNo.Shared.Enums;

/// <summary>
/// Whether the session may control the remote device (Control) or only
/// watch it (View).
/// </summary>
public enum RemoteSessionMode
{
    /// <summary>
    /// View is the zero default, so an unset mode never grants control.
    /// </summary>
    View,
    Control
}
