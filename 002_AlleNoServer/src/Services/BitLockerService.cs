/*
 * Takes a BitLocker report from an agent and stores it in three places: the device's volume rows
 * are deleted and rewritten, one status row per device is created or updated from the system
 * drive, and recovery keys are reconciled in a key table holding only passwords encrypted through
 * SecretProtector. Keys are matched by their normalized protector ID. A key missing from a clean
 * report is marked as removed but kept. One SaveChangesAsync commits everything except the volume
 * deletion, and then a UI event is published. The read side builds the device view, reveals a key
 * while writing an access log entry, forces a refresh by clearing the inventory hash, and counts
 * unprotected active devices.
 */
using System.Globalization;
using AlleNo.Server.Data;
using AlleNo.Server.Data.Entities;
using AlleNo.Server.Infrastructure;
using AlleNo.Shared;
using AlleNo.Shared.Dtos;
using AlleNo.Shared.Enums;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

// BitLocker-Verschlüsselungsstatus und Wiederherstellungsschlüssel: was jeder Agent berichtet hat, wie die Festplatten stehen und der
// Schlüssel-Safe. Beides liegt in eigenen Tabellen, nicht in der Inventur. Aufbewahrt werden die Wiederherstellungskennwörter
// verschlüsselt, der Server kann sie für die Anzeige auspacken.
public sealed class BitLockerService(AlleNo.Server.Data.AlleNoDbContext db, SecretProtector secrets, UiEventService events, Microsoft.Extensions.Logging.ILogger<BitLockerService> logger)
{
    /// <summary>
    /// Limits on agent input: volume and protector counts are capped by Take, and text lengths are
    /// capped through Clip.
    /// </summary>
    const int MaxVolumes = 64, MaxProtectorsPerVolume = 32, MaxError = 400, MaxMount = 32, MaxMethod = 40, MaxSummary = 400;
    /// <summary>
    /// Upper bound on the access log entries that GetDeviceViewAsync returns, newest first.
    /// </summary>
    public const int AccessLogShown = 20;

    // Nimmt den Bericht eines Agenten am Laufwerkscheck an. Jedes Laufwerk steht einmal in BitLockerVolumes (die Tabelle ist kurz, sie wird vollständig ersetzt),
    // jeder Wiederherstellungsschlüssel einmal im Safe. Verschwindet ein Schlüssel vom PC, wird er nicht gelöscht sondern als nicht mehr vorhanden markiert: der
    // Schlüssel bleibt abrufbar.
    public async Task ApplyReportAsync(Guid deviceId, AlleNo.Shared.Dtos.BitLockerReport report)
    {
        // The device is only read, for its Id and its Hostname in log messages. A report for an
        // unknown device is dropped without touching any table.
        var device = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.Id == deviceId);
        if (device is null)
        {
            return;
        }
        var now = DateTime.UtcNow;
        // A null list becomes empty. Null entries are removed before Take, so up to 64 real
        // volumes remain, in report order. PickSystemDrive relies on that order because it takes
        // the first match. Sanitize returns clipped copies.
        var volumes = (report.Volumes ?? [])
            .Where(v => v is not null)
            .Take(MaxVolumes)
            .Select(Sanitize)
            .ToList();
        // A whitespace-only error becomes null, so it counts as no error both in ComputeState and
        // in the cleanRead flag.
        var error = Clip(report.Error, MaxError);

        // Laufwerkszustand: Zeilen je Gerät vollständig ersetzen (abgekündigtes Laufwerk muss verschwinden).
        await db.BitLockerVolumes.Where(v => v.DeviceId == deviceId).ExecuteDeleteAsync();

