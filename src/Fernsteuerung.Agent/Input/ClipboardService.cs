using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fernsteuerung.Agent.Native;

namespace Fernsteuerung.Agent.Input;

/// <summary>
/// Die Windows-Zwischenablage: Text, Bilder (PNG, sonst DIB) und kopierte Dateien. Alle Zugriffe
/// laufen nacheinander auf einem eigenen STA-Thread mit Nachrichtenschleife und einem
/// Nur-Nachrichten-Fenster als Besitzer; ist die Zwischenablage belegt, wird kurz wiederholt.
/// </summary>
internal static class ClipboardService
{
    private const uint CF_DIB = 8;
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;
    private const uint CF_DIBV5 = 17;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const string IdListFormatName = "Shell IDList Array";
    private static readonly nint HWND_MESSAGE = -3;

    private static readonly Lock Sync = new();
    private static Dispatcher? _dispatcher;
    private static nint _window;

    /// <summary>Zählt jede Änderung der Zwischenablage hoch (auch durch andere Programme).</summary>
    public static uint SequenceNumber() => GetClipboardSequenceNumber();

    /// <summary>Text der Zwischenablage, leer wenn keiner darin liegt.</summary>
    public static Task<string> GetTextAsync() =>
        RunAsync(() => WithClipboard(() => ReadText() ?? ""));

    public static Task SetTextAsync(string text) => RunAsync(() => WithClipboard(() =>
    {
        EmptyClipboard();
        Put(CF_UNICODETEXT, MemoryMarshal.AsBytes((text + "\0").AsSpan()));
        return true;
    }));

    /// <summary>Bild der Zwischenablage als PNG: das Format „PNG“, sonst der DIB umgewandelt; null ohne Bild.</summary>
    public static Task<ClipboardImage?> GetImageAsync() => RunAsync(() =>
    {
        var (png, dib) = WithClipboard(() =>
        {
            var stored = ReadBytes(RegisterClipboardFormatW("PNG"));
            return stored != null && TryPngSize(stored, out _, out _)
                ? (stored, null)
                : ((byte[]?)null, ReadBytes(CF_DIB) ?? ReadBytes(CF_DIBV5));
        });
        png ??= dib is { Length: >= 40 } ? DibToPng(dib) : null;
        return png != null && TryPngSize(png, out var width, out var height)
            ? new ClipboardImage(png, width, height)
            : null;
    });

    /// <summary>Legt ein PNG in die Zwischenablage: unverändert als „PNG“ und als DIB für ältere Programme.</summary>
    public static Task SetImageAsync(byte[] png) => RunAsync(() =>
    {
        if (!TryPngSize(png, out _, out _))
            throw new InvalidDataException("Das Bild ist kein gültiges PNG.");
        var dib = PngToDib(png);
        return WithClipboard(() =>
        {
            EmptyClipboard();
            Put(RegisterClipboardFormatW("PNG"), png);
            Put(CF_DIB, dib);
            return true;
        });
    });

    /// <summary>
    /// Kopierte Dateien: die Pfade aus CF_HDROP, dazu das „Shell IDList Array“, wenn die Quelle es
    /// geliefert hat (ohne CF_HDROP werden die Pfade daraus gewonnen); null, wenn keine darin liegen.
    /// </summary>
    public static Task<ClipboardFiles?> GetFilesAsync() => RunAsync(() =>
    {
        var (paths, idList) = WithClipboard(() => (DropPaths(), ReadBytes(RegisterClipboardFormatW(IdListFormatName))));
        if (paths == null && idList == null) return null;
        var formats = new List<string>();
        if (paths != null) formats.Add("CF_HDROP");
        if (idList != null) formats.Add(IdListFormatName);
        return new ClipboardFiles(paths ?? ShellIdList.ToPaths(idList!), idList, [.. formats]);
    });

