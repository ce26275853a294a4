using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>Form des aktuellen Mauszeigers als CSS-Zeigername für den Browser.</summary>
internal static class CursorShape
{
    private const int CURSOR_SHOWING = 0x1;

    // IDC_*-Standardzeiger und ihre CSS-Namen
    private static readonly (int Id, string Name)[] Known =
    [
        (32512, "default"),     // IDC_ARROW
        (32513, "text"),        // IDC_IBEAM
        (32514, "wait"),        // IDC_WAIT
        (32515, "crosshair"),   // IDC_CROSS
        (32642, "nwse-resize"), // IDC_SIZENWSE
        (32643, "nesw-resize"), // IDC_SIZENESW
        (32644, "ew-resize"),   // IDC_SIZEWE
        (32645, "ns-resize"),   // IDC_SIZENS
        (32646, "move"),        // IDC_SIZEALL
        (32648, "not-allowed"), // IDC_NO
        (32649, "pointer"),     // IDC_HAND
        (32650, "progress"),    // IDC_APPSTARTING
        (32651, "help"),        // IDC_HELP
    ];

    [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] private static extern nint LoadCursor(nint instance, nint cursorName);

    /// <summary>CSS-Name des sichtbaren Systemzeigers; „default“ für eigene, unbekannte oder verborgene Zeiger.</summary>
    public static string Current()
    {
        var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (!GetCursorInfo(ref info) || (info.flags & CURSOR_SHOWING) == 0 || info.hCursor == 0)
            return "default";
        // Die Standardzeiger sind geteilte Handles; nach einem Wechsel des Zeigerschemas können sie sich ändern.
        foreach (var (id, name) in Known)
        {
            if (LoadCursor(0, id) == info.hCursor)
                return name;
        }
        return "default";
    }

    private struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public nint hCursor;
        public int x, y;
    }
}
