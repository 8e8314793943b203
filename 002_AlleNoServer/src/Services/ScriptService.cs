/*
 * Manages a script library stored through EF Core: it lists, fetches, creates, updates and
 * soft-deletes scripts. Create and update both run Validate first. They then copy the request onto
 * the entity, trimming optional text to null and normalizing the exit-code list, and encrypt the
 * network password through the secret protector. Each successful write saves, logs and then
 * publishes a ScriptChanged UI event without ids. Deletion is refused while any deployment job for
 * the script has a status outside the terminal set.
 */
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>Verwaltung der Skript-Bibliothek.</summary>
public sealed class ScriptService
{
    /// <summary>Maximale Länge eines Skript-Inhalts (wird in die Datenbank geschrieben).</summary>
    private const int MaxContentLength = 200_000;

    /// <summary>Status, in denen ein Auftrag abgeschlossen ist.</summary>
    private static readonly JobStatus[] TerminalStatuses = [JobStatus.Succeeded, JobStatus.SucceededRebootRequired, JobStatus.Failed, JobStatus.Cancelled, JobStatus.Expired];

    private readonly Data.AlleNoDbContext _db;
    private readonly UiEventService _events;
    private readonly Infrastructure.SecretProtector _secrets;
    private readonly ILogger<ScriptService> _logger;

    public ScriptService(Data.AlleNoDbContext db, UiEventService events, Infrastructure.SecretProtector secrets, ILogger<ScriptService> logger)
    {
        _db = db;
        _events = events;
        _secrets = secrets;
        _logger = logger;
    }

    /// <summary>
    /// Soft-deleted rows are always excluded, and passing false also drops disabled scripts. The
    /// results are sorted by Name and are not tracked, so editing them changes nothing in the
    /// database.
    /// </summary>
    public async Task<IReadOnlyList<Data.Entities.Script>> GetScriptsAsync(bool includeDisabled = true)
    {
        var query = _db.Scripts.AsNoTracking().Where(s => !s.IsDeleted);
        if (!includeDisabled)
        {
            query = query.Where(s => s.IsEnabled);
        }

        return await query.OrderBy(s => s.Name).ToListAsync();
    }