    /// <summary>Breite und Höhe aus dem IHDR-Block eines PNG; false, wenn es keins ist.</summary>
    public static bool TryPngSize(byte[] png, out int width, out int height)
    {
        width = height = 0;
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (png is not { Length: >= 24 } || !png.AsSpan(0, 8).SequenceEqual(signature)
            || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return false;
        var w = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        var h = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        if (w <= 0 || h <= 0) return false;
        (width, height) = (w, h);
        return true;
    }

    // --- eigener STA-Thread ---

    private static Task<T> RunAsync<T>(Func<T> work)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        ClipboardThread().BeginInvoke(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private static Dispatcher ClipboardThread()
    {
        lock (Sync)
        {
            if (_dispatcher != null) return _dispatcher;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _window = CreateWindowExW(0, "STATIC", "Welrovan-Zwischenablage", 0, 0, 0, 0, 0, HWND_MESSAGE, 0, 0, 0);
                _dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            })
            { IsBackground = true, Name = "Zwischenablage" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return _dispatcher!;
        }
    }

    private static T WithClipboard<T>(Func<T> work)
    {
        for (var attempt = 1; !OpenClipboard(_window); attempt++)
        {
            if (attempt >= 10)
                throw new IOException("Die Zwischenablage ist gerade von einem anderen Programm belegt.");
            Thread.Sleep(30);
        }
        try { return work(); }
        finally { CloseClipboard(); }
    }

    // --- Lesen und Schreiben (bei geöffneter Zwischenablage) ---

    private static unsafe string? ReadText()
    {
        var handle = GetClipboardData(CF_UNICODETEXT);
        var data = handle == 0 ? 0 : GlobalLock(handle);
        if (data == 0) return null;
        try
        {
            var text = new ReadOnlySpan<char>((void*)data, (int)(GlobalSize(handle) / 2));
            var end = text.IndexOf('\0');
            return new string(end >= 0 ? text[..end] : text);
        }
        finally { GlobalUnlock(handle); }
    }

    private static unsafe byte[]? ReadBytes(uint format)
    {
        var handle = format == 0 ? 0 : GetClipboardData(format);
        var data = handle == 0 ? 0 : GlobalLock(handle);
        if (data == 0) return null;
        try { return new ReadOnlySpan<byte>((void*)data, (int)GlobalSize(handle)).ToArray(); }
        finally { GlobalUnlock(handle); }
    }

    private static string[]? DropPaths()
    {
        var drop = GetClipboardData(CF_HDROP);
        if (drop == 0) return null;
        var count = DragQueryFileW(drop, uint.MaxValue, null, 0);
        var paths = new List<string>((int)count);
        for (uint i = 0; i < count; i++)
        {
            var buffer = new char[DragQueryFileW(drop, i, null, 0) + 1];
            var length = DragQueryFileW(drop, i, buffer, (uint)buffer.Length);
            if (length > 0) paths.Add(new string(buffer, 0, (int)length));
        }
        return [.. paths];
    }

    private static unsafe void Put(uint format, ReadOnlySpan<byte> bytes)
    {
        var memory = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
        var data = memory == 0 ? 0 : GlobalLock(memory);
        if (data == 0)
        {
            if (memory != 0) GlobalFree(memory);
            throw new OutOfMemoryException("Kein Speicher für die Zwischenablage.");
        }
        bytes.CopyTo(new Span<byte>((void*)data, bytes.Length));
        GlobalUnlock(memory);
        if (SetClipboardData(format, memory) == 0)
        {
            var error = Marshal.GetLastWin32Error();
            GlobalFree(memory);
            throw new IOException($"Windows hat die Zwischenablage nicht übernommen (Fehler {error}).");
        }
    }

    // --- Bildformate ---

    /// <summary>
    /// DIB → PNG: mit dem Dateikopf einer BMP-Datei davor dekodiert WIC alle DIB-Varianten
    /// (Paletten, Bitfelder, V5-Kopf, von oben oder unten).
    /// </summary>
    private static byte[]? DibToPng(byte[] dib)
    {
        var headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        var bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib.AsSpan(14));
        var compression = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(16));
        var colorsUsed = BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(32));
        if (headerSize < 40 || headerSize >= dib.Length || colorsUsed is < 0 or > 256) return null;
        // Farbmasken stehen beim 40-Byte-Kopf hinter dem Kopf (BI_BITFIELDS 3, BI_ALPHABITFIELDS 6)
        var masks = headerSize == 40 ? compression switch { 3 => 12, 6 => 16, _ => 0 } : 0;
        var colors = colorsUsed != 0 ? colorsUsed : bitCount <= 8 ? 1 << bitCount : 0;
        var file = new byte[14 + dib.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), 14 + headerSize + masks + colors * 4);
        dib.CopyTo(file, 14);
        var decoder = new BmpBitmapDecoder(new MemoryStream(file), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(decoder.Frames[0]));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>PNG → DIB mit 32 Bit (BGRA, Zeilen von unten nach oben, wie es ältere Programme erwarten).</summary>
    private static byte[] PngToDib(byte[] png)
    {
        var frame = new PngBitmapDecoder(new MemoryStream(png), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);

        var dib = new byte[40 + pixels.Length];
        var header = dib.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(header, 40);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], width);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..], height);
        BinaryPrimitives.WriteInt16LittleEndian(header[12..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(header[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(header[20..], pixels.Length);
        for (var y = 0; y < height; y++)
            pixels.AsSpan((height - 1 - y) * stride, stride).CopyTo(dib.AsSpan(40 + y * stride));
        return dib;
    }

    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormatW(string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFileW(nint drop, uint index, [Out] char[]? file, uint length);

    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint memory);
}
