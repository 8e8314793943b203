/*
 * Static formatting helpers that turn service results, job and device enums, times and byte counts
 * into German display text and MudBlazor colors. They also build a normalized server base URL and
 * the command strings shown to the user. Results depend only on the arguments, plus the current
 * time, time zone and culture, so pages can call them while rendering. Enum mappings fall back to
 * the enum name, a neutral text or the default color for values they don't list.
 */
using AlleNo.Server.Services;
using AlleNo.Shared;
using AlleNo.Shared.Enums;
using MudBlazor;

namespace AlleNo.Server.Components;

// Darstellungshilfen für Statuswerte, Zeitangaben und Installationsbefehle. Bewusst ohne
// UI-Logik außer Rückgabe von Text/Farbe für MudBlazor — Seiten greifen da zu.
public static class UiHelpers
{
    public const string TokenPlaceholder = "HIER-TOKEN-EINFUEGEN";

    /// <summary>
    /// Only Created exactly 1 gets the singular sentence; any other count, 0 included, uses the
    /// plural form. For example, Created 3 with Skipped 1 gives the plural sentence followed by the
    /// skipped note.
    /// </summary>
    public static string MessageBatchSummary(MessageBatchResult result)
    {
        var text = result.Created == 1
            ? "Nachricht wurde als Auftrag angelegt."
            : $"Nachricht wurde für {result.Created} PCs angelegt.";
        return result.Skipped == 0
            ? text
            : $"{text} {result.Skipped} übersprungen (stillgelegt oder gesperrt).";
    }

    // Meldung nach dem Anlegen von Aufträgen — nennt auch, wie viele wegen schon
    // laufender Aufträge übersprungen wurden, damit die Zahl nicht überrascht.
    public static string JobCreateSummary(JobCreateResult result, string label)
    {
        // A zero count returns early and ignores SkippedAlreadyOpen. Otherwise the skipped part is
        // added only when it is non-zero.
        if (result.Created == 0)
        {
            return $"{label}: Für die ausgewählten PCs ist bereits ein Auftrag offen — nichts Neues angelegt.";
        }

        var text = $"{label}: Auftrag für {result.Created} PC(s) angelegt.";
        return result.SkippedAlreadyOpen == 0
            ? text
            : $"{text} {result.SkippedAlreadyOpen} übersprungen (bereits offen).";
    }

    // Erklärt die häufigsten Windows-Exit-Codes. Dient der Fehleranzeige am Job:
    // der Techniker sieht sofort einen Hinweis, statt einen Code nachschlagen zu müssen.
    public static string? ExitCodeHint(int? exitCode) => exitCode switch
    {
        0 => "Erfolgreich abgeschlossen.",
        5 => "Zugriff verweigert — Berechtigungen auf dem Ziel-PC prüfen.",
        87 => "Ungültiger Parameter — die Silent-Parameter des Pakets prüfen.",
        1602 => "Vom Benutzer abgebrochen.",
        1603 => "Schwerwiegender Installationsfehler — Details stehen im Log-Auszug.",
        1605 => "Das Produkt ist nicht installiert (ProductCode unbekannt) — bei einer Deinstallation heißt das meist: andere Version installiert oder schon entfernt.",
        1618 => "Eine andere Installation läuft bereits (Windows-Installer belegt) — der Agent wiederholt automatisch.",
        1619 => "Das Installationspaket konnte nicht geöffnet werden — Datei oder Freigabe prüfen.",
        1620 => "Das Installationspaket ist ungültig oder beschädigt.",
        1633 => "Diese Plattform wird nicht unterstützt — 32-/64-Bit-Variante prüfen.",
        1638 => "Eine andere Version dieses Produkts ist bereits installiert.",
        1641 => "Erfolgreich — der Windows-Installer hat einen Neustart eingeleitet.",
        3010 => "Erfolgreich — ein Neustart ist erforderlich, damit alles wirksam wird.",
        _ => null,
    };

    // Menschenlesbare Zeitangabe wie "vor 2 Std." oder "vor 3 Tg.".
    public static string RelativeTime(DateTime? utc)
    {
        // Null means no time was recorded, and it reads as never.
        if (utc is null)
        {
            return "nie";
        }

        var diff = DateTime.UtcNow - utc.Value;
        // Future timestamps are clamped to zero, so they read as just now instead of a negative
        // count.
        if (diff < TimeSpan.Zero)
        {
            diff = TimeSpan.Zero;
        }

        if (diff.TotalSeconds < 60)
        {
            return "gerade eben";
        }

        // Each bucket truncates with an int cast. For 90 minutes the minute test fails, and
        // TotalHours 1.5 becomes "vor 1 Std.".
        if (diff.TotalMinutes < 60)
        {
            return $"vor {(int)diff.TotalMinutes} min";
        }

        if (diff.TotalHours < 24)
        {
            return $"vor {(int)diff.TotalHours} Std.";
        }

        if (diff.TotalDays < 7)
        {
            return $"vor {(int)diff.TotalDays} Tg.";
        }

        // From seven days on, the relative form stops and the local calendar date is shown.
        return utc.Value.ToLocalTime().ToString("dd.MM.yyyy");
    }

