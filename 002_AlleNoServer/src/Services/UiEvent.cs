namespace AlleNo.Server.Services;

/// <summary>
/// Sehr leichtes Event fuer die UI, sobald sich serverseitig etwas geaendert hat
/// (z.B. ein Geraet oder ein Job). Traegt nur die Art der Aenderung und die
/// betroffenen IDs.
/// </summary>
/// <param name="Type">Was genau passiert ist.</param>
/// <param name="DeviceId">Betroffenes Geraet, falls vorhanden.</param>
/// <param name="JobId">Betroffener Job, falls vorhanden.</param>
public sealed record UiEvent(UiEventType Type, Guid? DeviceId = null, Guid? JobId = null);