    /// <summary>
    /// Returns null both for an unknown id and for a soft-deleted script.
    /// </summary>
    public Task<Data.Entities.Script?> GetScriptAsync(Guid id) =>
        _db.Scripts.AsNoTracking().FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);

    /// <summary>Legt ein Skript an.</summary>
    public async Task<Data.Entities.Script> CreateAsync(ScriptRequest request)
    {
        Validate(request);

        // One timestamp is used for both CreatedAtUtc and UpdatedAtUtc, so they are equal on a new
        // row. Content is stored exactly as given, while Name and the optional fields are trimmed.
        var now = DateTime.UtcNow;
        var script = new Data.Entities.Script
        {
            Name = request.Name.Trim(),
            Description = Trimmed(request.Description),
            Kind = request.Kind,
            Content = request.Content,
            SuccessExitCodes = NormalizeExitCodes(request.SuccessExitCodes),
            TimeoutMinutes = request.TimeoutMinutes,
            IsEnabled = request.IsEnabled,
            NetworkPath = Trimmed(request.NetworkPath),
            NetworkUser = Trimmed(request.NetworkUser),
            NetworkPasswordEncrypted = _secrets.Protect(request.NetworkPassword),
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };

        _db.Scripts.Add(script);
        await _db.SaveChangesAsync();
        _logger.LogInformation("Skript {Name} ({Kind}) angelegt.", script.Name, script.Kind);
        // This point is reached only if SaveChangesAsync succeeded, so a failed save produces
        // neither the log entry nor the event.
        _events.Publish(new UiEvent(UiEventType.ScriptChanged, null, null));
        return script;
    }

    /// <summary>
    /// Ändert ein Skript. Ein leeres Passwort-Feld lässt das gespeicherte Passwort unverändert;
    /// wird der Netzwerk-Pfad entfernt, wird das Passwort gelöscht.
    /// </summary>
    public async Task<bool> UpdateAsync(Guid id, ScriptRequest request)
    {
        Validate(request);

        // The query is tracked, so the assignments below are written by SaveChangesAsync.
        var script = await _db.Scripts.FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);
        if (script is null)
        {
            return false;
        }

        script.Name = request.Name.Trim();
        script.Description = Trimmed(request.Description);
        script.Kind = request.Kind;
        script.Content = request.Content;
        script.SuccessExitCodes = NormalizeExitCodes(request.SuccessExitCodes);
        script.TimeoutMinutes = request.TimeoutMinutes;
        script.IsEnabled = request.IsEnabled;
        script.NetworkPath = Trimmed(request.NetworkPath);
        script.NetworkUser = Trimmed(request.NetworkUser);

        // This relies on NetworkPath already being set from the request above. A non-empty
        // password is encrypted again. An empty password with a blank path clears the stored
        // secret. An empty password with a path keeps the existing secret.
        if (!string.IsNullOrEmpty(request.NetworkPassword))
        {
            script.NetworkPasswordEncrypted = _secrets.Protect(request.NetworkPassword);
        }
        else if (string.IsNullOrWhiteSpace(script.NetworkPath))
        {
            script.NetworkPasswordEncrypted = null;
        }

        script.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        _logger.LogInformation("Skript {Name} geändert.", script.Name);
        _events.Publish(new UiEvent(UiEventType.ScriptChanged, null, null));
        return true;
    }

    /// <summary>
    /// Löscht ein Skript (weich). Skripte, die gerade in offenen Aufträgen verwendet werden,
    /// können nicht gelöscht werden.
    /// </summary>
    public async Task<(bool Ok, string Message)> DeleteAsync(Guid id)
    {
        var script = await _db.Scripts.FirstOrDefaultAsync(s => s.Id == id && !s.IsDeleted);
        if (script is null)
        {
            return (false, "Skript nicht gefunden.");
        }

        // Any job whose status is not in TerminalStatuses, such as one that is queued or running,
        // counts as an active run.
        var activeRuns = await _db.DeploymentJobs
            .CountAsync(j => j.ScriptId == id && !TerminalStatuses.Contains(j.Status));
        if (activeRuns > 0)
        {
            return (false, $"'{script.Name}' läuft gerade auf {activeRuns} Geräte(n) und kann nicht gelöscht werden.");
        }

        // Soft delete keeps the row, so existing jobs still resolve their ScriptId.
        // Every query in this class filters on IsDeleted.
        script.IsDeleted = true;
        // For deleted rows, UpdatedAtUtc doubles as the deletion time.
        script.UpdatedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        _logger.LogInformation("Skript {Name} gelöscht.", script.Name);
        _events.Publish(new UiEvent(UiEventType.ScriptChanged, null, null));
        return (true, $"'{script.Name}' gelöscht.");
    }

    /// <summary>Prüft eine Eingabe einschließlich der Erfolgs-Exit-Codes.</summary>
    private static void Validate(ScriptRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Bitte einen Namen für das Skript angeben.");
        }

        if (string.IsNullOrWhiteSpace(request.Content))
        {
            throw new ArgumentException("Das Skript ist leer.");
        }

        // The raw length is checked, including surrounding whitespace, against a limit of 200,000
        // characters.
        if (request.Content.Length > MaxContentLength)
        {
            throw new ArgumentException($"Das Skript ist zu lang (max. {MaxContentLength:N0} Zeichen). " +
                                        "Für umfangreiche Abläufe besser eine Datei als Paket verteilen.");
        }

        // The bounds are inclusive, so 1 and 1440 pass while 0 and 1441 throw.
        if (request.TimeoutMinutes is < 1 or > 1440)
        {
            throw new ArgumentException("Das Timeout muss zwischen 1 und 1440 Minuten liegen.");
        }

        // The result is discarded. The call only makes invalid exit codes throw before any entity
        // is touched.
        NormalizeExitCodes(request.SuccessExitCodes);
    }

    /// <summary>
    /// Normalisiert die Liste erfolgreicher Exit-Codes ("0,3010").
    /// Eine leere Liste ergibt "0".
    /// </summary>
    internal static string NormalizeExitCodes(string? csv)
    {
        // A null, empty or whitespace-only input means that only exit code 0 counts as success.
        if (string.IsNullOrWhiteSpace(csv))
        {
            return "0";
        }

        var codes = new List<int>();
        // For example, " 0, 3010,,0 " splits into "0", "3010" and "0", which later yields
        // "0,3010".
        foreach (var part in csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // The first part that is not a whole number, or that lies outside the int range,
            // aborts the call with an ArgumentException.
            if (!int.TryParse(part, out var code))
            {
                throw new ArgumentException($"'{part}' ist kein gültiger Exit-Code (nur ganze Zahlen, kommagetrennt).");
            }

            codes.Add(code);
        }

        // An input made only of separators, such as ", ,", leaves no codes and yields "0".
        // Distinct keeps the first occurrence of each code in its original order.
        return codes.Count == 0 ? "0" : string.Join(',', codes.Distinct());
    }

    /// <summary>
    /// Turns blank optional input into null instead of an empty string.
    /// </summary>
    private static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
