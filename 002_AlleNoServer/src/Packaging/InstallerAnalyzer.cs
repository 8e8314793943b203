using System.Diagnostics;
using AlleNo.Shared.Enums;
using Microsoft.Extensions.Logging;

namespace AlleNo.Server.Packaging;

/// <summary>Die Bauart eines EXE-Installers, erkannt an Markern in der Datei.</summary>
public enum ExeInstallerKind
{
    Unknown,
    WixBurn,
    InstallShield,
    InnoSetup,
    Nsis,
    MsiWrapper,
}

/// <summary>Ein vorgeschlagener Satz an Parametern für die stille Installation.</summary>
public sealed record SilentArgsSuggestion(string Arguments, string Label, bool IsRecommended);

/// <summary>
/// Ergebnis der Analyse einer hochgeladenen Installer-Datei — wird genutzt um beim Anlegen
/// einer App automatisch die bekannte Produkt-ID (Name, Version, Hersteller) sowie
/// realistische stille Installationsparameter vorzuschlagen.
/// </summary>
public sealed record InstallerAnalysis
{
    public required InstallerType InstallerType { get; init; }
    public ExeInstallerKind ExeKind { get; init; }

    /// <summary>Produktname aus PE-Version-Resource oder MSI-Property.</summary>
    public string? ProductName { get; init; }
    /// <summary>Hersteller / Firma aus PE-Version-Resource oder MSI-Property „Manufacturer".</summary>
    public string? Manufacturer { get; init; }
    public string? ProductVersion { get; init; }

    public string? MsiProductCode { get; init; }
    public string? MsiUpgradeCode { get; init; }

    /// <summary>
    /// Für EXE-Installer: übliche stille Parameter, die den Erfahrungswerten für den erkannten
    /// Installer-Typ (Inno Setup, NSIS, InstallShield, WiX-Bundle, MSI-Wrapper) zugeordnet sind.
    /// Bei MSI immer ein einzelner Eintrag mit leeren Argumenten (Standard: /qn /norestart).
    /// </summary>
    public IReadOnlyList<SilentArgsSuggestion> SilentArgsSuggestions { get; init; } = Array.Empty<SilentArgsSuggestion>();

    /// <summary>True wenn der Installer-Typ anhand der Datei-Signatur sicher erkannt wurde.</summary>
    public bool SilentArgsAreCertain { get; init; }

    /// <summary>Hinweise für einen manuellen Test — wird im UI angezeigt.</summary>
    public IReadOnlyList<string> Hints { get; init; } = Array.Empty<string>();

    public string? Error { get; init; }

    public static InstallerAnalysis Failed(InstallerType type, string error) =>
        new()
        {
            InstallerType = type,
            Error = error,
            Hints = ["Die Datei konnte nicht analysiert werden — bitte alle Felder manuell ausfüllen."],
        };
}

/// <summary>
/// Analysiert einen hochgeladenen Installer und erzeugt daraus Produkt-ID-Vorschläge:
/// MSI → ProductCode/UpgradeCode/ProductName/Manufacturer aus der Property-Tabelle,
/// EXE → ProductName/Manufacturer/Version aus den PE-Versionsinformationen sowie typische
/// stille Installationsparameter je nach erkanntem EXE-Typ (Inno Setup, NSIS, InstallShield …).
/// </summary>
public sealed class InstallerAnalyzer(ILogger<InstallerAnalyzer> logger)
{
    /// <summary>
    /// 512 * 1024 = 524288 bytes. Together with the tail, at most 786432 bytes are read per
    /// detection.
    /// </summary>
    private const int SignatureScanBytes = 512 * 1024; // Kopf der Datei: MZ-Header, PE-Version-Resource, Section-Namen des Wrapper-Stubs
    private const int TailScanBytes = 256 * 1024;      // Ende der Datei: Inno-/NSIS-/InstallShield-Marker liegen am EOF (Overlay)

