using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// JPEG eines BGRA-Rechtecks über die Windows Imaging Component (WIC), ohne Zwischenkopie, wenn der
/// Encoder 32 bpp annimmt. Jeder Thread initialisiert COM selbst und hält seine eigene WIC-Fabrik,
/// so dürfen beliebig viele Threads gleichzeitig kodieren.
/// </summary>
internal static class WicJpeg
{
    private const uint COINIT_MULTITHREADED = 0x0;
    private const uint CLSCTX_INPROC_SERVER = 0x1;
    private const uint WICBitmapEncoderNoCache = 2;
    private const uint STREAM_SEEK_END = 2;
    private const ushort VT_UI1 = 17;
    private const ushort VT_R4 = 4;
    private const byte Subsampling420 = 1, Subsampling444 = 3;
    private const int ConvertRows = 64;

    private static readonly Guid CLSID_WICImagingFactory = new("cacaf262-9370-4615-a13b-9f5539da4c0a");
    private static readonly Guid IID_IWICImagingFactory = new("ec5ec8a9-c395-4314-9c77-54d7a935ff70");
    private static readonly Guid GUID_ContainerFormatJpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
    private static readonly Guid GUID_WICPixelFormat32bppBGR = new("6fddc324-4e03-4bfe-b185-3d77768dc90e");
    private static readonly Guid GUID_WICPixelFormat24bppBGR = new("6fddc324-4e03-4bfe-b185-3d77768dc90c");

