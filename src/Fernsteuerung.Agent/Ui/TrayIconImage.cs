/*
 * Builds a native icon handle from the embedded app.ico, sized to the system small-icon width,
 * with an optional coloured dot ringed in dark blue at the bottom right. Create picks a decoded
 * frame and draws it, plus the dot, with WPF into a 32-bit BGRA buffer. ToIcon then wraps that
 * buffer in a DIB section and a mask and passes both to CreateIconIndirect. Each instance owns its
 * handle: Dispose destroys it once and zeroes it, and Clone gives an independent copy through
 * CopyIcon that needs its own disposal.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fernsteuerung.Agent.Ui;

/// <summary>
/// Das Programmsymbol mit einem farbigen Punkt unten rechts – der Zustand von außen.
/// </summary>
internal sealed class TrayIconImage : IDisposable
{
    private TrayIconImage(IntPtr handle)
    {
        Handle = handle;
    }

    /// <summary>
    /// Zero after Dispose, which makes later Dispose calls no-ops.
    /// </summary>
    public IntPtr Handle { get; private set; }

    public TrayIconImage Clone() => new(CopyIcon(Handle));

    /// <summary>Eine Zustandsfarbe für den Punkt unten rechts; ohne sie das reine Symbol.</summary>
    public static TrayIconImage Create(Color? dot)
    {
        // Never below 16 px. If the system reports 24, the icon is drawn at 24x24.
        var size = Math.Max(16, GetSystemMetrics(SM_CXSMICON));

        var frames = Frames.Value;

        // Takes the smallest frame that is at least as wide as the target, so it is scaled down.
        // If none is wide enough, it upscales the widest. With frames of 16, 32 and 48 px and a
        // size of 24, the 32-px frame is used.
        var frame = frames.Where(f => f.PixelWidth >= size)
            .OrderBy(f => f.PixelWidth).FirstOrDefault()
            ?? frames.OrderByDescending(f => f.PixelWidth).First();

        const int dotDiameter = 9;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(frame, new Rect(0, 0, size, size));
            if (dot is { } color)
            {
                // The diameter is 9/16 of the icon, using integer division, with a minimum of 6.
                // For size 16, d = 9 and x = 16 - 9 + 4 = 11. The radius of 4 spans 7..15, so the
                // dot sits on the bottom-right edge. For size 24, d = 216/16 = 13.
                double d = Math.Max(6, size * dotDiameter / 16);
                var x = size - d + (d - 1) / 2;
                var center = new Point(x, x);
                dc.DrawEllipse(new SolidColorBrush(color),
                    new Pen(new SolidColorBrush(Ring), Math.Max(1, size / 12.0)), center, (d - 1) / 2, (d - 1) / 2);
            }
        }

        // At 96 dpi, one unit equals one pixel. The premultiplied Pbgra32 render is converted to
        // straight Bgra32 before the pixels are copied with a stride of size*4.
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var converted = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[size * size * 4];
        converted.CopyPixels(pixels, size * 4, 0);

        return new TrayIconImage(ToIcon(pixels, size));
    }

    private static readonly Color Ring = Color.FromRgb(0x01, 0x12, 0x2A);

    /// <summary>
    /// Decoded once on first use. OnLoad caches the frames, so the resource stream can be disposed
    /// right away.
    /// </summary>
    private static readonly Lazy<BitmapFrame[]> Frames = new(() =>
    {
        using var stream = typeof(TrayIconImage).Assembly.GetManifestResourceStream("app.ico")!;
        return new IconBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
            .Frames.ToArray();
    });

    private static IntPtr ToIcon(byte[] pixels, int size)
    {
        var header = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = size,
            biHeight = -size, // von oben
            biPlanes = 1,
            biBitCount = 32,
        };
        // CreateDIBSection returns a pointer to the bitmap's memory, and the BGRA pixels are
        // copied straight into it. Usage 0 means RGB colours.
        var color = CreateDIBSection(IntPtr.Zero, ref header, 0, out var bits, IntPtr.Zero, 0);
        Marshal.Copy(pixels, 0, bits, pixels.Length);
        // The monochrome mask's rows are padded to 16 bits: ((size+15)/16)*2 bytes per row. For
        // size 16, that is 2 bytes per row and 32 in total. The mask is zero-filled, so
        // transparency comes from the colour bitmap's alpha.
        var mask = CreateBitmap(size, size, 1, 1, new byte[((size + 15) / 16) * 2 * size]);

        try
        {
            var icon = new ICONINFO { fIcon = true, hbmMask = mask, hbmColor = color };
            return CreateIconIndirect(ref icon);
        }
        finally
        {
            DeleteObject(mask);
            DeleteObject(color);
        }
    }

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        DestroyIcon(Handle);
        Handle = IntPtr.Zero;
    }

    private const int SM_CXSMICON = 49;

    [DllImport("user32.dll")]
    private static extern IntPtr CreateIconIndirect(ref ICONINFO info);
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
    [DllImport("user32.dll")]
    private static extern IntPtr CopyIcon(IntPtr icon);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER info,
        uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitCount, byte[] bits);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    /// <summary>
    /// The field order and types follow the Win32 structures, because they are passed by reference
    /// to the native calls.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    private struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }
}
