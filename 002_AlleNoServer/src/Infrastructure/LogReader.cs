using System.Text.RegularExpressions;

namespace AlleNo.Server.Infrastructure;

public sealed record LogFileInfo(string FileName, long SizeBytes);

/// <summary>Eine Protokollzeile; <c>Level</c> ist Serilogs Kürzel (INF, WRN, ERR …).</summary>
public sealed record LogLine(string Level, string Text);

/// <summary>Liest die täglichen Serilog-Dateien im Protokollordner für die Seite „Protokoll“.</summary>
public sealed partial class LogReader
{
    private readonly ServerPaths _paths;

    public LogReader(ServerPaths paths) => _paths = paths;

    /// <summary>Die Protokolldateien, neueste zuerst.</summary>
    public IReadOnlyList<LogFileInfo> ListFiles()
        => new DirectoryInfo(_paths.LogsDir).GetFiles("*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name)
            .Select(f => new LogFileInfo(f.Name, f.Length))
            .ToList();

    /// <summary>
    /// Die letzten <paramref name="maxLines"/> passenden Zeilen einer Datei im Protokollordner.
    /// Folgezeilen (z. B. Stacktraces) erben die Stufe ihres Eintrags.
    /// </summary>
    public IReadOnlyList<LogLine> ReadTail(string fileName, int maxLines, string? search, bool errorsOnly)
    {
        var path = Path.Combine(_paths.LogsDir, fileName);
        if (Path.GetFileName(fileName) != fileName || !File.Exists(path))
            return [];

        // Serilog hält die Datei offen.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var lines = new List<LogLine>();
        var level = "INF";
        while (reader.ReadLine() is { } text)
        {
            var match = LevelPattern().Match(text);
            if (match.Success)
                level = match.Groups[1].Value;
            if (errorsOnly && level is not ("WRN" or "ERR" or "FTL"))
                continue;
            if (!string.IsNullOrEmpty(search) && !text.Contains(search, StringComparison.OrdinalIgnoreCase))
                continue;
            lines.Add(new LogLine(level, text));
        }
        return lines.Count > maxLines ? lines[^maxLines..] : lines;
    }

    [GeneratedRegex(@"^\S+ \S+ \S+ \[(VRB|DBG|INF|WRN|ERR|FTL)\]")]
    private static partial Regex LevelPattern();
}
