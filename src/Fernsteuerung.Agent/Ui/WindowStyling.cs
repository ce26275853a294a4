using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Fernsteuerung.Agent.Ui;

/// <summary>Das gemeinsame Aussehen der Fenster: dunkler Hintergrund, dunkle Titelleiste, nach vorn holen.</summary>
internal static class WindowStyling
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    public static void Apply(Window window)
    {
        window.SetResourceReference(Window.BackgroundProperty, "WindowBrush");
        window.SetResourceReference(Window.ForegroundProperty, "TextBrush");
        window.SourceInitialized += (_, _) =>
        {
            var dark = 1;
            DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        };
    }

    /// <summary>Holt das Fenster vor alle anderen – auch wenn es aus dem Infobereich heraus geöffnet wurde.</summary>
    public static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        if (!window.IsVisible) window.Show();
        window.Activate();
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
        SetForegroundWindow(new WindowInteropHelper(window).Handle);
    }
}
