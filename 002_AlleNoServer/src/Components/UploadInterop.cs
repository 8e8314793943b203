using Microsoft.JSInterop;

namespace AlleNo.Server.Components;

/// <summary>
/// Laedt Dateien direkt aus dem Browser zum Server (Fenster "Hochladen").
/// JavaScript schickt die Datei mit einem PUT-Request und meldet dabei
/// laufend den Fortschritt; nach dem Upload gibt es das Ergebnis des
/// Servers zurueck - oder eine Fehlermeldung.
/// </summary>
public static class UploadInterop
{
    /// <summary>Wie lange der Browser auf die Antwort des Servers wartet (12 Stunden).</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromHours(12);

    /// <summary>
    /// Hinweis im Hochladen-Fenster, wenn der Server so lange nicht antwortet
    /// wie <see cref="MaxWait"/>.
    /// </summary>
    public static string TimedOutMessage =>
        $"Der Server hat nach {MaxWait.TotalHours:0} Stunden noch nicht geantwortet. Die Datei kann " +
        "trotzdem angekommen und verarbeitet worden sein — bitte die Seite neu laden und nachsehen.";

    /// <summary>
    /// Holt per JavaScript die gewaehlte Datei, laedt sie per PUT zur
    /// angegebenen Adresse und erwartet als Antwort JSON zum Typ
    /// <typeparamref name="T"/>. <paramref name="progressTarget"/> ist das
    /// Ziel, an das der Fortschritt gemeldet wird.
    /// </summary>
    public static async Task<(T? Result, string? Error)> UploadAsync<T>(
        IJSRuntime js,
        string inputId,
        string url,
        object progressTarget) where T : class
    {
        // Any exception other than JSException and OperationCanceledException is not caught here
        // and reaches the caller.
        try
        {
            // MaxWait is the interop timeout; when it elapses the call is cancelled and the catch
            // below shows TimedOutMessage. A null JSON result comes back as (null, null), with
            // neither a result nor an error, so callers must handle that case.
            T? result = await js.InvokeAsync<T?>(
                "alleNo.uploadPackage",
                MaxWait,
                inputId,
                url,
                progressTarget);
            return (result, null);
        }
        catch (JSException ex)
        {
            // Fehler im JavaScript oder beim Upload
            return (null, ex.Message);
        }
        catch (OperationCanceledException)
        {
            // die Antwort kam auch nach MaxWait nicht an
            return (null, TimedOutMessage);
        }
    }
}
