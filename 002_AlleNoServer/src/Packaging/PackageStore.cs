using AlleNo.Server.Infrastructure;

namespace AlleNo.Server.Packaging;

/// <summary>
/// Die Installationsdateien der Paketversionen im Datenordner (<c>packages/</c>), dazu ein
/// Ordner für Uploads, die noch keiner Version gehören.
/// </summary>
public sealed class PackageStore
{
    private readonly string _root;

    public PackageStore(ServerPaths paths)
    {
        _root = Path.GetFullPath(paths.PackagesDir);
        Directory.CreateDirectory(_root);
    }

    /// <summary>Der absolute Pfad zu einem gespeicherten Pfad; Pfade außerhalb des Speichers werden abgelehnt.</summary>
    public string GetAbsolutePath(string storageRelativePath)
    {
        var full = Path.GetFullPath(Path.Combine(_root, storageRelativePath));
        if (!full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException($"Der Pfad „{storageRelativePath}“ liegt außerhalb des Paketspeichers.");
        return full;
    }

    /// <summary>Pfad der temporären Datei eines Uploads; den Ordner legt der Aufrufer an.</summary>
    public string GetUploadTempPath(Guid tempId) => Path.Combine(_root, "upload-temp", tempId.ToString("N") + ".tmp");
}
