using System.Diagnostics;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Remote;

/// <summary>
/// Stand-in (Linux) für Bildschirm und Eingabe der Fernwartung, anstelle von GDI, SendInput und SendSAS
/// (<c>001_AlleNoAgent/src/Remote/RemoteScreen.cs</c>): das X-Display aus <c>DISPLAY</c> (etwa Xvfb), aufgenommen mit
/// ImageMagicks <c>import -window root</c> als JPEG, bedient mit <c>xdotool</c>. Die Windows-Scancodes werden in
/// X-Tastencodes (evdev) übersetzt, Strg+Alt+Entf als Tastenkombination gesendet. Es gibt nur einen Bildschirm und
/// keinen Desktopwechsel.
/// </summary>
internal sealed class RemoteScreen : IDisposable
{
    /// <summary>Erweiterte (E0-)Scancodes → evdev-Nummern; die übrigen Scancodes sind ihre evdev-Nummer. X-Tastencode = evdev + 8.</summary>
    private static readonly Dictionary<int, int> ExtendedKeys = new()
    {
        [0x1C] = 96, [0x1D] = 97, [0x35] = 98, [0x37] = 99, [0x38] = 100, [0x47] = 102, [0x48] = 103, [0x49] = 104, [0x4B] = 105,
        [0x4D] = 106, [0x4F] = 107, [0x50] = 108, [0x51] = 109, [0x52] = 110, [0x53] = 111, [0x5B] = 125, [0x5C] = 126, [0x5D] = 127,
    };

    public RemoteScreenInfo Refresh(int monitor)
    {
        string[] size = System.Text.Encoding.ASCII.GetString(Run("xdotool", "getdisplaygeometry")).Split(' ');
        return new RemoteScreenInfo { Width = int.Parse(size[0]), Height = int.Parse(size[1]), MonitorCount = 1, ActiveMonitor = 0 };
    }

    public byte[] CaptureJpeg(int quality) => Run("import", $"-window root -quality {quality} jpeg:-");

    public void Mouse(RemoteMouseInput input)
    {
        string args = $"mousemove {input.X} {input.Y}";
        int button = input.Button switch { 1 => 1, 2 => 3, 3 => 2, _ => 0 };
        if (button != 0)
        {
            args += $" {(input.Down ? "mousedown" : "mouseup")} {button}";
        }

        if (input.Wheel != 0)
        {
            args += $" click --repeat {Math.Max(1, Math.Abs(input.Wheel) / 120)} {(input.Wheel > 0 ? 4 : 5)}";
        }

        Run("xdotool", args);
    }

    public void Key(RemoteKeyInput input)
    {
        int evdev = input.Extended ? ExtendedKeys.GetValueOrDefault(input.ScanCode) : input.ScanCode;
        if (evdev == 0)
        {
            return;
        }

        // xdotool liest eine einstellige Zahl als Ziffer-Taste: Escape (Code 9) daher beim Namen.
        int code = evdev + 8;
        Run("xdotool", $"{(input.Down ? "keydown" : "keyup")} {(code == 9 ? "Escape" : code.ToString())}");
    }

    public void SecureAttention() => Run("xdotool", "key ctrl+alt+Delete");

    public void Dispose()
    {
    }

    private static byte[] Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        using var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        return output.ToArray();
    }
}
