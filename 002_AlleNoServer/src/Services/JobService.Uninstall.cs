using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Shared.Enums;

namespace AlleNo.Server.Services;

public sealed partial class JobService
{
    /// <summary>
    /// Legt einen Deinstallationsauftrag an und schreibt einen Historie-Eintrag.
    /// Mit <paramref name="useRegistryCommand"/> wird der <b>bestätigte</b>
    /// Registry-Befehl statt eines hinterlegten verwendet; das ist nur zulässig,
    /// wenn die installierte Version keinen gespeicherten Deinstallationsbefehl
    /// hat (sonst bleibt die Paketversion die Quelle).
    /// </summary>
    /// <remarks>
    /// <paramref name="confirmedCommand"/> ist der Befehl, den der Admin im
    /// Bestätigungsdialog gesehen hat. Bis zur Bestätigung kann ein neues
    /// Inventar eintreffen und den Befehl geändert haben. Hier wird deshalb
    /// geprüft, dass genau dieser Befehl zur installierten Version gehört;
    /// sonst wird nichts angelegt.
    /// </remarks>
    public async Task<Guid> CreateUninstallJobAsync(
        Guid deviceId, Guid packageId, bool useRegistryCommand, string? confirmedCommand)
    {
        if (string.IsNullOrWhiteSpace(confirmedCommand))
        {
            throw new ArgumentException("Es wurde kein bestätigter Deinstallationsbefehl übergeben.", nameof(confirmedCommand));
        }

        var device = await _db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == deviceId)
                     ?? throw new ArgumentException("Der PC existiert nicht (mehr).", nameof(deviceId));
        // A retired or disabled device gets no new jobs, even though its row still exists.
        if (device.Status is DeviceStatus.Retired or DeviceStatus.Disabled)
        {
            throw new InvalidOperationException("Dieser PC nimmt keine Aufträge mehr an.");
        }

        var package = await _db.Packages.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == packageId && !p.IsDeleted)
                  ?? throw new ArgumentException("Das Paket existiert nicht (mehr).", nameof(packageId));

        // Plan hier erneut ermitteln — der Dialog hat ihn nur zur Anzeige berechnet.
        var plan = await GetUninstallPlanAsync(deviceId, packageId);
        if (!plan.IsInstalled)
        {
            throw new InvalidOperationException($"„{package.Name}“ wird auf diesem PC nicht (mehr) erkannt.");
        }

        if (plan.HasOpenUninstallJob)
        {
            throw new InvalidOperationException("Für dieses Paket läuft auf dem PC bereits eine Deinstallation.");
        }

        // Trifft dieser Fall zu, ist der Admin-Dialog veraltet: Für die
        // installierte Version gibt es inzwischen einen bei der Paketversion
        // hinterlegten Befehl, also darf der Bestätigungspfad nicht mehr
        // greifen.
        if (useRegistryCommand && plan.TrustedCommand is not null)
        {
            throw new InvalidOperationException(
                "Für die installierte Version ist inzwischen ein Deinstallationsbefehl im Paket hinterlegt — " +
                "bitte den Dialog erneut öffnen; der Registry-Befehl wird dann nicht mehr gebraucht.");
        }

        // The registry path is reached only when the version has no stored command, because of the
        // earlier check; either source can still be missing here and then no job is created.
        var actualCommand = useRegistryCommand
            ? (plan.RegistryCommand ?? throw new InvalidOperationException(
                "Auf diesem PC ist kein Registry-Deinstallationsbefehl hinterlegt."))
            : (plan.TrustedCommand ?? throw new InvalidOperationException(
                "Für die installierte Version ist im Paket kein Deinstallationsbefehl hinterlegt."));

        // Both sides are trimmed and then compared ordinally, so leading or trailing whitespace
        // alone never blocks the job, but any change in case or inner text rejects it and nothing
        // is written.
        if (!string.Equals(actualCommand.Trim(), confirmedCommand.Trim(), StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Deinstallation abgelehnt: Der Befehl für {Package} auf Gerät {DeviceId} hat sich " +
                "zwischen Anzeige und Bestätigung geändert.",
                package.Name, deviceId);
            throw new InvalidOperationException(
                "Der Deinstallationsbefehl hat sich geändert, seit er im Dialog angezeigt wurde — der PC hat " +
                "zwischenzeitlich ein neues Inventar gemeldet. Aus Sicherheitsgründen wurde nichts angelegt. " +
                "Bitte den Dialog erneut öffnen und den dann gezeigten Befehl prüfen.");
        }

        // The job needs a package version to refer to; this check comes after the command
        // comparison, so a changed command is reported first.
        var versionId = plan.VersionId ?? throw new InvalidOperationException(
            "Für dieses Paket existiert keine Version (mehr) als Bezug für den Auftrag.");

        var now = DateTime.UtcNow;
        var job = AddUninstallJob(Guid.NewGuid(), deviceId, versionId, actualCommand, now);

        AddUninstallHistory(job, package.Name, plan, actualCommand, useRegistryCommand, now);

        // The job and the history entry are saved together in one call, so a failed save leaves
        // neither of them behind.
        await _db.SaveChangesAsync();

        // The UI event is published only after the save succeeds, so listeners never see a job id
        // that is not yet stored.
        _events.Publish(new UiEvent(UiEventType.JobUpdated, deviceId, job.Id));
        _logger.LogInformation(
            "Deinstallationsauftrag für {Package} auf Gerät {DeviceId} angelegt (Quelle: {Source}).",
            package.Name, deviceId, useRegistryCommand ? "Registry (bestätigt)" : "Paketversion");

        return job.Id;
    }
}