        // Gerätezusammenfassung: die Systemfestplatte bestimmt Filter und Status der Übersicht.
        var status = await db.BitLockerStatuses.FirstOrDefaultAsync(s => s.DeviceId == deviceId);
        // The first report for a device adds the row. Later reports change the tracked row in
        // place, so the device keeps a single status row.
        if (status is null)
        {
            status = new BitLockerStatus { DeviceId = deviceId };
            db.BitLockerStatuses.Add(status);
        }
        // Null when no volume is typed OperatingSystem and none is mounted at C:. ComputeState
        // then yields Error or Unknown.
        var system = PickSystemDrive(volumes);
        status.ReportedAtUtc = now;
        status.Available = report.Available;
        status.Error = error;
        // Example: Available is true, error is null, and the system drive is FullyEncrypted with
        // Protection Off. ComputeState returns Suspended, which IsUnprotected counts as not
        // protected.
        status.SystemDriveState = ComputeState(report.Available, error, system);
        // Already clamped to 0..100 by Sanitize. It is 0 when there is no system drive.
        status.SystemDrivePercent = system?.EncryptionPercentage ?? 0;
        // Null when there are no volumes, because BuildSummary returns null for an empty parts
        // list.
        status.Summary = Clip(BuildSummary(volumes, system), MaxSummary);
        status.VolumeCount = volumes.Count;
        // Counts protection On only, whatever the conversion state. A volume that is still
        // encrypting with protection on is therefore counted.
        status.ProtectedVolumeCount = volumes.Count(v => v.Protection == BitLockerProtection.On);

        foreach (var volume in volumes)
        {
            // ProtectorTypesCsv stores distinct enum names joined by commas, for example
            // "Tpm,RecoveryPassword". ProtectorList parses exactly these names back. No password
            // is stored in this table.
            db.BitLockerVolumes.Add(new BitLockerVolume
            {
                DeviceId = deviceId,
                MountPoint = volume.MountPoint,
                VolumeType = volume.VolumeType,
                Protection = volume.Protection,
                Conversion = volume.Conversion,
                EncryptionPercentage = volume.EncryptionPercentage,
                EncryptionMethod = volume.EncryptionMethod,
                IsLocked = volume.IsLocked,
                ProtectorTypesCsv = string.Join(",", volume.KeyProtectors.Select(p => p.Type).Distinct())
            });
        }

