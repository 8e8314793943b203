using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Remote;

/// <summary>
/// Bildschirm und Eingabe der Fernwartung unter Windows: Aufnahme mit GDI als JPEG, Maus und Tastatur mit SendInput
/// (Scancodes), Strg+Alt+Entf mit SendSAS. Vor jeder Aufnahme folgt der Thread dem Eingabedesktop (Default ↔ Winlogon).
/// Alle Aufrufe kommen vom selben Thread (RemoteAssistClient).
/// </summary>
internal sealed class RemoteScreen : IDisposable
{
    private const int InputMouse = 0, InputKeyboard = 1;
    private const int MouseMove = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010,
        MiddleDown = 0x0020, MiddleUp = 0x0040, Wheel = 0x0800, VirtualDesk = 0x4000, Absolute = 0x8000;
    private const int KeyExtended = 0x0001, KeyUp = 0x0002, KeyScanCode = 0x0008;

    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private readonly DesktopSession _desktop = new();
    private Rectangle _bounds;

    public RemoteScreenInfo Refresh(int monitor)
    {
        if (DesktopSession.QueryInputDesktopName() is { } name && name != _desktop.Name)
        {
            // Gelingt das Umhängen nicht, bleibt der Thread am bisherigen Desktop.
            _desktop.AttachToInputDesktop(out _);
        }

        Screen[] screens = Screen.AllScreens;
        Screen screen = monitor >= 0 && monitor < screens.Length ? screens[monitor] : Screen.PrimaryScreen ?? screens[0];
        _bounds = screen.Bounds;
        return new RemoteScreenInfo
        {
            Width = _bounds.Width,
            Height = _bounds.Height,
            MonitorCount = screens.Length,
            ActiveMonitor = Array.IndexOf(screens, screen),
            DesktopName = _desktop.Name,
        };
    }

    public byte[] CaptureJpeg(int quality)
    {
        using var bitmap = new Bitmap(_bounds.Width, _bounds.Height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(_bounds.Location, Point.Empty, _bounds.Size);
        }

        using var stream = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
        bitmap.Save(stream, JpegCodec, parameters);
        return stream.ToArray();
    }

    public void Mouse(RemoteMouseInput input)
    {
        // Absolute Koordinaten über den ganzen virtuellen Bildschirm, 0..65535.
        Rectangle all = SystemInformation.VirtualScreen;
        int flags = MouseMove | Absolute | VirtualDesk | input.Button switch
        {
            1 => input.Down ? LeftDown : LeftUp,
            2 => input.Down ? RightDown : RightUp,
            3 => input.Down ? MiddleDown : MiddleUp,
            _ => 0,
        } | (input.Wheel != 0 ? Wheel : 0);
        Send(new Input
        {
            Type = InputMouse,
            Data = new InputData
            {
                Mouse = new MouseInput
                {
                    Dx = (_bounds.Left + input.X - all.Left) * 65535 / Math.Max(1, all.Width - 1),
                    Dy = (_bounds.Top + input.Y - all.Top) * 65535 / Math.Max(1, all.Height - 1),
                    MouseData = input.Wheel,
                    Flags = flags,
                },
            },
        });
    }

    public void Key(RemoteKeyInput input) => Send(new Input
    {
        Type = InputKeyboard,
        Data = new InputData
        {
            Keyboard = new KeyboardInput
            {
                ScanCode = (ushort)input.ScanCode,
                Flags = KeyScanCode | (input.Extended ? KeyExtended : 0) | (input.Down ? 0 : KeyUp),
            },
        },
    });

    /// <summary>Strg+Alt+Entf lässt sich nicht per SendInput auslösen; SendSAS geht aus dem Dienst (Richtlinie „Software-SAS").</summary>
    public void SecureAttention() => SendSAS(false);

    public void Dispose() => _desktop.Dispose();

    private static void Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>());

    /// <summary>INPUT: Typ, dann die Union; deren Ausrichtung (Zeigergröße) ergibt den richtigen Abstand auf x86 und x64.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public int Type;
        public InputData Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx, Dy, MouseData, Flags, Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey, ScanCode;
        public int Flags, Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);
}