    [ThreadStatic] private static nint _factory;
    [ThreadStatic] private static byte[]? _rows;

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint flags);
    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint obj);
    [DllImport("ole32.dll")] private static extern int CreateStreamOnHGlobal(nint global, int deleteOnRelease, out nint stream);
    [DllImport("ole32.dll")] private static extern int GetHGlobalFromStream(nint stream, out nint global);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint global);
    [DllImport("kernel32.dll")] private static extern int GlobalUnlock(nint global);

    /// <param name="pixels">Bildanfang (BGRA, Alpha wird ignoriert).</param>
    /// <param name="stride">Zeilenabstand in Bildpunkten.</param>
    /// <param name="quality">1–100.</param>
    /// <param name="full444">Farben in voller Auflösung (4:4:4) statt halbiert (4:2:0).</param>
    public static unsafe byte[] Encode(uint* pixels, int stride, int x, int y, int width, int height, int quality, bool full444)
    {
        nint factory = Factory();
        nint stream = 0, encoder = 0, frame = 0, options = 0;
        try
        {
            Check(CreateStreamOnHGlobal(0, 1, out stream), "Speicherstrom");
            Guid container = GUID_ContainerFormatJpeg;
            // IWICImagingFactory::CreateEncoder
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, nint*, int>)Vtbl(factory)[8])(factory, &container, null, &encoder), "JPEG-Encoder");
            // IWICBitmapEncoder::Initialize, ::CreateNewFrame
            Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)Vtbl(encoder)[3])(encoder, stream, WICBitmapEncoderNoCache), "JPEG-Encoder");
            Check(((delegate* unmanaged[Stdcall]<nint, nint*, nint*, int>)Vtbl(encoder)[10])(encoder, &frame, &options), "JPEG-Bild");

            WriteOption(options, "ImageQuality", new VARIANT { vt = VT_R4, fltVal = Math.Clamp(quality, 1, 100) / 100f });
            WriteOption(options, "JpegYCrCbSubsampling", new VARIANT { vt = VT_UI1, bVal = full444 ? Subsampling444 : Subsampling420 });

            // IWICBitmapFrameEncode::Initialize, ::SetSize, ::SetPixelFormat
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Vtbl(frame)[3])(frame, options), "JPEG-Optionen");
            Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, int>)Vtbl(frame)[4])(frame, (uint)width, (uint)height), "JPEG-Größe");
            Guid format = GUID_WICPixelFormat32bppBGR;
            Check(((delegate* unmanaged[Stdcall]<nint, Guid*, int>)Vtbl(frame)[6])(frame, &format), "JPEG-Pixelformat");

            uint* origin = pixels + (long)y * stride + x;
            if (format == GUID_WICPixelFormat32bppBGR)
                WritePixels(frame, height, stride * 4, (long)stride * 4 * (height - 1) + width * 4, (byte*)origin);
            else if (format == GUID_WICPixelFormat24bppBGR)
                WriteBgr24(frame, origin, stride, width, height);
            else
                throw new InvalidOperationException("JPEG-Encoder verlangt ein unbekanntes Pixelformat.");

            // IWICBitmapFrameEncode::Commit, IWICBitmapEncoder::Commit
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(frame)[12])(frame), "JPEG-Bild abschließen");
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(encoder)[11])(encoder), "JPEG abschließen");
            return ReadAll(stream);
        }
        finally
        {
            Release(ref options);
            Release(ref frame);
            Release(ref encoder);
            Release(ref stream);
        }
    }

    private static nint Factory()
    {
        if (_factory != 0)
            return _factory;
        // S_FALSE (schon initialisiert) und RPC_E_CHANGED_MODE (STA-Thread) sind beide brauchbar.
        CoInitializeEx(0, COINIT_MULTITHREADED);
        Check(CoCreateInstance(CLSID_WICImagingFactory, 0, CLSCTX_INPROC_SERVER, IID_IWICImagingFactory, out var factory), "WIC");
        return _factory = factory;
    }

    private static unsafe void WritePixels(nint frame, int lines, int strideBytes, long bufferSize, byte* data) =>
        Check(((delegate* unmanaged[Stdcall]<nint, uint, uint, uint, byte*, int>)Vtbl(frame)[10])(
            frame, (uint)lines, (uint)strideBytes, (uint)bufferSize, data), "JPEG-Bildpunkte");

    /// <summary>Für Encoder ohne 32-bpp-Eingang: Zeilenweise in 24 bpp umpacken und in Blöcken schreiben.</summary>
    private static unsafe void WriteBgr24(nint frame, uint* origin, int stride, int width, int height)
    {
        var lineBytes = (width * 3 + 3) & ~3;
        var needed = lineBytes * Math.Min(height, ConvertRows);
        if (_rows == null || _rows.Length < needed)
            _rows = new byte[needed];
        fixed (byte* buffer = _rows)
        {
            for (var top = 0; top < height; top += ConvertRows)
            {
                var count = Math.Min(ConvertRows, height - top);
                for (var row = 0; row < count; row++)
                {
                    var src = origin + (long)(top + row) * stride;
                    var dst = buffer + row * lineBytes;
                    for (var i = 0; i < width; i++)
                    {
                        var c = src[i];
                        dst[i * 3] = (byte)c;
                        dst[i * 3 + 1] = (byte)(c >> 8);
                        dst[i * 3 + 2] = (byte)(c >> 16);
                    }
                }
                WritePixels(frame, count, lineBytes, (long)lineBytes * count, buffer);
            }
        }
    }

    /// <summary>IPropertyBag2::Write für eine einzelne Option.</summary>
    private static unsafe void WriteOption(nint bag, string name, VARIANT value)
    {
        fixed (char* text = name)
        {
            PROPBAG2 property = new() { pstrName = (nint)text };
            Check(((delegate* unmanaged[Stdcall]<nint, uint, PROPBAG2*, VARIANT*, int>)Vtbl(bag)[4])(bag, 1, &property, &value), "JPEG-Option " + name);
        }
    }

    /// <summary>Inhalt des HGLOBAL-Stroms; seine Länge ist die Endposition (IStream::Seek).</summary>
    private static unsafe byte[] ReadAll(nint stream)
    {
        ulong size = 0;
        Check(((delegate* unmanaged[Stdcall]<nint, long, uint, ulong*, int>)Vtbl(stream)[5])(stream, 0, STREAM_SEEK_END, &size), "Speicherstrom");
        Check(GetHGlobalFromStream(stream, out var global), "Speicherstrom");
        var data = GlobalLock(global);
        if (data == 0)
            throw new InvalidOperationException("Speicherstrom nicht lesbar.");
        try { return new ReadOnlySpan<byte>((void*)data, checked((int)size)).ToArray(); }
        finally { GlobalUnlock(global); }
    }

    private static unsafe void** Vtbl(nint p) => *(void***)p;

    private static unsafe void Release(ref nint p)
    {
        if (p == 0)
            return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(p)[2])(p);
        p = 0;
    }

    private static void Check(int hr, string step)
    {
        if (hr < 0)
            throw new InvalidOperationException($"{step} fehlgeschlagen (0x{hr:X8})");
    }

    private struct PROPBAG2
    {
        public uint dwType;
        public ushort vt;
        public ushort cfType;
        public uint dwHint;
        public nint pstrName;
        public Guid clsid;
    }

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct VARIANT
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public float fltVal;
        [FieldOffset(8)] public byte bVal;
    }
}
