/*
 * Builds a read-only snapshot of an endpoint's Windows Update state and returns it as one
 * WindowsUpdateReport. Collect first reads the reboot flag, WSUS policy, last install time and
 * service start mode, each helper swallowing its own errors. It then runs a late-bound Windows
 * Update Agent search and passes each result to TryMap, which projects it onto a PendingUpdateDto.
 * If the COM search fails, a report is still returned, with ScanSucceeded false and a shortened
 * error message. Only cancellation escapes Collect as an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using AlleNo.Agent.Infrastructure;
using AlleNo.Shared.Dtos;
using Microsoft.Extensions.Logging;

namespace AlleNo.Agent.Inventory;

/// <summary>
/// Erhebt den Patch-Stand eines Endgeräts: offene (noch nicht installierte) Windows-Updates über das
/// Windows-Update-Agent-COM-Interface, Reboot-State, WSUS-Ziel aus der Group Policy, Update-Dienst-Status
/// und Datum der letzten Installation. Es wird nur lokal gelesen (WUA und Registry); am Zielsystem wird
/// nichts geändert.
///
/// <para><b>COM-Seam.</b> <c>Microsoft.Update.Session</c> wird per <c>Type.GetTypeFromProgID</c> aufgelöst und
/// ausschließlich dynamisch gebunden. <c>Title</c> und <c>KBArticleIDs</c> liegen am Update-Objekt selbst.</para>
/// <para><b>Keine Installation, kein Download.</b> Das Such-Ergebnis wird nur aufgelistet.</para>
/// </summary>
public sealed class WindowsUpdateCollector
{
    private readonly ILogger<WindowsUpdateCollector> _logger;

    /// <summary>Obergrenze der pro Scan gesammelten offenen Updates (defensive Begrenzung der Antwortgröße).</summary>
    private const int MaxPending = 200;

    /// <summary>Obergrenze der übertragenen Fehlerzeichenkette.</summary>
    private const int MaxErrorLength = 300;

    /// <summary>WUA-Such-Kriterium: nicht installiert, Produkt-Updates, nicht ausgeblendet.</summary>
    private const string SearchCriteria = "IsInstalled=0 and Type='Software' and IsHidden=0";

    /// <summary><c>UpdateClassification.Category</c> „Security Updates“.</summary>
    private static readonly Guid SecurityCategoryId = new("0FA1201D-4330-4FA8-8AE9-B877473B6441");

    public WindowsUpdateCollector(ILogger<WindowsUpdateCollector> logger)
    {
        _logger = logger;
    }

    /// <summary>Führt einen Scan synchron aus (nur lokales COM-Interface-Lesen); die Aufrufstelle wickelt den Thread.</summary>
    public WindowsUpdateReport Collect(CancellationToken cancellationToken)
    {
        // These four reads happen before the try block, so both the success report and the failure
        // report carry the same values whether or not the COM search works.
        var rebootPending = SystemInfo.IsRebootPending();
        var (managedByWsus, wsusServer) = ReadWsus();
        var lastInstallUtc = ReadLastInstallUtc();
        var serviceDisabled = IsServiceDisabled();

        try
        {
            var type = Type.GetTypeFromProgID("Microsoft.Update.Session")
                       ?? throw new InvalidOperationException("Microsoft.Update.Session ist nicht verfügbar.");
            // Every member access from here on is bound at run time. A missing member or a failed
            // COM call throws into the catch below and does not stop compilation.
            dynamic session = Activator.CreateInstance(type)!;
            dynamic searcher = session.CreateUpdateSearcher();
            dynamic result = searcher.Search(SearchCriteria);
            dynamic updates = result.Updates;
            int count = (int)updates.Count;

            // Capacity is capped at the list limit. For example, 350 search results give a
            // capacity of 200.
            var pending = new List<PendingUpdateDto>(Math.Min(count, MaxPending));
            // The loop stops at 200 mapped entries or at the end of the results. Null or
            // unmappable entries are skipped without counting toward the limit, so more than 200
            // indices can be read.
            for (int index = 0; index < count && pending.Count < MaxPending; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                object? update = updates[index];
                if (update == null)
                {
                    continue;
                }

                var mapped = TryMap(update);
                if (mapped != null)
                {
                    pending.Add(mapped);
                }
            }

            // This logs the full search count, which can be larger than the number of entries kept
            // in Pending.
            _logger.LogInformation("Windows-Update-Scan: {Count} offene Updates.", count);
            return new WindowsUpdateReport
            {
                ScannedAtUtc = DateTime.UtcNow,
                ScanSucceeded = true,
                ServiceStatus = serviceDisabled ? "Disabled" : "Running",
                ManagedByWsus = managedByWsus,
                WsusServer = wsusServer,
                RebootPending = rebootPending,
                LastInstallUtc = lastInstallUtc,
                Pending = pending
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here so the general catch below cannot turn it into a
            // failed-scan report.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Windows-Update-Scan fehlgeschlagen — Status wird als „nicht erhebbar“ gemeldet.");
            return new WindowsUpdateReport
            {
                ScannedAtUtc = DateTime.UtcNow,
                ScanSucceeded = false,
                ScanError = Short(ex.Message),
                ServiceStatus = serviceDisabled ? "Disabled" : null,
                ManagedByWsus = managedByWsus,
                WsusServer = wsusServer,
                RebootPending = rebootPending,
                LastInstallUtc = lastInstallUtc,
                Pending = Array.Empty<PendingUpdateDto>()
            };
        }
    }

    /// <summary>Projiziert ein dynamisch gebundenes <c>IUpdate</c>-COM-Objekt auf <see cref="PendingUpdateDto"/>; gibt bei Fehlern <c>null</c> zurück.</summary>
    private static PendingUpdateDto? TryMap(object update)
    {
        // A failure reading or casting Title drops the whole update by returning null. Each later
        // field has its own try, so a failure there only leaves that field at its default.
        try
        {
            dynamic u = update;
            string title = (string)u.Title;

            string? kb = null;
            try
            {
                dynamic kbs = u.KBArticleIDs;
                if (kbs != null && kbs.Count > 0)
                {
                    // Only the first article ID is used, with the prefix added. For example, an ID
                    // of 1234567 becomes "KB1234567".
                    kb = "KB" + kbs[0];
                }
            }
            catch
            {
            }

            string? severity = null;
            try
            {
                severity = NullIfEmpty((string)u.MsrcSeverity);
            }
            catch
            {
            }

            // Klassifikation: Security-Kategorie-ID oder „Security“ im Kategorienamen.
            bool security = false;
            try
            {
                dynamic categories = u.Categories;
                // If reading Categories or its Count fails, the outer catch leaves security false.
                int categoryCount = categories.Count;
                for (int index = 0; index < categoryCount; index++)
                {
                    dynamic category = categories[index];
                    string? categoryId = null;
                    try
                    {
                        categoryId = (string)category.CategoryID;
                    }
                    catch
                    {
                    }

                    // A null or unparsable CategoryID makes TryParse fail, which sends the loop to
                    // the name check. A valid GUID that does not match is not checked by name.
                    if (Guid.TryParse(categoryId, out var guid))
                    {
                        if (guid == SecurityCategoryId)
                        {
                            security = true;
                            break;
                        }
                    }
                    else
                    {
                        // Fallback nur über den Namen.
                        try
                        {
                            string? categoryName = (string)category.Name;
                            // The name match is case-insensitive and matches a substring, so any
                            // category name that contains "security" counts.
                            if (categoryName != null && categoryName.Contains("Security", StringComparison.OrdinalIgnoreCase))
                            {
                                security = true;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            long size = 0;
            try
            {
                // If the value cannot be read or cast to long, size stays 0.
                size = (long)u.MaxDownloadSize;
            }
            catch
            {
            }

            return new PendingUpdateDto
            {
                Title = string.IsNullOrWhiteSpace(title) ? "(ohne Titel)" : title.Trim(),
                Kb = kb,
                Severity = severity,
                IsSecurity = security,
                SizeBytes = size < 0 ? 0 : size
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Prüft, ob der Windows-Update-Dienst (<c>wuauserv</c>) per Registrierungswert deaktiviert ist.</summary>
    private static bool IsServiceDisabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\wuauserv");
            const int DisabledStart = 4;
            // The key is disabled only when the value exists, is stored as an int, and equals 4. A
            // missing key, a missing value or a value of another type all give false.
            return key?.GetValue("Start") is int value && value == DisabledStart;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Liest das WSUS-Ziel aus der Gruppenrichtlinie (<c>WUServer</c> + <c>UseWUServer</c>).</summary>
    private static (bool ManagedByWsus, string? WsusServer) ReadWsus()
    {
        try
        {
            using var policy = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate");
            using var au = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");

            var server = policy?.GetValue("WUServer") as string;
            // The cast to int? gives null when the value is missing or is not stored as a 32-bit
            // integer.
            var use = au?.GetValue("UseWUServer") as int?;

            // Both conditions must hold. For example, a WUServer entry with UseWUServer set to 0
            // gives (false, null), because the server is only returned when the device counts as
            // managed.
            bool managed = !string.IsNullOrWhiteSpace(server) && use == 1;
            return (managed, managed ? server : null);
        }
        catch
        {
            return (false, null);
        }
    }

    /// <summary>Liest den Zeitstempel der letzten erfolgreichen Windows-Update-Installation aus der Registrierung.</summary>
    private static DateTime? ReadLastInstallUtc()
    {
        try
        {
            using var results = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\Results\Install");
            var raw = results?.GetValue("LastSuccessTime") as string;
            if (raw != null
                && DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp))
            {
                return stamp;
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? NullIfEmpty(string? value)
    {
        // This returns null for null, empty or whitespace-only input, and otherwise returns the
        // trimmed value.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string Short(string? text)
    {
        // A missing or blank exception message is replaced by a fixed text, so ScanError is never
        // empty on failure.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "Unbekannter Fehler beim Windows-Update-Scan.";
        }

        var trimmed = text.Trim();
        // The trimmed message is cut to at most 300 characters. A 450-character message keeps its
        // first 300 characters.
        return trimmed.Length <= MaxErrorLength ? trimmed : trimmed.Substring(0, MaxErrorLength);
    }
}
