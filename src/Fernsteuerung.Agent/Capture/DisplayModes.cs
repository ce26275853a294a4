using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// Anzeigemodi eines Bildschirms lesen und wechseln. Ein Wechsel gilt zunächst nur vorläufig (nicht in der
/// Registrierung): ohne <see cref="Keep"/> binnen <see cref="ConfirmTimeout"/> stellt ein Zeitgeber den
/// vorigen Modus wieder her – wie der Bestätigungsdialog von Windows.
/// </summary>
internal static class DisplayModes
{
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int DISP_CHANGE_SUCCESSFUL = 0, DISP_CHANGE_RESTART = 1, DISP_CHANGE_BADMODE = -2;
    private const uint CDS_UPDATEREGISTRY = 0x1, CDS_TEST = 0x2, CDS_NORESET = 0x10000000;
    private const int DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;

    private static readonly object Sync = new();
    private static Pending? _pending;

    public static TimeSpan ConfirmTimeout { get; } = TimeSpan.FromSeconds(15);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? deviceName, ref DEVMODE devMode, nint hwnd, uint flags, nint param);

    public static DisplayMode? Current(string device)
    {
        var mode = NewDevMode();
        return EnumDisplaySettings(Name(device), ENUM_CURRENT_SETTINGS, ref mode) ? ToMode(mode) : null;
    }

    /// <summary>Alle Auflösungen mit 32 bpp in der aktuellen Ausrichtung, je Größe und Bildrate einmal, größte zuerst.</summary>
    public static IReadOnlyList<DisplayMode> Available(string device)
    {
        var modes = new HashSet<DisplayMode>();
        var mode = NewDevMode();
        for (var i = 0; EnumDisplaySettings(Name(device), i, ref mode); i++)
        {
            if (mode.dmBitsPerPel == 32 && mode.dmDisplayFrequency > 1)
                modes.Add(ToMode(mode));
            mode = NewDevMode();
        }
        return modes.OrderByDescending(m => m.Width).ThenByDescending(m => m.Height).ThenByDescending(m => m.Hz).ToList();
    }

    /// <summary>
    /// Stellt den Modus vorläufig ein; null bei Erfolg, sonst der Fehlertext. Bleibt die Bestätigung aus,
    /// erhält <paramref name="onReverted"/> den Hinweis, dass zurückgestellt wurde.
    /// </summary>
    public static string? Apply(string device, DisplayMode mode, Action<string> onReverted)
    {
        lock (Sync)
        {
            var current = NewDevMode();
            if (!EnumDisplaySettings(Name(device), ENUM_CURRENT_SETTINGS, ref current))
                return "Windows meldet für diesen Bildschirm keinen Anzeigemodus.";

            var wanted = current;
            wanted.dmPelsWidth = mode.Width;
            wanted.dmPelsHeight = mode.Height;
            wanted.dmDisplayFrequency = mode.Hz;
            wanted.dmBitsPerPel = 32;
            wanted.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | DM_BITSPERPEL;

            var result = Change(Name(device), wanted, CDS_TEST);
            if (result == DISP_CHANGE_SUCCESSFUL)
                result = Change(Name(device), wanted, 0);
            if (result != DISP_CHANGE_SUCCESSFUL)
            {
                return result switch
                {
                    DISP_CHANGE_BADMODE => $"Der Bildschirm unterstützt {Describe(mode)} nicht.",
                    DISP_CHANGE_RESTART => $"Für {Describe(mode)} müsste Windows neu gestartet werden.",
                    _ => $"Windows konnte {Describe(mode)} nicht einstellen (Fehler {result}).",
                };
            }

            // Ein noch unbestätigter Wechsel desselben Bildschirms behält seinen Ausgangsmodus;
            // der eines anderen Bildschirms wird zurückgestellt.
            var previous = current;
            if (_pending is { } open)
            {
                open.Timer.Dispose();
                _pending = null;
                if (open.Device == Name(device))
                    previous = open.Previous;
                else
                    Restore(open);
            }

            var pending = new Pending(Name(device), previous, wanted, onReverted);
            pending.Timer = new Timer(_ => Expire(pending), null, ConfirmTimeout, Timeout.InfiniteTimeSpan);
            _pending = pending;
            return null;
        }
    }

    /// <summary>Behält den vorläufigen Modus dauerhaft; false, wenn nichts (mehr) zu bestätigen war.</summary>
    public static bool Keep()
    {
        lock (Sync)
        {
            if (_pending is not { } open)
                return false;
            open.Timer.Dispose();
            _pending = null;
            // Nur in die Registrierung schreiben – der Modus ist schon eingestellt.
            Change(open.Device, open.Applied, CDS_UPDATEREGISTRY | CDS_NORESET);
            return true;
        }
    }

    /// <summary>Stellt den Modus vor dem unbestätigten Wechsel wieder her; null, wenn es nichts zurückzustellen gab.</summary>
    public static string? Revert()
    {
        lock (Sync)
        {
            if (_pending is not { } open)
                return null;
            open.Timer.Dispose();
            _pending = null;
            return Restore(open) ?? $"Bildschirmauflösung zurückgestellt auf {Describe(ToMode(open.Previous))}.";
        }
    }

    private static void Expire(Pending pending)
    {
        string text;
        lock (Sync)
        {
            if (_pending != pending)
                return;
            _pending = null;
            pending.Timer.Dispose();
            text = Restore(pending)
                ?? $"Die neue Auflösung wurde nicht bestätigt – zurückgestellt auf {Describe(ToMode(pending.Previous))}.";
        }
        pending.OnReverted(text);
    }

    /// <summary>Stellt den Ausgangsmodus ein; null bei Erfolg, sonst der Fehlertext.</summary>
    private static string? Restore(Pending open)
    {
        var mode = Describe(ToMode(open.Previous));
        var result = Change(open.Device, open.Previous, 0);
        if (result != DISP_CHANGE_SUCCESSFUL)
        {
            Log.Warn($"Bildschirmauflösung ließ sich nicht auf {mode} zurückstellen (Fehler {result}).");
            return $"Zurückstellen auf {mode} fehlgeschlagen (Fehler {result}).";
        }
        Log.Info($"Bildschirmauflösung zurückgestellt auf {mode}.");
        return null;
    }

    private static int Change(string? device, DEVMODE mode, uint flags)
    {
        mode.dmDriverExtra = 0; // keine Treiberdaten hinter der Struktur
        return ChangeDisplaySettingsEx(device, ref mode, 0, flags, 0);
    }

    private static string? Name(string device) => device.Length == 0 ? null : device;

    private static string Describe(DisplayMode mode) => $"{mode.Width}×{mode.Height} ({mode.Hz} Hz)";

    private static DisplayMode ToMode(DEVMODE mode) => new(mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency);

    private static DEVMODE NewDevMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    private sealed class Pending(string? device, DEVMODE previous, DEVMODE applied, Action<string> onReverted)
    {
        public string? Device { get; } = device;
        public DEVMODE Previous { get; } = previous;
        public DEVMODE Applied { get; } = applied;
        public Action<string> OnReverted { get; } = onReverted;
        public Timer Timer { get; set; } = null!;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
