namespace AlleNo.Server.Services;

/// <summary>Ergebnis eines Wake-on-LAN-Versuchs.</summary>
public sealed record WakeResult(bool Success, string Message);
