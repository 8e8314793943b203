namespace AlleNo.Agent.Infrastructure;

/// <summary>
/// Atomares Schreiben: in .tmp schreiben, dann ersetzen,
/// sodass ein Stromausfall oder Dienst-Stop mitten im Schreiben eine konsistente
/// (entweder alte oder neue) Datei hinterlaesst.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        // The temp file sits next to the target so that replace and move stay on the same volume.
        string tmpPath = path + ".tmp";
        File.WriteAllText(tmpPath, content);

        // File.Replace needs an existing destination, and File.Move fails if one exists, so each
        // case gets its own call.
        if (File.Exists(path))
        {
            // File.Replace ersetzt atomar (bei demselben Volume).
            File.Replace(tmpPath, path, destinationBackupFileName: null);
        }
        else
        {
            // If a stale .tmp remains from an earlier crash, WriteAllText above overwrites it
            // before this move.
            File.Move(tmpPath, path);
        }
    }
}
