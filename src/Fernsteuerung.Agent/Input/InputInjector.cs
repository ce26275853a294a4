using System.Runtime.InteropServices;
using Fernsteuerung.Agent.Capture;

namespace Fernsteuerung.Agent.Input;

/// <summary>
/// Maus- und Tastatureingaben des Controllers über SendInput. Die Maus wird absolut über den
/// ganzen virtuellen Bildschirm gesetzt, Tasten gehen als Scancodes (<see cref="KeyMap"/>),
/// Text als Unicode-Zeichen. Was hier gedrückt ist, lässt <see cref="ReleaseAll"/> wieder los.
/// Alle Aufrufe kommen aus einem Thread (dem Eingabe-Worker der Sitzung).
/// </summary>
internal sealed class InputInjector
{
    private const uint INPUT_MOUSE = 0;
    private const uint INPUT_KEYBOARD = 1;

    private const uint MOUSEEVENTF_MOVE = 0x0001;
    private const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    private const uint MOUSEEVENTF_LEFTUP = 0x0004;
    private const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    private const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    private const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    private const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
    private const uint MOUSEEVENTF_XDOWN = 0x0080;
    private const uint MOUSEEVENTF_XUP = 0x0100;
    private const uint MOUSEEVENTF_WHEEL = 0x0800;
    private const uint MOUSEEVENTF_HWHEEL = 0x1000;
    private const uint MOUSEEVENTF_VIRTUALDESK = 0x4000;
    private const uint MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const uint XBUTTON1 = 1;
    private const uint XBUTTON2 = 2;

    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const uint KEYEVENTF_SCANCODE = 0x0008;

    private const ushort VK_TAB = 0x09;
    private const ushort VK_RETURN = 0x0D;
    private const ushort VK_PAUSE = 0x13;

    private const int SM_XVIRTUALSCREEN = 76;
    private const int SM_YVIRTUALSCREEN = 77;
    private const int SM_CXVIRTUALSCREEN = 78;
    private const int SM_CYVIRTUALSCREEN = 79;

    // Gedrückte Tasten (Code → Definition) und Maustasten (0..4), in der Reihenfolge des Drückens
    private readonly List<(string Code, KeyDef Key)> _heldKeys = new();
    private readonly HashSet<int> _heldButtons = new();
    private int _failures;
    private int _lastError;

    /// <summary>Wie oft Windows Eingaben abgelehnt hat (z. B. UAC-Abfrage, Sperrbildschirm).</summary>
    public int Failures => Volatile.Read(ref _failures);

    /// <summary>Win32-Fehlercode der letzten Ablehnung.</summary>
    public int LastError => Volatile.Read(ref _lastError);

    /// <summary>Mauszeiger auf (x, y), normiert 0..1 über den Bildschirm <paramref name="monitor"/>.</summary>
    public void MouseMove(MonitorDesc monitor, double x, double y) =>
        Send([MouseAt(monitor, x, y, 0, 0)]);

    /// <summary>
    /// Maustaste an (x, y) drücken oder loslassen; <paramref name="button"/> wie <c>MouseEvent.button</c>:
    /// 0 links, 1 Mitte, 2 rechts, 3 zurück, 4 vor.
    /// </summary>
    public void MouseButton(MonitorDesc monitor, double x, double y, int button, bool down)
    {
        var (flags, data) = ButtonFlags(button, down);
        if (flags == 0) return;
        if (down) _heldButtons.Add(button);
        else _heldButtons.Remove(button);
        Send([MouseAt(monitor, x, y, flags, data)]);
    }

    /// <summary>
    /// Mausrad in Windows-Einheiten (120 = eine Raste), wie die Browser-Seite sie schickt:
    /// positiv = nach oben bzw. rechts.
    /// </summary>
    public void Wheel(int deltaY, int deltaX)
    {
        var inputs = new List<INPUT>(2);
        if (deltaY != 0) inputs.Add(Mouse(0, 0, MOUSEEVENTF_WHEEL, unchecked((uint)deltaY)));
        if (deltaX != 0) inputs.Add(Mouse(0, 0, MOUSEEVENTF_HWHEEL, unchecked((uint)deltaX)));
        if (inputs.Count > 0) Send([.. inputs]);
    }

    /// <summary>Eine Taste (<c>KeyboardEvent.code</c>) drücken oder loslassen; unbekannte Codes zählen nicht.</summary>
    public void Key(string code, bool down)
    {
        if (!KeyMap.ByCode.TryGetValue(code, out var key)) return;
        var held = _heldKeys.FindIndex(k => k.Code == code);
        if (down && held < 0) _heldKeys.Add((code, key));
        else if (!down && held >= 0) _heldKeys.RemoveAt(held);
        Send([KeyInput(key, down)]);
    }

    /// <summary>Tastenkombination: alle Tasten der Reihe nach drücken, dann rückwärts loslassen.</summary>
    public void Combo(IReadOnlyList<string> codes)
    {
        var inputs = ComboInputs(codes);
        if (inputs.Length > 0) Send(inputs);
    }

