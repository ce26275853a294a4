using System;
using System.Runtime.InteropServices;
using Fernsteuerung.Agent.Native;

namespace Fernsteuerung.Agent.Capture;

internal sealed class ScreenCapturer : IDisposable
{
    // Der Systempfeil, einmal geladen: Ersatz, wenn GetCursorInfo keinen sichtbaren
    // Zeiger meldet.
    private static readonly IntPtr ArrowCursor = Win32.LoadCursor(IntPtr.Zero, 32512); // IDC_ARROW

    private IntPtr _screenDc;
    private IntPtr _memDc;
    private IntPtr _dib;
    private IntPtr _oldObject;
    private DxgiDuplicator? _dxgi;
    private (int X, int Y, int Width, int Height) _dxgiArea;
    private long _dxgiRetryAt;
    private const int CursorArea = 128;
    private (int X, int Y, int Width, int Height)? _cursorDirty;
    // Zuletzt auf die Grafikkarte geladener Zeigerbereich: er wird beim nächsten Bild
    // mit übertragen, damit der alte Zeiger dort verschwindet.
    private (int X, int Y, int Width, int Height)? _cursorUploaded;
    private bool _gpuFailed;

    public ScreenCapturer()
    {
    }

    public int Width
    {
        get;
        private set;
    }

    public int Height
    {
        get;
        private set;
    }

    public IntPtr Pixels
    {
        get;
        private set;
    }

    public bool UseCaptureBlt { get; set; } = true;

    // Lädt die geänderten Bildpunkte auf die Grafikkarte und rechnet dort nach NV12 um.
    // Schlägt das fehl, bleibt es danach beim Umrechnen auf dem Prozessor.
    public GpuInput GpuNv12(int width, int height)
    {
        var spiegel = _dxgi?.Gpu;
        if (spiegel == null || _gpuFailed || spiegel.Width != Width || spiegel.Height != Height || Pixels == IntPtr.Zero)
        {
            return GpuInput.None;
        }
        try
        {
            // Kam das Bild über GDI, wird es ganz übertragen; bei DXGI liegt es schon auf
            // der Grafikkarte, dann nur der Bereich um den gezeichneten Zeiger.
            if (Backend != "DXGI")
            {
                spiegel.UpdateRegion(0, 0, Width, Height, Pixels, Width * 4);
            }
            else if (Union(_cursorDirty, _cursorUploaded) is { } vereinigt)
            {
                spiegel.UpdateRegion(vereinigt.X, vereinigt.Y, vereinigt.Width, vereinigt.Height, Pixels, Width * 4);
            }
            _cursorUploaded = _cursorDirty ?? _cursorUploaded;
            _cursorDirty = null;
            return new GpuInput(spiegel.ToNv12(width, height), spiegel.DeviceManager, spiegel.Generation);
        }
        catch (Exception ex)
        {
            _gpuFailed = true;
            Log.Warn("Umrechnung auf der Grafikkarte fehlgeschlagen (" + ex.Message + ") – der Prozessor rechnet um.");
            return GpuInput.None;
        }
    }

    // Fehlercode vom letzten Versuch, die DXGI-Spiegelung anzulegen.
    public int DxgiError
    {
        get;
        private set;
    }

    public bool DxgiReady => _dxgi != null;

    // DXGI-Spiegelung (Vorgabe); ist sie aus oder liefert kein Bild, kopiert GDI.
    public bool UseDxgi
    {
        get;
        set;
    } = true;

    // "DXGI" oder "GDI" — was den Bildpunkten den Ausschlag gab.
    public string Backend
    {
        get;
        private set;
    } = "–";

    public unsafe bool Capture(int x, int y, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }
        if (_screenDc == IntPtr.Zero)
        {
            _screenDc = Win32.GetDC(IntPtr.Zero);
            if (_screenDc == IntPtr.Zero)
            {
                return false;
            }
        }
        if (_memDc == IntPtr.Zero)
        {
            _memDc = Win32.CreateCompatibleDC(_screenDc);
            if (_memDc == IntPtr.Zero)
            {
                return false;
            }
        }
        if (_dib == IntPtr.Zero || width != Width || height != Height)
        {
            if (!AllocateBitmap(width, height))
            {
                return false;
            }
        }

        if (UseDxgi && CaptureDxgi(x, y, width, height))
        {
            Backend = "DXGI";
            return true;
        }
        Backend = "GDI";

        // CAPTUREBLT nimmt geschichtete Fenster mit auf; abschaltbar über UseCaptureBlt.
        uint rop = (uint)(UseCaptureBlt ? 0x00CC0020 | 0x40000000 : 0x00CC0020); // SRCCOPY, CAPTUREBLT
        bool ok = Win32.BitBlt(_memDc, 0, 0, width, height, _screenDc, x, y, rop);
        Win32.GdiFlush();
        if (!ok)
        {
            Reset(); // DC kann nach Desktop-Wechsel/UAC ungültig werden
        }

