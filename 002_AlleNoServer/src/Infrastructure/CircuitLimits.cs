namespace AlleNo.Server.Infrastructure;

/// <summary>
/// Geteilte Konstanten der serverseitigen Eingabe-Längenobergrenze.
/// </summary>
public static class CircuitLimits
{
    /// <summary>
    /// Klartextobergrenze je Eingabefeld in Zeichen.
    /// </summary>
    public const int InputMaxLengthChars = 524288;

    /// <summary>
    /// Worst-Case-Obergrenze in Byte je Zeichen für die Kodierung eines Klartextes.
    /// </summary>
    public const int WorstCaseBytesPerChar = 6;

    /// <summary>
    /// Worst-Case-Anzahl der Wertkopien, die eine einzelne Eingabeänderung erzeugen kann.
    /// </summary>
    public const int ValueCopiesPerEvent = 2;

    /// <summary>
    /// Obergrenze für eine empfangene Hub-Nachricht: Wertkopien × Zeichen × Byte je Zeichen
    /// plus 2 MiB Reserve, zusammen 8 MiB.
    /// </summary>
    public const long MaxReceiveMessageBytes =
        ValueCopiesPerEvent * InputMaxLengthChars * WorstCaseBytesPerChar
        + 2L * 1024L * 1024L;
}