    /// <summary>Text Zeichen für Zeichen eintippen (Unicode, unabhängig vom Tastaturlayout).</summary>
    public void TypeText(string text, CancellationToken ct)
    {
        for (var i = 0; i < text.Length && !ct.IsCancellationRequested; i++)
        {
            var c = text[i];
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') continue;
            // Zeilenumbruch und Tabulator als echte Tasten – als Zeichen kommen sie in vielen Programmen nicht an
            INPUT[] inputs = c is '\r' or '\n' ? VirtualKey(VK_RETURN)
                : c == '\t' ? VirtualKey(VK_TAB)
                : [Keyboard(0, c, KEYEVENTF_UNICODE), Keyboard(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP)];
            Send(inputs);
            if (i % 64 == 63) Thread.Sleep(5); // lange Texte nicht schneller liefern, als Programme lesen
        }
    }

    /// <summary>Alles loslassen, was dieser Injektor gedrückt hält (Tasten und Maustasten).</summary>
    public void ReleaseAll()
    {
        var inputs = new List<INPUT>();
        for (var i = _heldKeys.Count - 1; i >= 0; i--)
            inputs.Add(KeyInput(_heldKeys[i].Key, false));
        foreach (var button in _heldButtons)
        {
            var (flags, data) = ButtonFlags(button, false);
            inputs.Add(Mouse(0, 0, flags, data));
        }
        _heldKeys.Clear();
        _heldButtons.Clear();
        if (inputs.Count > 0) Send([.. inputs]);
    }

    /// <summary>Eingaben einer Kombination: bekannte Codes in Reihenfolge drücken, rückwärts loslassen.</summary>
    internal static INPUT[] ComboInputs(IReadOnlyList<string> codes)
    {
        var keys = codes.Where(KeyMap.ByCode.ContainsKey).Select(c => KeyMap.ByCode[c]).ToList();
        var inputs = new INPUT[keys.Count * 2];
        for (var i = 0; i < keys.Count; i++)
        {
            inputs[i] = KeyInput(keys[i], true);
            inputs[inputs.Length - 1 - i] = KeyInput(keys[i], false);
        }
        return inputs;
    }

    /// <summary>
    /// Tastendruck aus der Tabelle: als Scancode (mit Erweiterungs-Kennzeichen), sonst als virtuelle
    /// Taste – diese sind bis auf Pause erweiterte Tasten (E0-Präfix).
    /// </summary>
    internal static INPUT KeyInput(KeyDef key, bool down)
    {
        var up = down ? 0 : KEYEVENTF_KEYUP;
        if (key.ScanCode != 0)
            return Keyboard(0, key.ScanCode, KEYEVENTF_SCANCODE | (key.Extended ? KEYEVENTF_EXTENDEDKEY : 0) | up);
        return Keyboard(key.VirtualKey, 0, (key.VirtualKey != VK_PAUSE ? KEYEVENTF_EXTENDEDKEY : 0) | up);
    }

    private static INPUT[] VirtualKey(ushort vk) => [Keyboard(vk, 0, 0), Keyboard(vk, 0, KEYEVENTF_KEYUP)];

    private static (uint Flags, uint Data) ButtonFlags(int button, bool down) => button switch
    {
        0 => (down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP, 0),
        1 => (down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP, 0),
        2 => (down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP, 0),
        3 => (down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP, XBUTTON1),
        4 => (down ? MOUSEEVENTF_XDOWN : MOUSEEVENTF_XUP, XBUTTON2),
        _ => (0, 0),
    };

    /// <summary>
    /// Absolute Mausposition: Bildpunkt auf dem Monitor, umgerechnet auf 0..65535 über den virtuellen
    /// Bildschirm (Mitte des Bildpunkts, damit Windows genau diesen trifft).
    /// </summary>
    private static INPUT MouseAt(MonitorDesc monitor, double x, double y, uint flags, uint data)
    {
        var px = monitor.X + (int)Math.Round(Math.Clamp(x, 0, 1) * Math.Max(0, monitor.Width - 1));
        var py = monitor.Y + (int)Math.Round(Math.Clamp(y, 0, 1) * Math.Max(0, monitor.Height - 1));
        var vx = GetSystemMetrics(SM_XVIRTUALSCREEN);
        var vy = GetSystemMetrics(SM_YVIRTUALSCREEN);
        var vw = Math.Max(1, GetSystemMetrics(SM_CXVIRTUALSCREEN));
        var vh = Math.Max(1, GetSystemMetrics(SM_CYVIRTUALSCREEN));
        var nx = (int)Math.Clamp((2L * (px - vx) + 1) * 65536 / (2L * vw), 0, 65535);
        var ny = (int)Math.Clamp((2L * (py - vy) + 1) * 65536 / (2L * vh), 0, 65535);
        return Mouse(nx, ny, MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK | flags, data);
    }

    private static INPUT Mouse(int dx, int dy, uint flags, uint data) => new()
    {
        type = INPUT_MOUSE,
        u = new INPUTUNION { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } },
    };

    private static INPUT Keyboard(ushort vk, ushort scan, uint flags) => new()
    {
        type = INPUT_KEYBOARD,
        u = new INPUTUNION { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } },
    };

    private void Send(INPUT[] inputs)
    {
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        if (sent == inputs.Length) return;
        Volatile.Write(ref _lastError, Marshal.GetLastWin32Error());
        Interlocked.Increment(ref _failures);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, [In] INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    // INPUT: type, dann die Union – sequentiell, damit sie auf 64 Bit an 8 Byte ausgerichtet ist (40 Byte)
    [StructLayout(LayoutKind.Sequential)]
    internal struct INPUT
    {
        public uint type;
        public INPUTUNION u;
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }
}
