using AlleNo.Server.Data.Entities;
using AlleNo.Server.Services;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Auswahllisten fuer das Zeitplan-Fenster.
/// </summary>
public sealed record ScheduleDialogData(
    IReadOnlyList<Package> Packages,
    IReadOnlyList<Script> Scripts,
    IReadOnlyList<PlanListItem> Plans,
    IReadOnlyList<DeviceListItem> Devices);

/// <summary>
/// Ergebnis des Zeitplan-Fensters: Zeitplan-Id nur beim Bearbeiten, sonst null.
/// </summary>
public sealed record ScheduleDialogResult(Guid? ScheduleId, ScheduledJobRequest Request);
