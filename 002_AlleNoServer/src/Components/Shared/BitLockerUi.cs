/*
 * Maps a BitLockerState to what the UI shows for it: a compact chip label, a long tooltip label, a
 * MudBlazor color and an icon string. VolumeState derives a state for a single volume from its
 * conversion and protection values. Each mapping is a switch expression with a catch-all arm, so
 * an unmapped value yields "?", "Zustand unbekannt", Color.Default or HelpOutline rather than
 * throwing. Only Encrypting and Decrypting put the percent into a label: 37 gives "37 %" and "Wird
 * verschlüsselt (37 %)". A fully encrypted volume counts as Protected only when protection is On;
 * otherwise it is Suspended.
 */
using AlleNo.Server.Data.Entities;
using AlleNo.Shared.Enums;
using MudBlazor;

namespace AlleNo.Server.Components.Shared;

/// <summary>
/// Anzeige-Logik zum BitLocker-Zustand eines Agenten (ab 1.19.0).
/// </summary>
public static class BitLockerUi
{
    /// <summary>Platzhalter statt eines echten Schluessels.</summary>
    public const string MaskedPassword = "••••••-••••••-••••••-••••••-••••••-••••••-••••••-••••••";

    /// <summary>
    /// Icon returns this inline SVG path markup for both Suspended and Paused. It is a plain string
    /// in the same form as the MudBlazor Material icon constants, so the chip renders it the same
    /// way they are rendered.
    /// </summary>
    private const string SuspendedIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14.5 14.2l2.9 1.7-.8 1.3L13 15v-5h1.5v4.2zM22 14c0 4.41-3.59 8-8 8-2.02 0-3.86-.76-5.27-2H4c-1.15 0-2-.85-2-2V9c0-1.12.89-1.96 2-2v-.5C4 4.01 6.01 2 8.5 2c2.34 0 4.24 1.79 4.46 4.08.34-.05.69-.08 1.04-.08 4.41 0 8 3.59 8 8zM6 7h5v-.74C10.88 4.99 9.8 4 8.5 4 7.12 4 6 5.12 6 6.5V7zm14 7c0-3.31-2.69-6-6-6s-6 2.69-6 6 2.69 6 6 6 6-2.69 6-6z\"/>";

    /// <summary>
    /// Markup for the NotAvailable icon. Error and Unknown have no icon of their own and fall
    /// through to HelpOutline. NotAvailable and Error also get Color.Default, because Color has no
    /// arm for them.
    /// </summary>
    private const string NotAvailableIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>";

    /// <summary>Kompakte Kennzeichnung mit Prozent, z.B. fuer den Chip.</summary>
    public static string ShortLabel(BitLockerState state, int percent) => state switch
    {
        BitLockerState.Protected    => "An",
        BitLockerState.Encrypting   => $"{percent} %",
        BitLockerState.Decrypting   => $"Entschl. {percent} %",
        BitLockerState.Suspended    => "Angehalten",
        BitLockerState.Paused       => "Pausiert",
        BitLockerState.Off          => "Aus",
        BitLockerState.NotAvailable => "n. v.",
        BitLockerState.Error        => "Fehler",
        _                           => "?"
    };

    /// <summary>Ausfuehrliche Kennzeichnung, z.B. als Tooltip.</summary>
    public static string LongLabel(BitLockerState state, int percent) => state switch
    {
        BitLockerState.Protected    => "Verschlüsselt und geschützt",
        BitLockerState.Encrypting   => $"Wird verschlüsselt ({percent} %)",
        BitLockerState.Decrypting   => $"Wird entschlüsselt ({percent} %)",
        BitLockerState.Suspended    => "Verschlüsselt, Schutz angehalten — der Schlüssel liegt offen auf der Festplatte",
        BitLockerState.Paused       => "Ver- bzw. Entschlüsselung angehalten",
        BitLockerState.Off          => "Nicht verschlüsselt",
        BitLockerState.NotAvailable => "BitLocker ist auf diesem PC nicht verfügbar",
        BitLockerState.Error        => "Stand konnte nicht gelesen werden",
        _                           => "Zustand unbekannt"
    };

    /// <summary>Farbe fuer den Chip.</summary>
    public static Color Color(BitLockerState state) => state switch
    {
        BitLockerState.Protected  => MudBlazor.Color.Success,
        BitLockerState.Encrypting => MudBlazor.Color.Info,
        BitLockerState.Off or BitLockerState.Decrypting
            or BitLockerState.Suspended or BitLockerState.Paused => MudBlazor.Color.Warning,
        _ => MudBlazor.Color.Default
    };

    /// <summary>Kleines Symbol zum Chip - eines pro Zustand, nicht nur Farbe.</summary>
    public static string Icon(BitLockerState state) => state switch
    {
        BitLockerState.Protected    => MudBlazor.Icons.Material.Filled.Lock,
        BitLockerState.Encrypting
            or BitLockerState.Decrypting => MudBlazor.Icons.Material.Filled.Sync,
        BitLockerState.Suspended
            or BitLockerState.Paused     => SuspendedIcon,
        BitLockerState.Off           => MudBlazor.Icons.Material.Filled.LockOpen,
        BitLockerState.NotAvailable  => NotAvailableIcon,
        _                            => MudBlazor.Icons.Material.Filled.HelpOutline
    };

    /// <summary>Zustand nur eines Laufwerks.</summary>
    public static BitLockerState VolumeState(BitLockerVolume volume) => volume.Conversion switch
    {
        BitLockerConversion.EncryptionInProgress => BitLockerState.Encrypting,
        BitLockerConversion.DecryptionInProgress => BitLockerState.Decrypting,
        BitLockerConversion.EncryptionPaused or BitLockerConversion.DecryptionPaused => BitLockerState.Paused,
        BitLockerConversion.FullyEncrypted
            => volume.Protection == BitLockerProtection.On ? BitLockerState.Protected : BitLockerState.Suspended,
        BitLockerConversion.FullyDecrypted => BitLockerState.Off,
        _ => BitLockerState.Unknown
    };
}