        return ok;
    }

    private bool CaptureDxgi(int x, int y, int width, int height)
    {
        // Ein anderer Ausschnitt (anderer Bildschirm, geänderte Anordnung) braucht eine
        // neue Spiegelung.
        if (_dxgi is { } d)
        {
            var (ax, ay, aw, ah) = _dxgiArea;
            if (ax != x || ay != y || aw != width || ah != height)
            {
                d.Dispose();
                _dxgi = null;
            }
        }
        if (_dxgi == null)
        {
            if (Environment.TickCount64 < _dxgiRetryAt)
            {
                return false;
            }
            _dxgi = DxgiDuplicator.TryCreate(x, y, width, height, out int err);
            DxgiError = err;
            _dxgiArea = (x, y, width, height);
            if (_dxgi == null)
            {
                _dxgiRetryAt = Environment.TickCount64 + 5000; // nach ein paar Sekunden erneut versuchen
                return false;
            }
        }
        switch (_dxgi.Capture(Pixels, Width * 4))
        {
            case DxgiDuplicator.Result.Ok:
                return true;
            case DxgiDuplicator.Result.NoFrameYet:
                // Kein neues Bild: GDI kopiert stattdessen.
                return false;
            default:
                _dxgi.Dispose();
                _dxgi = null;
                _dxgiRetryAt = Environment.TickCount64 + 1000;
                return false;
        }
    }

    // Zeichnet den Mauszeiger (inkl. Cursor-Form: Hand, Text-Mauszeiger) ins Bild und
    // merkt sich die Fläche um ihn für das Hochladen auf die Grafikkarte.
    public void DrawCursor(int originX, int originY)
    {
        if (_memDc == IntPtr.Zero || _dib == IntPtr.Zero)
        {
            return;
        }
        var ci = new Win32.CURSORINFO { cbSize = Marshal.SizeOf<Win32.CURSORINFO>() };
        if (!Win32.GetCursorInfo(ref ci))
        {
            return;
        }
        bool sichtbar = (ci.flags & Win32.CURSOR_SHOWING) != 0 && ci.hCursor != IntPtr.Zero;
        var cursor = sichtbar ? ci.hCursor : ArrowCursor;
        if (cursor == IntPtr.Zero)
        {
            return;
        }
        int hotX = 0, hotY = 0;
        if (Win32.GetIconInfo(cursor, out var ii))
        {
            hotX = ii.xHotspot;
            hotY = ii.yHotspot;
            if (ii.hbmMask != IntPtr.Zero)
            {
                Win32.DeleteObject(ii.hbmMask);
            }
            if (ii.hbmColor != IntPtr.Zero)
            {
                Win32.DeleteObject(ii.hbmColor);
            }
        }
        int x = ci.ptScreenPos.X - originX - hotX;
        int y = ci.ptScreenPos.Y - originY - hotY;
        if (x < -CursorArea || y < -CursorArea || x > Width || y > Height)
        {
            return;
        }
        Win32.DrawIconEx(_memDc, x, y, cursor, 0, 0, 0, IntPtr.Zero, 3); // DI_NORMAL
        Win32.GdiFlush();
        _cursorDirty = Union(_cursorDirty, (x, y, CursorArea, CursorArea));
    }

    // Umschließendes Rechteck zweier Bereiche; fehlt einer, gilt der andere.
    private static (int X, int Y, int Width, int Height)? Union(
        (int X, int Y, int Width, int Height)? a, (int X, int Y, int Width, int Height)? b)
    {
        if (a is not { } ra)
        {
            return b;
        }
        if (b is not { } rb)
        {
            return a;
        }
        var (ax, ay, aw, ah) = ra;
        var (bx, by, bw, bh) = rb;
        int x = Math.Min(ax, bx), y = Math.Min(ay, by);
        return (x, y, Math.Max(ax + aw, bx + bw) - x, Math.Max(ay + ah, by + bh) - y);
    }

    private bool AllocateBitmap(int width, int height)
    {
        FreeBitmap();
        var header = new Win32.BITMAPINFOHEADER
        {
            biSize = 40,
            biWidth = width,
            biHeight = -height, // top-down
            biPlanes = 1,
            biBitCount = 32,
            biCompression = 0 // BI_RGB
        };
        _dib = Win32.CreateDIBSection(_screenDc, ref header, 0, out IntPtr bits, IntPtr.Zero, 0);
        if (_dib == IntPtr.Zero)
        {
            return false;
        }
        _oldObject = Win32.SelectObject(_memDc, _dib);
        Pixels = bits;
        Width = width;
        Height = height;
        return true;
    }

    private void FreeBitmap()
    {
        if (_dib == IntPtr.Zero)
        {
            return;
        }
        Win32.SelectObject(_memDc, _oldObject);
        Win32.DeleteObject(_dib);
        _dib = IntPtr.Zero;
        Pixels = IntPtr.Zero;
        Width = Height = 0;
    }

    public void OnDesktopChanged()
    {
        // Die Spiegelung gehört zu einem Desktop; nach einem Wechsel (UAC, Sperrbildschirm)
        // wird alles neu angelegt.
        _dxgi?.Dispose();
        _dxgi = null;
        _dxgiRetryAt = 0;
        _cursorDirty = _cursorUploaded = null;
        _gpuFailed = false;
        Reset();
    }

    private void Reset()
    {
        FreeBitmap();
        if (_memDc != IntPtr.Zero)
        {
            Win32.DeleteDC(_memDc);
            _memDc = IntPtr.Zero;
        }
        if (_screenDc != IntPtr.Zero)
        {
            Win32.ReleaseDC(IntPtr.Zero, _screenDc);
            _screenDc = IntPtr.Zero;
        }
    }

    public void Dispose()
    {
        _dxgi?.Dispose();
        _dxgi = null;
        Reset();
    }
}
