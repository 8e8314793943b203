using AlleNo.Server.Data.Entities;
using AlleNo.Server.Packaging;
using AlleNo.Server.Services;
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Alles, was der Zeitplan-Dialog und die Zeitplan-Liste teilen: Daten holen,
/// den angezeigten Lauf deuten, die Aktion speichern.
/// </summary>
public static class ScheduleUi
{
    /// <summary>
    /// Paketliste (nur mit lauffaehiger Version), Skriptliste, Ablaufplaene und Geraete fuers Formular.
    /// </summary>
    public static async Task<ScheduleDialogData> LoadDialogDataAsync(
        PackageService packages, ScriptService scripts, PlanService plans, DeviceService devices)
    {
        IReadOnlyList<Package> allPackages = await packages.GetPackagesAsync();
        // A package is offered only if at least one version is enabled and not deleted. A package
        // with no such version does not appear in the dialog.
        List<Package> packageList = allPackages
            .Where(p => p.Versions.Any(v => v.IsEnabled && !v.IsDeleted))
            .ToList();

        IReadOnlyList<Script> scriptList = await scripts.GetScriptsAsync(false);
        List<Script> scriptActiveList = scriptList.ToList();

        IReadOnlyList<PlanListItem> planList = await plans.GetPlansAsync();

        // All returned devices are passed on. IsSelectable decides later which of them can be
        // picked in the form.
        IReadOnlyList<DeviceListItem> deviceList = await devices.GetDevicesAsync(false);

        return new ScheduleDialogData(
            packageList, scriptActiveList, planList, deviceList);
    }

    /// <summary>
    /// Speichert das Formular als neuen Zeitplan oder als bestehenden. Liefert Erfolg
    /// und die Meldung mit dem naechsten Lauf.
    /// </summary>
    public static async Task<(bool Success, string Message)> SaveAsync(
        ScheduleService service, ScheduleDialogResult result)
    {
        try
        {
            // A ScheduleId means an existing schedule is being edited. Null creates a new one.
            ScheduledJob saved = result.ScheduleId is { } id
                ? await service.UpdateAsync(id, result.Request)
                : await service.CreateAsync(result.Request);

            return (true, $"Zeitplan „{saved.Name}“ gespeichert. {NextRunText(saved)}");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Only these two exception types become a message in the dialog. Any other exception
            // propagates to the caller.
            return (false, ex.Message);
        }
    }

    /// <summary>Hinweis nach dem Speichern, passend zur Anzeige in der Liste.</summary>
    public static string NextRunText(ScheduledJob schedule)
    {
        // A run that is due within a minute or already overdue gets a generic text instead of a
        // time. Saved at 10:00:30 UTC with NextRunUtc 10:01:00, it reads "innerhalb der nächsten
        // Minute".
        return schedule.NextRunUtc <= DateTime.UtcNow.AddMinutes(1)
            ? "Der nächste Lauf startet innerhalb der nächsten Minute."
            : $"Nächster Lauf: {FormatLocal(schedule.NextRunUtc)}.";
    }

    /// <summary>Uhrzeit lokal, immer mit Wochentag und Datum - nie nur eine nackte Uhrzeit.</summary>
    public static string FormatLocal(DateTime utc)
    {
        // Forcing Utc keeps the conversion independent of the incoming Kind; a value marked Local
        // would otherwise come back unconverted. The result is in the server process's time zone.
        DateTime local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return $"{ScheduleCalculator.WeekdayShortName(local.DayOfWeek)}, {local:dd.MM.yyyy HH:mm}";
    }

    /// <summary>Was der Zeitplan ausfuehrt - die Liste zeigt statt Typ und Id dies.</summary>
    public static string WhatText(ScheduledJob schedule)
    {
        // A plan takes precedence over package and script. If the Plan is not loaded or no longer
        // exists, "(gelöscht)" is shown.
        if (schedule.PlanId.HasValue)
        {
            return $"Ablaufplan: {schedule.Plan?.Name ?? "(gelöscht)"}";
        }

        if (schedule.PackageVersion is not null)
        {
            // If the Package is null, only a leading space and the version remain.
            return $"{schedule.PackageVersion.Package?.Name} {schedule.PackageVersion.Version}";
        }

        // Anything without a plan or package version is treated as a script.
        return $"Skript: {schedule.Script?.Name ?? "(gelöscht)"}";
    }

    /// <summary>
    /// Ein deaktivierter einmaliger Zeitplan, der nie gelaufen ist und dessen
    /// Zeitpunkt verstrichen ist.
    /// </summary>
    public static bool IsExpired(ScheduledJob schedule)
        => !schedule.IsEnabled
           && schedule.Recurrence == ScheduleRecurrence.Once
           && schedule.LastRunUtc is null
           && schedule.NextRunUtc <= DateTime.UtcNow;

    /// <summary>
    /// Im Formular waehlbar? Nur Geraete mit dem Status
    /// "Aktiv" (<see cref="DeviceStatus.Active"/>).
    /// </summary>
    public static bool IsSelectable(DeviceListItem device)
        => device.Status == DeviceStatus.Active;
}
