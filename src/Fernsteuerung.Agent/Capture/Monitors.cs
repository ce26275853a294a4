/*
 * Asks Windows for every display monitor and keeps its full rectangle, its primary flag and its
 * device name. The primary monitor comes first, then the rest from left to right and top to
 * bottom. Index 0 is added for the combined area from system metrics and carries the primary's
 * device name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fernsteuerung.Agent.Native;

namespace Fernsteuerung.Agent.Capture;

internal static class Monitors
{
    public static List<MonitorDesc> Enumerate()
    {
        var found = new List<(Win32.RECT Rect, bool Primary, string Device)>();
        Win32.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr hdc, ref Win32.RECT rect, IntPtr data) =>
        {
            var info = new Win32.MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<Win32.MONITORINFOEX>(), szDevice = "" };
            if (Win32.GetMonitorInfo(monitor, ref info))
            {
                // rcMonitor ist die ganze Fläche des Bildschirms, nicht nur der
                // Arbeitsbereich ohne Taskleiste.
                found.Add((info.rcMonitor, (info.dwFlags & 1) != 0, info.szDevice ?? ""));
            }
            // Returning true lets the enumeration go on to the next monitor.
            return true;
        }, IntPtr.Zero);

        // Example: a primary at (0,0) and others at (-1920,0) and (1920,0) become indexes 1, 2 and
        // 3.
        found.Sort((a, b) => a.Primary != b.Primary ? (a.Primary ? -1 : 1) : (a.Rect.Left != b.Rect.Left ? a.Rect.Left.CompareTo(b.Rect.Left) : a.Rect.Top.CompareTo(b.Rect.Top)));

        // Without a primary, FirstOrDefault gives a default tuple with a null Device, so the empty
        // string is used.
        var result = new List<MonitorDesc>
        {
            new(0, "Alle Bildschirme", Win32.GetSystemMetrics(76), Win32.GetSystemMetrics(77), Win32.GetSystemMetrics(78), Win32.GetSystemMetrics(79), false, found.FirstOrDefault(f => f.Primary).Device ?? "")
        };
        for (int i = 0; i < found.Count; i++)
        {
            var (r, primary, device) = found[i];
            result.Add(new MonitorDesc(i + 1, primary ? $"Bildschirm {i + 1} (Haupt)" : $"Bildschirm {i + 1}", r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, primary, device));
        }
        return result;
    }

    /// <summary>
    /// Falls back to 0, the combined area.
    /// </summary>
    public static int DefaultIndex(IReadOnlyList<MonitorDesc> monitors) => monitors.FirstOrDefault(m => m.Primary)?.Index ?? 0;
}
