using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Das Symbol im Infobereich der Taskleiste. Direkt über Win32, damit neben der
/// WPF-Oberfläche kein zweites UI-Framework nötig ist.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    // Linksklick: Status, Rechtsklick: das übrige Menü.
    public event Action? LeftClick;
    public event Action? RightClick;

    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
    private const uint NIF_MESSAGE = 0x1, NIF_ICON = 0x2, NIF_TIP = 0x4, NIF_INFO = 0x10;
    private const uint NIIF_NONE = 0;
    private const int WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205;
    private const int WM_TRAY = 0x8101; // WM_APP + 0x101
    private const uint MSGFLT_ALLOW = 1;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private static readonly uint TaskbarCreated = RegisterWindowMessageW("TaskbarCreated");

    /// <summary>
    /// Field order and sizes must match the Win32 NOTIFYICONDATAW; cbSize from Marshal.SizeOf tells
    /// the shell which layout it gets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// 128 characters including the terminator, hence the cut to 127 in Update; likewise 64 and
        /// 256 with 63 and 255 in ShowBalloon.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll")]
    private static extern bool ChangeWindowMessageFilterEx(nint hwnd, uint message, uint action, nint changeInfo);

    private readonly HwndSource _window;
    private TrayIconImage? _image;
    private string _text = "Welrovan";
    private bool _added;
    private bool _disposed;

    public TrayIcon()
    {
        // Ein unsichtbares Fenster nimmt die Nachrichten des Symbols entgegen.
        _window = new HwndSource(new HwndSourceParameters("WelrovanTray")
        {
            Width = 0, Height = 0, WindowStyle = 0, ExtendedWindowStyle = WS_EX_TOOLWINDOW,
        });
        _window.AddHook(WndProc);
        // Ein Fenster mit erhöhten Rechten empfängt nachrichtlich nichts von
        // Nichterhöhten – sonst bliebe das Symbol des Dienstprozesses stumm, wenn
        // Explorer, im Ausgangszustand nicht erhöht, TaskbarCreated schickt.
        ChangeWindowMessageFilterEx(_window.Handle, TaskbarCreated, MSGFLT_ALLOW, 0);
        ChangeWindowMessageFilterEx(_window.Handle, WM_TRAY, MSGFLT_ALLOW, 0);
    }

    /// <summary>
    /// Setzt Symbol und Spitzhinweis. Beim ersten Mal wird das Symbol angelegt.
    /// </summary>
    public void Update(TrayIconImage image, string text)
    {
        // Update owns the image it receives, so it must release it even after Dispose.
        if (_disposed)
        {
            image.Dispose();
            return;
        }

        // The old icon is released only after the shell holds the new handle, so the shell is not
        // left with a destroyed icon.
        var old = _image;
        _image = image;
        _text = text.Length > 127 ? text[..127] : text; // Spitzhinweise sind größenbegrenzt

        var data = Data(flags: NIF_MESSAGE | NIF_ICON | NIF_TIP);
        if (!_added)
        {
            // If adding fails, _added stays false, so the next Update retries NIM_ADD, and
            // ShowBalloon and Hide do nothing.
            _added = Shell_NotifyIconW(NIM_ADD, ref data);
        }
        else if (!Shell_NotifyIconW(NIM_MODIFY, ref data))
        {
            // Das Symbol fehlt (etwa nach einem Neustart des Explorers) – neu anlegen.
            _added = Shell_NotifyIconW(NIM_ADD, ref data);
        }

        old?.Dispose();
    }

    /// <summary>Eine Sprechblase am Symbol.</summary>
    public void ShowBalloon(string title, string text)
    {
        if (!_added || _disposed) return;
        var data = Data(NIF_INFO);
        data.szInfoTitle = title.Length > 63 ? title[..63] : title;
        data.szInfo = text.Length > 255 ? text[..255] : text;
        data.dwInfoFlags = NIIF_NONE;
        Shell_NotifyIconW(NIM_MODIFY, ref data);
    }

    public void Hide()
    {
        if (!_added) return;
        var data = Data(0);
        Shell_NotifyIconW(NIM_DELETE, ref data);
        _added = false;
    }

    private NOTIFYICONDATAW Data(uint flags) => new()
    {
        cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _window.Handle,
        uID = 1,
        uFlags = flags,
        uCallbackMessage = WM_TRAY,
        hIcon = _image?.Handle ?? 0,
        szTip = _text,
        szInfo = "",
        szInfoTitle = "",
    };

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_TRAY)
        {
            // Without NIM_SETVERSION, the low word of lParam carries the mouse message.
            switch ((int)(lParam.ToInt64() & 0xFFFF))
            {
                case WM_LBUTTONUP: LeftClick?.Invoke(); break;
                case WM_RBUTTONUP: RightClick?.Invoke(); break;
            }
            handled = true;
        }
        else if (msg == TaskbarCreated && _image != null && !_disposed)
        {
            // Nach einem Neustart des Explorers muss es neu angelegt werden,
            // sonst läuft der Prozess scheinbar ohne Symbol weiter.
            _added = false;
            // A clone is needed because Update disposes the previous image, which here would be
            // the one it just installed.
            Update(_image.Clone(), _text);
        }
        return 0;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Hide runs before _disposed is set and before the window is destroyed, since the delete
        // call needs the window handle.
        Hide();
        _disposed = true;
        _window.RemoveHook(WndProc);
        _window.Dispose();
        _image?.Dispose();
        _image = null;
    }
}