        // Wiederherstellungsschlüssel: neue Schlüssel werden angelegt, bekannte frisch gesehen.
        await ApplyKeysAsync(device, volumes, now, cleanRead: report.Available && error is null);
        // Commits volume inserts, status changes and key changes together. The earlier
        // ExecuteDeleteAsync ran directly against the database and is not part of this save.
        await db.SaveChangesAsync();
        // Published only after the save, so listeners that reload see the new data.
        events.Publish(new UiEvent(UiEventType.BitLockerChanged, DeviceId: deviceId));
    }

    /// <summary>
    /// Reconciles the stored keys with the RecoveryPassword protectors in the report.
    /// ApplyReportAsync passes cleanRead as true only when the report is available and the clipped
    /// error is null. Only then may unreported keys be marked as removed.
    /// </summary>
    async Task ApplyKeysAsync(
        AlleNo.Server.Data.Entities.Device device,
        List<BitLockerVolumeDto> volumes,
        DateTime now,
        bool cleanRead)
    {
        // Loads every key for the device, removed ones included, as tracked entities. A key that
        // shows up again is therefore revived instead of duplicated.
        var current = await db.BitLockerRecoveryKeys.Where(k => k.DeviceId == device.Id).ToListAsync();
        // Lookup is case-insensitive, so a stored ID in another casing still matches the
        // upper-case normalized report ID.
        var byId = current.ToDictionary(k => k.KeyProtectorId, StringComparer.OrdinalIgnoreCase);
        // Collects every valid protector ID, even when its password is missing or invalid. Such a
        // key is then not treated as gone.
        var reportedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var volume in volumes)
        {
            // Only recovery-password protectors produce key rows. TPM, PIN and other types appear
            // only in ProtectorTypesCsv.
            foreach (var recovery in volume.KeyProtectors.Where(p => p.Type == BitLockerProtectorType.RecoveryPassword))
            {
                // Example: "{3f2a...}" with braces and lower case becomes the upper-case "D" form
                // without braces, matching the format of stored IDs.
                var id = NormalizeProtectorId(recovery.Id);
                if (id is null)
                {
                    continue; // keine gültige GUID: ohne eindeutige ID kein Schlüssel
                }
                reportedIds.Add(id);
                // A null password, when the agent sent none, gives no warning. A known key is
                // still refreshed, but a new key is not created.
                var password = recovery.RecoveryPassword?.Trim();
                var valid = IsValidRecoveryPassword(password);
                if (password is not null && !valid)
                {
                    logger.LogWarning("BitLocker: {Host} meldete für Schlüssel {KeyId} ein ungültiges Wiederherstellungskennwort — nicht übernommen.", device.Hostname, KeyIdOf(id));
                }

                // A known key gets its timestamps and mount point refreshed, even when the
                // password in this report is invalid or absent.
                if (byId.TryGetValue(id, out var key))
                {
                    // Schlüssel wird (wieder) gesehen.
                    key.LastSeenUtc = now;
                    // Clears an earlier removal mark, so a key that was missing and is reported
                    // again counts as current.
                    key.RemovedAtUtc = null;
                    key.MountPoint = volume.MountPoint;
                    // Re-encrypts only with a valid reported password and only when the stored
                    // ciphertext cannot be unprotected with this server's SecretProtector. A
                    // readable stored value is left untouched.
                    if (valid && !secrets.CanUnprotect(key.ProtectedRecoveryPassword, SecretPurpose.BitLockerRecovery))
                    {
                        // Der gespeicherte Wert lässt sich auf diesem Server nicht (mehr) entschlüsseln — zum Beispiel nach einem Umzug auf einen neuen
                        // Server. Meldet der PC den Schlüssel wieder, wird er hier neu verschlüsselt abgelegt.
                        key.ProtectedRecoveryPassword = secrets.Protect(password!, SecretPurpose.BitLockerRecovery);
                        logger.LogInformation("BitLocker: Schlüssel {KeyId} von {Host} neu verschlüsselt abgelegt (war auf diesem Server nicht lesbar).", KeyIdOf(id), device.Hostname);
                    }
                }
                else if (valid)
                {
                    // New rows are created only with a valid password, so every stored key holds a
                    // protected password.
                    var added = new BitLockerRecoveryKey
                    {
                        DeviceId = device.Id,
                        KeyProtectorId = id,
                        MountPoint = volume.MountPoint,
                        ProtectedRecoveryPassword = secrets.Protect(password!, SecretPurpose.BitLockerRecovery),
                        FirstSeenUtc = now,
                        LastSeenUtc = now
                    };
                    db.BitLockerRecoveryKeys.Add(added);
                    byId[id] = added; // gegen doppelte Anlage innerhalb desselben Berichts
                    logger.LogInformation("BitLocker: neuer Wiederherstellungsschlüssel {KeyId} ({Mount}) von {Host} abgelegt.", KeyIdOf(id), volume.MountPoint ?? "ohne Buchstaben", device.Hostname);
                }
            }
        }

        // Als verschwunden markiert wird ein Schlüssel nur nach einem sauberen Lesebericht; bei einem BitLocker-Fehler wäre die Markierung falsch.
        if (cleanRead)
        {
        // Only keys not yet marked are stamped. Keys that were removed earlier keep their first
        // removal time. When cleanRead is false, no key is marked.
        foreach (var gone in current.Where(k => k.RemovedAtUtc is null && !reportedIds.Contains(k.KeyProtectorId)))
        {
            gone.RemovedAtUtc = now;
            logger.LogInformation("BitLocker: Schlüssel {KeyId} ist auf {Host} nicht mehr vorhanden — bleibt als früherer Schlüssel abrufbar.",
                KeyIdOf(gone.KeyProtectorId), device.Hostname);
        }
        }
    }

    // Alles, was die Ansicht eines Gerätes zeigt.
    public async Task<BitLockerDeviceView> GetDeviceViewAsync(Guid deviceId)
    {
        // Null when the device has never reported. The view receives it as it is.
        var status = await db.BitLockerStatuses.AsNoTracking().FirstOrDefaultAsync(s => s.DeviceId == deviceId);
        var volumesRaw = await db.BitLockerVolumes.AsNoTracking()
            .Where(v => v.DeviceId == deviceId)
            .ToListAsync();
        // Sorted in memory after loading: operating-system volumes first, then by mount point. A
        // missing mount point is replaced by "~", which sorts after letters and digits, so such
        // volumes come last.
        var volumes = volumesRaw
            .OrderBy(v => v.VolumeType == BitLockerVolumeType.OperatingSystem ? 0 : 1)
            .ThenBy(v => v.MountPoint ?? "~", StringComparer.OrdinalIgnoreCase)
            .ToList();
        var keysRaw = await db.BitLockerRecoveryKeys.AsNoTracking()
            .Where(k => k.DeviceId == deviceId)
            .ToListAsync();
        // Current keys come before removed ones, then by mount point with the same "~" rule, then
        // most recently seen first. The protected password is not put into the view.
        var keys = keysRaw
            .OrderBy(k => k.RemovedAtUtc is null ? 0 : 1)
            .ThenBy(k => k.MountPoint ?? "~", StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(k => k.LastSeenUtc)
            .Select(k => new BitLockerKeyView(k.Id, KeyIdOf(k.KeyProtectorId), k.KeyProtectorId, k.MountPoint, k.FirstSeenUtc, k.LastSeenUtc, k.RemovedAtUtc))
            .ToList();
        // Nur die letzten Zugriffe aus dem Protokoll.
        var rawAccesses = await db.BitLockerKeyAccessLogs.AsNoTracking()
            .Where(a => a.DeviceId == deviceId)
            .OrderByDescending(a => a.AccessedAtUtc)
            .Take(AccessLogShown)
            .Select(a => new BitLockerAccessView(a.AccessedAtUtc, a.UserName, a.KeyIdSnapshot, a.MountPointSnapshot, a.Action))
            .ToListAsync();

        // Volumes are returned as entities, while keys and accesses are projected view records.
        return new BitLockerDeviceView(status, volumes, keys, rawAccesses);
    }

    // Gibt einen Wiederherstellungsschlüssel heraus und trägt den Zugriff ins Protokoll ein.
    public async Task<(string? Value, string? Error)> RevealAsync(Guid keyId, string userName, BitLockerKeyAccess action)
    {
        // The Device is included for the hostname snapshot in the access log and for the log
        // message.
        var key = await db.BitLockerRecoveryKeys.Include(k => k.Device).FirstOrDefaultAsync(k => k.Id == keyId);
        if (key is null)
        {
            return (null, "Diesen Schlüssel gibt es nicht mehr.");
        }
        // Null when this server cannot decrypt the value. In that case nothing is written to the
        // access log.
        var password = secrets.Unprotect(key.ProtectedRecoveryPassword, SecretPurpose.BitLockerRecovery);
        if (password is null)
        {
            // The message depends on RemovedAtUtc. A current key can still be re-stored by the
            // next report through ApplyKeysAsync, while a removed one is no longer reported.
            return (null, key.RemovedAtUtc is null
                ? "Dieser Schlüssel lässt sich auf diesem Server nicht entschlüsseln (Server umgezogen oder neu installiert?). Er wird mit der nächsten Meldung des PCs neu abgelegt — „Jetzt aktualisieren“ beschleunigt das, solange der PC eingeschaltet ist."
                : "Dieser frühere Schlüssel lässt sich auf diesem Server nicht entschlüsseln (Server umgezogen oder neu installiert?). Der PC meldet ihn nicht mehr — lesbar ist er nur noch auf dem alten Server.");
        }
        // The user name is clipped to 120 characters. A blank name is logged as "unbekannt".
        var user = Clip(userName, 120) ?? "unbekannt";
        // Hostname, short key ID and mount point are copied as snapshots, so the entry stays
        // readable when the key or device row changes later.
        db.BitLockerKeyAccessLogs.Add(new BitLockerKeyAccessLog
        {
            RecoveryKeyId = key.Id,
            DeviceId = key.DeviceId,
            HostnameSnapshot = Clip(key.Device?.Hostname, 200) ?? "?",
            KeyIdSnapshot = KeyIdOf(key.KeyProtectorId),
            MountPointSnapshot = key.MountPoint,
            UserName = user,
            Action = action,
            AccessedAtUtc = DateTime.UtcNow
        });
        // The access entry is saved before the password is returned. If the save throws, the
        // caller gets no password.
        await db.SaveChangesAsync();
        logger.LogInformation("BitLocker-Wiederherstellungsschlüssel {KeyId} ({Mount}) von {Host} {Action} durch {User}.",
            KeyIdOf(key.KeyProtectorId), key.MountPoint ?? "ohne Buchstaben", key.Device?.Hostname, action == BitLockerKeyAccess.Copied ? "kopiert" : "angezeigt", user);
        // The event lets open views reload the access list.
        events.Publish(new UiEvent(UiEventType.BitLockerChanged, DeviceId: key.DeviceId));
        return (password, null);
    }

    // "Jetzt aktualisieren": der nächste Inventar-Eingang behandelt jedes Sammelergebnis als geändert, also auch den Laufwerkscheck — und damit den
    // Status-Bericht. Der Hash wird mit dem nächsten Eingang neu gesetzt.
    public async Task<bool> RequestRefreshAsync(Guid deviceId)
    {
        // Tracked, because the change is saved below. Returns false only for an unknown device.
        var device = await db.Devices.FirstOrDefaultAsync(d => d.Id == deviceId);
        if (device is null)
        {
            return false;
        }
        device.LastInventoryHash = null;
        await db.SaveChangesAsync();
        return true;
    }

    // Für die Übersicht: wie viele aktive Geräte sind nicht geschützt, wie viele berichten überhaupt.
    public async Task<(int NotProtected, int Reporting)> GetSummaryAsync()
    {
        // A query that is not run yet. It is composed into the next query as a subquery, so only
        // one database round trip happens.
        var active = db.Devices.Where(d => d.Status == DeviceStatus.Active).Select(d => d.Id);
        // Active devices without a status row do not count toward Reporting.
        var rows = await db.BitLockerStatuses.Where(s => active.Contains(s.DeviceId)).Select(s => s.SystemDriveState).ToListAsync();
        // Example: states Protected, Off and Suspended return (2, 3).
        return (rows.Count(IsUnprotected), rows.Count);
    }

    /// <summary>
    /// Encrypting, Protected, Unknown and Error are not counted as unprotected.
    /// </summary>
    public static bool IsUnprotected(BitLockerState state) => state is BitLockerState.NotAvailable or BitLockerState.Off or BitLockerState.Decrypting or BitLockerState.Suspended or BitLockerState.Paused;

    // Gesamtzustand aus dem Systemlaufwerk.
    internal static BitLockerState ComputeState(bool available, string? error, BitLockerVolumeDto? system)
    {
        // Order matters: unavailability wins over an error, and an error only matters when no
        // system drive was found.
        if (!available)
        {
            return BitLockerState.NotAvailable;
        }
        if (system is null)
        {
            return error is not null ? BitLockerState.Error : BitLockerState.Unknown;
        }
        // Example: EncryptionInProgress gives Encrypting even with protection Off. For a
        // conversion value not listed, protection On still gives Protected.
        return system.Conversion switch
        {
            BitLockerConversion.EncryptionInProgress => BitLockerState.Encrypting,
            BitLockerConversion.DecryptionInProgress => BitLockerState.Decrypting,
            BitLockerConversion.EncryptionPaused or BitLockerConversion.DecryptionPaused => BitLockerState.Paused,
            BitLockerConversion.FullyEncrypted => system.Protection == BitLockerProtection.On ? BitLockerState.Protected : BitLockerState.Suspended,
            BitLockerConversion.FullyDecrypted => BitLockerState.Off,
            _ => system.Protection == BitLockerProtection.On ? BitLockerState.Protected : BitLockerState.Unknown,
        };
    }

    /// <summary>
    /// Expects eight hyphen-separated groups of exactly six ASCII digits. Any other shape is
    /// rejected before any number is parsed.
    /// </summary>
    public static bool IsValidRecoveryPassword(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // The value is trimmed again here so that callers passing untrimmed text still match.
        // Spaces inside the value make the length test fail.
        var groups = value.Trim().Split('-');
        if (groups.Length != 8)
        {
            return false;
        }
        foreach (var group in groups)
        {
            if (group.Length != 6 || !group.All(char.IsAsciiDigit))
            {
                return false;
            }
            // Jede Gruppe ist ein Vielfaches von 11, der Quotient passt in 16 Bit.
            var number = int.Parse(group, CultureInfo.InvariantCulture);
            // Example: 000011 is 11 × 1 and passes. 720885 is 11 × 65535 and passes. 720896 is 11
            // × 65536 and fails. 000012 fails the modulo test.
            if (number % 11 != 0 || number / 11 > ushort.MaxValue)
            {
                return false;
            }
        }
        return true;
    }

    // Vereinheitlichung für Datenbank, Tabellenzeilen und Listenvergleiche: GUIDs groß geschrieben, ohne Klammern.
    public static string? NormalizeProtectorId(string? raw) =>
        Guid.TryParse(raw?.Trim(), out var id) ? id.ToString("D").ToUpperInvariant() : null;

    // Kurzform der Kennung für Log und Anzeige: die ersten acht Zeichen.
    public static string KeyIdOf(string keyProtectorId) => keyProtectorId.Length >= 8 ? keyProtectorId[..8] : keyProtectorId;

    // Eingabe im Schlüsselsuchfenster: akzeptiert wird, was nach einer Schlüsselkennung aussieht — mindestens 6 Hex-Zeichen oder Bindestriche.
    // Alles andere ergibt null.
    public static string? NormalizeKeySearch(string? term)
    {
        // Example: " {1a2b3c} " becomes "1A2B3C" and is accepted. "12345" is too short and returns
        // null, and any non-hex letter such as G also returns null.
        var s = (term ?? "").Trim().Trim('{', '}').Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        return s.Length >= 6 && s.All(c => char.IsAsciiHexDigit(c) || c == '-') ? s : null;
    }

    /// <summary>
    /// Labels used in the summary text and in ProtectorList. Unknown enum values give "unbekannt".
    /// </summary>
    public static string ProtectorLabel(BitLockerProtectorType type) => type switch
    {
        BitLockerProtectorType.Tpm => "TPM",
        BitLockerProtectorType.ExternalKey => "Startschlüssel (USB)",
        BitLockerProtectorType.RecoveryPassword => "Wiederherstellungskennwort",
        BitLockerProtectorType.TpmAndPin => "TPM + PIN",
        BitLockerProtectorType.TpmAndStartupKey => "TPM + Startschlüssel",
        BitLockerProtectorType.TpmAndPinAndStartupKey => "TPM + PIN + Startschlüssel",
        BitLockerProtectorType.PublicKey => "Zertifikat",
        BitLockerProtectorType.Passphrase => "Kennwort",
        BitLockerProtectorType.TpmCertificate => "TPM-Zertifikat",
        BitLockerProtectorType.AdAccount => "AD-Konto",
        _ => "unbekannt",
    };

    public static string ProtectorList(string? csv)
    {
        // Names that do not parse as an enum value are skipped rather than shown as unknown.
        var labels = (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(name => Enum.TryParse<BitLockerProtectorType>(name, out var type) ? ProtectorLabel(type) : null)
            .Where(label => label is not null)
            .ToList()!;
        // Example: "Tpm,RecoveryPassword" gives "TPM, Wiederherstellungskennwort". An empty or
        // null CSV gives "—".
        return labels.Count == 0 ? "—" : string.Join(", ", labels);
    }

    public static string VolumeTypeLabel(BitLockerVolumeType type) => type switch
    {
        BitLockerVolumeType.OperatingSystem => "Systemlaufwerk",
        BitLockerVolumeType.FixedData => "Datenlaufwerk",
        BitLockerVolumeType.Removable => "Wechseldatenträger",
        _ => "Laufwerk",
    };

    /// <summary>
    /// Returns a copy through with, leaving the agent's DTO unchanged. A percentage of 150 becomes
    /// 100, and a null protector list becomes empty, so later code can enumerate it without checks.
    /// </summary>
    static BitLockerVolumeDto Sanitize(BitLockerVolumeDto volume) => volume with
    {
        MountPoint = Clip(volume.MountPoint, MaxMount),
        EncryptionMethod = Clip(volume.EncryptionMethod, MaxMethod),
        EncryptionPercentage = Math.Clamp(volume.EncryptionPercentage, 0, 100),
        KeyProtectors = [.. (volume.KeyProtectors ?? [])
            .Where(p => p is not null)
            .Take(MaxProtectorsPerVolume)]
    };

    // Systemlaufwerk: der Typ kommt vom Agenten, der Buchstabe C: nur als Rückfall.
    static BitLockerVolumeDto? PickSystemDrive(IReadOnlyList<BitLockerVolumeDto> volumes) =>
        volumes.FirstOrDefault(v => v.VolumeType == BitLockerVolumeType.OperatingSystem)
        ?? volumes.FirstOrDefault(v => string.Equals(v.MountPoint, "C:", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The system drive comes first with its method and protector labels. Every other volume
    /// follows with a short protection word, and all parts are joined with " · ".
    /// </summary>
    static string? BuildSummary(IReadOnlyList<BitLockerVolumeDto> volumes, BitLockerVolumeDto? system)
    {
        var parts = new List<string>();
        if (system is not null)
        {
            var methods = string.Join(", ", system.KeyProtectors.Select(p => p.Type).Distinct().Select(ProtectorLabel));
            parts.Add((system.MountPoint ?? "Systemlaufwerk") + " " + (system.EncryptionMethod ?? "unverschlüsselt") + (methods.Length > 0 ? " · " + methods : ""));
        }
        // ReferenceEquals works because system is one of the instances in this same list, as
        // returned by PickSystemDrive.
        foreach (var volume in volumes.Where(v => !ReferenceEquals(v, system)))
        {
            // Example: a volume with protection off during EncryptionInProgress at 40 gives "wird
            // verschlüsselt (40 %)". The same volume with protection On gives just
            // "verschlüsselt".
            var protection = volume.Conversion == BitLockerConversion.FullyDecrypted
                ? "unverschlüsselt"
                : volume.Protection == BitLockerProtection.On
                    ? "verschlüsselt"
                    : volume.Conversion == BitLockerConversion.EncryptionInProgress ? "wird verschlüsselt (" + volume.EncryptionPercentage + " %)"
                    : "verschlüsselt, Schutz aus";
            parts.Add((volume.MountPoint ?? VolumeTypeLabel(volume.VolumeType)) + " " + protection);
        }
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    // Trimmt und kürzt Freitext; leer ergibt null.
    static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Example: "  D:  " becomes "D:". With max 32, a 40-character mount point keeps only its
        // first 32 characters.
        var trimmed = value.Trim();
        return trimmed.Length > max ? trimmed[..max] : trimmed;
    }
}
