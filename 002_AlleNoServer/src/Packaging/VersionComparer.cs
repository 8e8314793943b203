using System.Text.RegularExpressions;

namespace AlleNo.Server.Packaging;

/// <summary>
/// Vergleicht Versionstexte wie „24.09“, „24.09.00.0“ oder „1.2.0-beta“: Zahlenteile numerisch,
/// Buchstabenteile ohne Groß-/Kleinschreibung. Fehlende Teile zählen als 0, sodass „24.09“ und
/// „24.09.0.0“ gleich sind; eine Version ohne Zusatz ist neuer als eine mit Buchstabenzusatz
/// („1.0“ &gt; „1.0-beta“). Leere Texte sind älter als jede Version.
/// </summary>
public static partial class VersionComparer
{
    [GeneratedRegex(@"\d+|[A-Za-z]+")]
    private static partial Regex Parts();

    public static int Compare(string? a, string? b)
    {
        var left = Parts().Matches(a ?? "").Select(m => m.Value).ToList();
        var right = Parts().Matches(b ?? "").Select(m => m.Value).ToList();
        if (left.Count == 0 || right.Count == 0)
            return left.Count.CompareTo(right.Count);

        for (var i = 0; i < Math.Max(left.Count, right.Count); i++)
        {
            var x = i < left.Count ? left[i] : null;
            var y = i < right.Count ? right[i] : null;
            var result = ComparePart(x, y);
            if (result != 0)
                return result;
        }
        return 0;
    }

    private static int ComparePart(string? x, string? y)
    {
        bool xNum = x is null || char.IsDigit(x[0]), yNum = y is null || char.IsDigit(y[0]);
        if (xNum && yNum)
        {
            var xs = (x ?? "0").TrimStart('0');
            var ys = (y ?? "0").TrimStart('0');
            return xs.Length != ys.Length ? xs.Length.CompareTo(ys.Length) : string.CompareOrdinal(xs, ys);
        }
        // Ein fehlender Teil (Release) oder eine Zahl ist neuer als ein Buchstabenzusatz.
        if (x is null || xNum) return 1;
        if (y is null || yNum) return -1;
        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }
}