    public static string AbsoluteTime(DateTime? utc)
    {
        // Null yields an em dash. The time is shown in the running process's local time zone.
        return utc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") ?? "—";
    }

    /// <summary>
    /// Uses binary units and one decimal with the current culture's separator: 1536 gives 1.5 KB
    /// (1,5 KB under a German culture). Values below 1024, negatives included, are printed as whole
    /// bytes.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        const long K = 1024;
        const long M = K * 1024;
        const long G = M * 1024;

        if (bytes >= G)
        {
            return $"{bytes / (double)G:0.0} GB";
        }

        if (bytes >= M)
        {
            return $"{bytes / (double)M:0.0} MB";
        }

        if (bytes >= K)
        {
            return $"{bytes / (double)K:0.0} KB";
        }

        return $"{bytes} Bytes";
    }

    /// <summary>
    /// Unlisted values fall back to the enum member name.
    /// </summary>
    public static string JobStatusLabel(JobStatus status) => status switch
    {
        JobStatus.Pending => "Wartet",
        JobStatus.Acknowledged => "Übernommen",
        JobStatus.Downloading => "Download läuft",
        JobStatus.Installing => "Installation läuft",
        JobStatus.Succeeded => "Erfolgreich",
        JobStatus.SucceededRebootRequired => "Erfolgreich – Neustart ausstehend",
        JobStatus.Failed => "Fehlgeschlagen",
        JobStatus.Cancelled => "Abgebrochen",
        JobStatus.Expired => "Abgelaufen",
        _ => status.ToString(),
    };

    /// <summary>
    /// The three in-progress states share Info; a success that still needs a reboot and an expired
    /// job both show as Warning.
    /// </summary>
    public static Color JobStatusColor(JobStatus status) => status switch
    {
        JobStatus.Pending => Color.Default,
        JobStatus.Acknowledged or JobStatus.Downloading or JobStatus.Installing => Color.Info,
        JobStatus.Succeeded => Color.Success,
        JobStatus.SucceededRebootRequired => Color.Warning,
        JobStatus.Failed => Color.Error,
        JobStatus.Cancelled => Color.Default,
        JobStatus.Expired => Color.Warning,
        _ => Color.Default,
    };

    public static string JobActionLabel(JobAction action) => action switch
    {
        JobAction.Install => "Installation",
        JobAction.Uninstall => "Deinstallation",
        JobAction.RunScript => "Skript",
        JobAction.ShowMessage => "Nachricht",
        JobAction.Restart => "Neustart",
        JobAction.InstallWindowsUpdates => "Windows-Updates",
        _ => action.ToString(),
    };

    /// <summary>Beschriftung eines Neustart-Vorlaufs aus <see cref="JobService.AllowedRestartDelays"/>.</summary>
    public static string RestartDelayLabel(int minutes) => minutes switch
    {
        < 60 => $"In {minutes} Minuten",
        60 => "In 1 Stunde",
        < 1440 => $"In {minutes / 60} Stunden",
        _ => $"In {minutes / 1440} Tagen",
    };

    public static string DeviceKindLabel(DeviceKind kind) => kind switch
    {
        DeviceKind.Desktop => "PC",
        DeviceKind.Laptop => "Laptop",
        DeviceKind.Server => "Server",
        _ => "Nicht eingeordnet",
    };

    // Inline-SVG (MudIcon rendert Path-Text), 24er Raster, Farbe über currentColor.
    public static string DeviceKindIcon(DeviceKind kind) => kind switch
    {
        DeviceKind.Desktop => "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20 3H4c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h6v2H8v2h8v-2h-2v-2h6c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2\"/></g>",
        DeviceKind.Laptop => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 18v-1c1.1 0 1.99-.9 1.99-2L22 5c0-1.1-.9-2-2-2H4c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2v1H0v2h24v-2h-4zM4 5h16v10H4V5z\"/>",
        DeviceKind.Server => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 1H7c-1.1 0-2 .9-2 2v18c0 1.1.9 2 2 2h10c1.1 0 2-.9 2-2V3c0-1.1-.9-2-2-2zm0 18H7V5h10v14zM12 6.72c-1.96 0-3.5 1.52-3.5 3.47h1.75c0-.93.82-1.75 1.75-1.75s1.75.82 1.75 1.75c0 1.750-2.63 1.57-2.63 4.45h1.76c0-1.96 2.62-2.19 2.62-4.45 0-1.96-1.54-3.47-3.5-3.47zm-.88 8.8h1.76v1.76h-1.76z\"/>",
    };

    public static string DeviceStatusLabel(DeviceStatus status) => status switch
    {
        DeviceStatus.PendingApproval => "Wartet auf Freigabe",
        DeviceStatus.Active => "Aktiv",
        DeviceStatus.Disabled => "Gesperrt",
        DeviceStatus.Retired => "Stillgelegt",
        _ => status.ToString(),
    };

    public static Color DeviceStatusColor(DeviceStatus status) => status switch
    {
        DeviceStatus.PendingApproval => Color.Warning,
        DeviceStatus.Active => Color.Success,
        DeviceStatus.Disabled => Color.Error,
        DeviceStatus.Retired => Color.Default,
        _ => Color.Default,
    };

    /// <summary>
    /// Online takes precedence over the timestamp. A missing timestamp tells a device that never
    /// reported apart from one that is merely offline.
    /// </summary>
    public static string OnlineLabel(bool isOnline, DateTime? lastSeenUtc)
    {
        if (isOnline)
        {
            return "Online";
        }

        return lastSeenUtc is null ? "Nie gesehen" : "Offline";
    }

    /// <summary>
    /// Only online devices get a color; offline and never-seen devices both stay Default.
    /// </summary>
    public static Color OnlineColor(bool isOnline, DateTime? lastSeenUtc)
    {
        if (isOnline)
        {
            return Color.Success;
        }

        return Color.Default;
    }

    // Normalisiert die eingetragene Server-Adresse zu einer Basis-URL mit Schema und Port.
    // ServerBaseUrl kann ein DNS-Name ohne Schema sein; dann wird https angenommen.
    public static string NormalizeServerBaseUrl(string? configured, string fallbackHost, int fallbackPort)
    {
        // Trimming first removes surrounding whitespace and trailing slashes, so "host/" and
        // "host" normalize alike. Null or blank input falls back to https with the fallback host
        // and port.
        var trimmed = configured?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return $"https://{fallbackHost}:{fallbackPort}";
        }

        // Any input without a scheme separator gets https, bare IP addresses included.
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "https://" + trimmed;
        }

        // Input that can't be parsed is returned as is, possibly with the added https prefix and
        // without a port.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return trimmed;
        }

        // Hier immer den Port explizit machen; fehlt er in der Eingabe, gilt der Ersatzport.
        var afterScheme = trimmed[(trimmed.IndexOf("://", StringComparison.Ordinal) + 3)..];
        // Die Doppelpunkte einer IPv6-Adresse in [] zählen nicht als Port; Host behält die Klammern.
        var hasExplicitPort = afterScheme[(afterScheme.LastIndexOf(']') + 1)..].Contains(':', StringComparison.Ordinal);
        return hasExplicitPort
            ? $"{uri.Scheme}://{uri.Host}:{uri.Port}"
            : $"{uri.Scheme}://{uri.Host}:{fallbackPort}";
    }

    // Ein-Zeilen-Installationsbefehl: holt den Agenten über den Server-Pfad
    // /downloads/agent.msi und übergibt Server-URL, Token und Fingerabdruck als MSI-Properties.
    public static string BuildInstallCommand(string baseUrl, string enrollmentToken, string certThumbprint, string publicKeyPin)
    {
        // The two commands are chained with &&, so msiexec runs only if curl exits successfully.
        // cmd.exe expands %TEMP%, and /qn installs without UI. Values are inserted unquoted, so a
        // space in any of them would split the argument.
        var downloadUrl = $"{baseUrl}/downloads/agent.msi";
        // curl.exe -k, weil der Server ein selbstsigniertes Zertifikat nutzen kann; --pinnedpubkey
        // bricht ab, wenn der Server nicht den Schlüssel dieses Zertifikats vorzeigt.
        return $"curl.exe -k --pinnedpubkey {publicKeyPin} -o %TEMP%\\agent.msi {downloadUrl} && " +
               $"msiexec /i %TEMP%\\agent.msi SERVERURL={baseUrl} ENROLLTOKEN={enrollmentToken} " +
               $"CERTTHUMBPRINT={certThumbprint} /qn";
    }

    // Zeigt den an den Installer übergebenen Befehl (Anzeige, keine Ausführung).
    // Cache-Pfad konzeptionell — die echte Zieladresse entsteht erst am Gerät.
    public static string BuildCommandPreview(InstallerType installerType, string fileName, string installArgs, bool fromNetworkShare = false)
    {
        // Lauf-Log je Auftrag — sonst überschreibt der nächste Lauf desselben Pakets
        // das des vorigen.
        const string MsiLog = " /l*v \"...\\job-<id>-msi.log\"";

        // Null or whitespace-only args add nothing; otherwise one leading space separates them
        // from the fixed part. Example: Msi with setup.msi and args "ALLUSERS=1" gives msiexec.exe
        // /i with the quoted cache path, /qn /norestart, the per-job log option, then ALLUSERS=1.
        var args = (installArgs ?? string.Empty).Trim();
        var appended = args.Length > 0 ? " " + args : string.Empty;
        var cacheDir = fromNetworkShare
            ? "Z:\\...\\"
            : "C:\\ProgramData\\AlleNo\\Agent\\cache\\...\\";
        // Batch files run through cmd.exe /c. Any type other than Msi and Batch is quoted and run
        // directly with its args.
        return installerType switch
        {
            InstallerType.Msi => $"msiexec.exe /i \"{cacheDir}{fileName}\" /qn /norestart{MsiLog}{appended}",
            InstallerType.Batch => $"cmd.exe /c \"{cacheDir}{fileName}\"{appended}",
            _ => $"\"{cacheDir}{fileName}\"{appended}",
        };
    }
}
