/*
 * Reads every name and value pair from an MSI package's Property table into a case-insensitive
 * dictionary through native msi.dll calls. ReadProperties opens the database, opens and executes a
 * view over the Property table, then fetches records until the no-more-items code and passes each
 * record to ReadRecordString for its two fields. Handles are released in nested finally blocks in
 * reverse order of acquisition: record, then view, then database. A failing open, execute or fetch
 * throws InvalidOperationException, while a failing string read yields an empty string instead.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AlleNo.Server.Packaging;

/// <summary>
/// Reads properties from a Windows Installer (MSI) database without requiring
/// an installation or the Windows Installer COM facility. Uses msi.dll P/Invoke.
/// </summary>
public static class MsiPropertyReader
{
    // Native msi.dll functions (not COM).
    [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
    private static extern int MsiOpenDatabaseW(string databasePath, IntPtr persist, out IntPtr database);

    [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
    private static extern int MsiDatabaseOpenViewW(IntPtr database, string query, out IntPtr view);

    [DllImport("msi.dll", EntryPoint = "MsiViewExecute")]
    private static extern int MsiViewExecute(IntPtr view, IntPtr record);

    [DllImport("msi.dll", EntryPoint = "MsiViewFetch")]
    private static extern int MsiViewFetch(IntPtr view, out IntPtr record);

    [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode)]
    private static extern int MsiRecordGetStringW(IntPtr record, int field, StringBuilder buffer, ref int bufferSize);

    [DllImport("msi.dll", EntryPoint = "MsiViewClose")]
    private static extern int MsiViewClose(IntPtr view);

    [DllImport("msi.dll", EntryPoint = "MsiCloseHandle")]
    private static extern int MsiCloseHandle(IntPtr handle);

    // MSIDBOPEN_READONLY is 0.
    private static readonly IntPtr OpenReadOnly = IntPtr.Zero;

    private const int ErrorSuccess = 0;
    private const int ErrorNoMoreItems = 259; // 0x103 - no more items in view.

    /// <summary>
    /// Opens the given .msi file as a read-only database and returns every
    /// row of its Property table as a case-insensitive dictionary.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadProperties(string msiFilePath)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The database handle is valid only on success, so the check happens before the try whose
        // finally closes it.
        var databaseResult = MsiOpenDatabaseW(msiFilePath, OpenReadOnly, out var database);
        if (databaseResult != ErrorSuccess)
        {
            throw new InvalidOperationException(
                $"Die Datei konnte nicht als MSI-Datenbank geöffnet werden (Fehlercode {databaseResult}).");
        }

        try
        {
            var openResult = MsiDatabaseOpenViewW(database, "SELECT `Property`, `Value` FROM `Property`", out var view);
            if (openResult != ErrorSuccess)
            {
                throw new InvalidOperationException($"Die Property-Tabelle des MSI konnte nicht gelesen werden (Fehlercode {openResult}).");
            }

            try
            {
                // A zero record handle means the query has no parameters to bind.
                var executeResult = MsiViewExecute(view, IntPtr.Zero);
                if (executeResult != ErrorSuccess)
                {
                    throw new InvalidOperationException($"Die Abfrage der Property-Tabelle schlug fehl (Fehlercode {executeResult}).");
                }

                // The loop ends only on ErrorNoMoreItems; an empty table breaks on the first fetch
                // and returns an empty dictionary.
                while (true)
                {
                    var fetchResult = MsiViewFetch(view, out var record);
                    if (fetchResult == ErrorNoMoreItems)
                    {
                        break;
                    }

                    if (fetchResult != ErrorSuccess)
                    {
                        throw new InvalidOperationException($"Ein Datensatz der Property-Tabelle konnte nicht gelesen werden (Fehlercode {fetchResult}).");
                    }

                    try
                    {
                        // MsiRecordGetStringW is 1-based: field 1 = Property, field 2 = Value.
                        var name = ReadRecordString(record, 1);
                        var value = ReadRecordString(record, 2);

                        // Rows without a name are skipped, but an empty value is kept, including
                        // one that ReadRecordString could not read.
                        if (!string.IsNullOrEmpty(name))
                        {
                            // The indexer is used instead of Add, so a repeated name, or one
                            // differing only in case, keeps the last fetched value rather than
                            // throwing.
                            properties[name] = value;
                        }
                    }
                    finally
                    {
                        MsiCloseHandle(record);
                    }
                }
            }
            finally
            {
                // The view is closed before its handle is released.
                MsiViewClose(view);
                MsiCloseHandle(view);
            }
        }
        finally
        {
            // The database handle is released last, after every view and record handle taken from
            // it.
            MsiCloseHandle(database);
        }

        return properties;
    }

    /// <summary>
    /// Uses a two-call pattern: the first call reports the length, and the second copies the
    /// string. For a five-character value, the first call returns ERROR_MORE_DATA and sets size to
    /// 5, the buffer gets capacity 6, size becomes 6, and the second call copies five characters
    /// plus the null.
    /// </summary>
    private static string ReadRecordString(IntPtr record, int field)
    {
        var size = 0;
        var probe = new StringBuilder(1);
        // First call with an empty buffer just to learn the required length.
        var result = MsiRecordGetStringW(record, field, probe, ref size);

        // Any other code, such as an invalid field, yields an empty string rather than an
        // exception.
        if (result != ErrorSuccess && result != 234 /* ERROR_MORE_DATA */)
        {
            return string.Empty;
        }

        var buffer = new StringBuilder(size + 1);
        size += 1; // room for the terminating UTF-16 null
        result = MsiRecordGetStringW(record, field, buffer, ref size);
        // A failure on the second call also yields an empty string.
        return result == ErrorSuccess ? buffer.ToString() : string.Empty;
    }
}
