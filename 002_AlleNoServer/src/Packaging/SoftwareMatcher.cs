using System.Text.RegularExpressions;

namespace AlleNo.Server.Packaging;

/// <summary>Erkennt ein Paket in der Software-Inventur eines PCs.</summary>
public static class SoftwareMatcher
{
    /// <summary>Gleicher MSI-Produktcode, mit oder ohne geschweifte Klammern, in beliebiger Schreibweise.</summary>
    public static bool ProductCodeMatches(string? packageCode, string? inventoryCode)
    {
        if (string.IsNullOrWhiteSpace(packageCode) || string.IsNullOrWhiteSpace(inventoryCode))
            return false;
        return string.Equals(packageCode.Trim().Trim('{', '}'), inventoryCode.Trim().Trim('{', '}'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Erkennungsmuster: ohne Platzhalter gilt „enthält“; mit <c>*</c> oder <c>?</c> muss das
    /// Muster auf den ganzen Namen passen. Groß-/Kleinschreibung spielt keine Rolle; ein leeres
    /// Muster trifft nichts.
    /// </summary>
    public static bool NameMatches(string? displayName, string? pattern)
    {
        if (string.IsNullOrWhiteSpace(displayName) || string.IsNullOrWhiteSpace(pattern))
            return false;
        pattern = pattern.Trim();
        if (pattern.IndexOfAny(['*', '?']) < 0)
            return displayName.Contains(pattern, StringComparison.OrdinalIgnoreCase);
        var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(displayName.Trim(), regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }
}