    public InstallerAnalysis Analyze(string filePath, string originalFileName)
    {
        // The type comes from the uploaded name's extension, not from filePath. Anything other
        // than ".msi", including no extension, is analysed as an EXE.
        var isMsi = Path.GetExtension(originalFileName).Equals(".msi", StringComparison.OrdinalIgnoreCase);
        try
        {
            return isMsi ? AnalyzeMsi(filePath) : AnalyzeExe(filePath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Analyse der Installerdatei {FileName} fehlgeschlagen.", originalFileName);
            // Failed leaves the suggestions empty and SilentArgsAreCertain false, so the UI offers
            // nothing to preselect.
            return InstallerAnalysis.Failed(isMsi ? InstallerType.Msi : InstallerType.Exe, ex.Message);
        }
    }

    private InstallerAnalysis AnalyzeMsi(string filePath)
    {
        var properties = MsiPropertyReader.ReadProperties(filePath);
        var productCode = Value(properties, "ProductCode");

        var hints = new List<string>();
        // Only a missing ProductCode produces a hint, and MsiProductCode is then null.
        if (string.IsNullOrEmpty(productCode))
        {
            hints.Add("Im MSI wurde kein ProductCode gefunden — die Deinstallation muss manuell hinterlegt werden.");
        }

        return new InstallerAnalysis
        {
            InstallerType = InstallerType.Msi,
            ProductName = Value(properties, "ProductName"),
            Manufacturer = Value(properties, "Manufacturer"),
            ProductVersion = Value(properties, "ProductVersion"),
            MsiProductCode = productCode,
            MsiUpgradeCode = Value(properties, "UpgradeCode"),
            SilentArgsSuggestions = [new SilentArgsSuggestion(string.Empty, "Standard (msiexec /qn /norestart)", true)],
            SilentArgsAreCertain = true,
            Hints = hints,
        };
    }

    private InstallerAnalysis AnalyzeExe(string filePath)
    {
        var kind = DetectExeKind(filePath);

        var version = FileVersionInfo.GetVersionInfo(filePath);
        var suggestions = BuildSuggestions(kind);

        var hints = new List<string>();
        if (kind != ExeInstallerKind.Unknown)
        {
            hints.Add($"Installer-Typ erkannt: {KindLabel(kind)}. Die vorgeschlagenen Parameter sind die üblichen für diesen Typ — bitte trotzdem einmal auf einem Test-PC prüfen.");
        }
        else
        {
            hints.Add("Der Installer-Typ konnte nicht sicher erkannt werden. Wählen Sie unten eine der gängigen Varianten aus oder tragen Sie die Parameter des Herstellers ein — und testen Sie die Installation zuerst auf einem einzelnen PC.");
        }

        return new InstallerAnalysis
        {
            InstallerType = InstallerType.Exe,
            ExeKind = kind,
            ProductName = Clean(version.ProductName) ?? Clean(version.FileDescription),
            Manufacturer = Clean(version.CompanyName),
            ProductVersion = Clean(version.ProductVersion) ?? Clean(version.FileVersion),
            SilentArgsSuggestions = suggestions,
            SilentArgsAreCertain = kind != ExeInstallerKind.Unknown,
            Hints = hints,
        };
    }

    private static ExeInstallerKind DetectExeKind(string filePath)
    {
        var head = ReadChunk(filePath, fromStart: true, SignatureScanBytes);
        var tail = ReadChunk(filePath, fromStart: false, TailScanBytes);

        // The first matching check wins, so a file carrying markers of several kinds gets the
        // earliest kind. Reordering these checks changes the result for such files, not just the
        // speed.
        if (ContainsAny(head, tail, "wixburn", ".wixburn"))
        {
            return ExeInstallerKind.WixBurn;
        }

        if (ContainsAny(head, tail, "InstallShield", "ISSetupPrerequisite"))
        {
            return ExeInstallerKind.InstallShield;
        }

        if (ContainsAny(head, tail, "Inno Setup", "JR.Inno.Setup", "InnoSetupVersion"))
        {
            return ExeInstallerKind.InnoSetup;
        }

        if (ContainsAny(head, tail, "Nullsoft", "NullsoftInst", "NSIS Error"))
        {
            return ExeInstallerKind.Nsis;
        }

        if (ContainsAny(head, tail, "MsiExec", "Windows Installer XML", "msi.dll"))
        {
            return ExeInstallerKind.MsiWrapper;
        }

        return ExeInstallerKind.Unknown;
    }

    /// <summary>
    /// Bekannte stille Parameter je Installer-Typ; die zum erkannten Typ passenden stehen vorne.
    /// </summary>
    private static IReadOnlyList<SilentArgsSuggestion> BuildSuggestions(ExeInstallerKind kind)
    {
        var suggestions = new List<SilentArgsSuggestion>
        {
            new("/VERYSILENT /NORESTART", "Inno Setup", kind == ExeInstallerKind.InnoSetup),
            new("/S", "NSIS", kind == ExeInstallerKind.Nsis),
            new("/s /v\"/qn\"", "InstallShield", kind == ExeInstallerKind.InstallShield),
            new("/quiet /norestart", "WiX-Bundle (Burn) / MSI-Wrapper", kind is ExeInstallerKind.WixBurn or ExeInstallerKind.MsiWrapper),
            new("/silent", "Allgemein: /silent", false),
            new("/quiet", "Allgemein: /quiet", false),
        };

        // OrderByDescending is stable, so recommended entries move to the front and the rest keep
        // the list order above. The detected kinds are exclusive, so at most one entry is
        // recommended. For Unknown, none is, and the order stays as written.
        return suggestions.OrderByDescending(s => s.IsRecommended).ToArray();
    }

    private static string KindLabel(ExeInstallerKind kind) => kind switch
    {
        ExeInstallerKind.InnoSetup => "Inno Setup",
        ExeInstallerKind.Nsis => "NSIS",
        ExeInstallerKind.InstallShield => "InstallShield",
        ExeInstallerKind.WixBurn => "WiX-Bundle (Burn)",
        ExeInstallerKind.MsiWrapper => "MSI-Wrapper",
        _ => "unbekannt",
    };

    /// <summary>Liest einen Block vom Dateianfang ODER vom Dateiende in ein Byte-Array (nie die ganze ggf. mehrere GB große Datei in den Speicher halten).</summary>
    private static byte[] ReadChunk(string filePath, bool fromStart, int maxBytes)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The cast is lossless because the minimum never exceeds maxBytes. A file smaller than
        // both limits is read whole as head and again as tail, so the chunks can overlap. For
        // example, a 100 KB file yields two identical 100 KB arrays.
        var count = (int)Math.Min(maxBytes, stream.Length);
        if (count <= 0)
        {
            // An empty file gives empty chunks, so no marker matches and detection ends at
            // Unknown.
            return [];
        }

        if (!fromStart)
        {
            stream.Seek(-count, SeekOrigin.End);
        }

        var buffer = new byte[count];
        // If the file shrinks between the length check and the read, this throws. Analyze catches
        // it and returns a Failed result.
        stream.ReadExactly(buffer, 0, count);
        return buffer;
    }

    private static bool ContainsAny(byte[] head, byte[] tail, params string[] needles)
    {
        // Marker-Strings stehen entweder als ASCII ("Inno Setup" …) oder als UTF-16LE (verbreitet in
        // PE-Version-Resources) an — beides nachsuchen, case-insensitiv.
        var haystacks = new[]
        {
            System.Text.Encoding.ASCII.GetString(head),
            System.Text.Encoding.Unicode.GetString(head),
            System.Text.Encoding.ASCII.GetString(tail),
            System.Text.Encoding.Unicode.GetString(tail),
        };

        return needles.Any(needle => haystacks.Any(haystack => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase)));
    }

    private static string? Value(IReadOnlyDictionary<string, string> properties, string key) =>
        properties.TryGetValue(key, out var value) ? Clean(value) : null;

    /// <summary>
    /// Null, empty or whitespace becomes null. Anything else is trimmed, so " 1.2 " becomes "1.2".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
