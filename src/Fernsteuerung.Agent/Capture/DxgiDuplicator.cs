using System;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// Minimale COM-Bindung fuer DXGI Desktop Duplication (P/Invoke, keine externen Pakete):
/// faengt den Bildschirminhalt direkt von der GPU ab
/// und kopiert ihn in einen CPU-lesbaren Puffer.
/// </summary>
internal sealed partial class DxgiDuplicator : IDisposable
{
    private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);
    private const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87;
    private const uint D3D11_USAGE_STAGING = 3;
    private const uint D3D11_CPU_ACCESS_READ = 0x20000;
    private const uint D3D11_MAP_READ = 1;
    private const uint D3D11_SDK_VERSION = 7;

    private nint _device;
    private nint _context;
    private nint _duplication;
    private nint _staging;
    private readonly int _width;
    private readonly int _height;
    private bool _hasImage;
    private bool _videoSupport;
    private GpuFrames? _gpu;
    private bool _gpuTried;

    /// <summary>Optional: GPU-Bilder je Frame bereitstellen.</summary>
    public GpuFrames? Gpu => _gpu;

    private DxgiDuplicator(int width, int height)
    {
        _width = width;
        _height = height;
    }

    /// <summary>Eigene Fehlercodes neben den HRESULT-Fehlercodes.</summary>
    public const int ErrorNoMatchingOutput = -1;
    public const int ErrorRotated = -2;

    private const int DXGI_ERROR_NOT_CURRENTLY_AVAILABLE = unchecked((int)0x887A0022);
    private const int DXGI_ERROR_UNSUPPORTED = unchecked((int)0x887A0004);
    private const int DXGI_ERROR_SESSION_DISCONNECTED = unchecked((int)0x887A0028);
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);
    private const int E_INVALIDARG = unchecked((int)0x80070057);

    /// <summary>Erklaert einen HRESULT-Fehlercode in Klartext (fuer Meldungen an den Nutzer).</summary>
    public static string Describe(int error) => error switch
    {
        DXGI_ERROR_NOT_CURRENTLY_AVAILABLE => "gerade belegt – Windows erlaubt nur begrenzt viele gleichzeitige Aufnahmen über die Grafikkarte",
        DXGI_ERROR_UNSUPPORTED => "von Grafikkarte bzw. Treiber nicht unterstützt",
        DXGI_ERROR_SESSION_DISCONNECTED => "Sitzung ist nicht mit dem Bildschirm verbunden (z. B. Remotedesktop)",
        E_ACCESSDENIED => "kein Zugriff (Sperrbildschirm, UAC-Abfrage oder fehlende Rechte)",
        E_INVALIDARG => "wird von Welrovan schon aufgenommen – Windows erlaubt pro Programm nur eine Aufnahme je Bildschirm",
        ErrorNoMatchingOutput => "kein passender Bildschirm (z. B. „Alle Bildschirme“ bei mehreren Monitoren)",
        ErrorRotated => "Bildschirm ist gedreht",
        0 => "kein Fehler",
        _ => $"Fehler 0x{error:X8}",
    };

    /// <summary>
    /// Sucht in allen DXGI-Adaptern/Ausgaengen den Ausgang, dessen Bereich
    /// (Desktopkoordinaten) exakt dem Aufnahmebereich entspricht.
    /// </summary>
    public static DxgiDuplicator? TryCreate(int x, int y, int width, int height)
        => TryCreate(x, y, width, height, out _);

    /// <summary><see cref="TryCreate(int,int,int,int)"/> mit HRESULT-Fehlercode
    /// (<c>ErrorNoMatchingOutput</c>/<c>ErrorRotated</c> oder ein DXGI-Fehlercode).</summary>
    public static unsafe DxgiDuplicator? TryCreate(int x, int y, int width, int height, out int error)
    {
        nint factory = 0;
        error = ErrorNoMatchingOutput;
        try
        {
            int hr = CreateDXGIFactory1(in IID_IDXGIFactory1, out factory);
            if (hr < 0) { error = hr; return null; }

            for (uint ia = 0; ; ia++)
            {
                if (EnumAdapters1(factory, ia, out var adapter) < 0) break;   // alle Adapter durch
                try
                {
                    for (uint io = 0; ; io++)
                    {
                        if (EnumOutputs(adapter, io, out var output) < 0) break; // alle Ausgaenge des Adapters
                        try
                        {
                            DXGI_OUTPUT_DESC desc;
                            if (GetOutputDesc(output, &desc) < 0) continue;
                            if (desc.AttachedToDesktop == 0) continue; // Monitor ohne Bildschirmbelegung ueberspringen
                            var r = desc.DesktopCoordinates;
                            if (r.Left != x || r.Top != y || r.Right - r.Left != width || r.Bottom - r.Top != height)
                                continue;
                            if (desc.Rotation > 1) { error = ErrorRotated; return null; } // (1 = kein, 2 = 90°, 3 = 180°, 4 = 270°)

                            return Create(adapter, output, width, height, out error);
                        }
                        finally { Release(ref output); }
                    }
                }
                finally { Release(ref adapter); }
            }
        }
        catch { return null; }
        finally { Release(ref factory); }
        return null; // kein passender Ausgang
    }

    public unsafe Result Capture(nint destination, int destinationStride)
    {
        // Timeout 0: kein Warten. „Nichts Neues“ liefert DXGI_ERROR_WAIT_TIMEOUT sofort.
        DXGI_OUTDUPL_FRAME_INFO info;
        nint frame = 0;
        int hr = AcquireNextFrame(_duplication, 0, &info, &frame);
        if (hr == DXGI_ERROR_WAIT_TIMEOUT)
        {
            if (!_hasImage) return Result.NoFrameYet;
            // Kein neues Bild: letztes Staging-Bild liefern
        }
        else
        {
            if (hr < 0) return Result.Failed;
            nint tex = 0;
            try
            {
                if (info.LastPresentTime != 0)
                {
                    hr = QueryInterface(frame, IID_ID3D11Texture2D, out tex);
                    if (hr < 0) return Result.Failed;
                    if (_staging == 0 && !CreateStaging(tex)) return Result.Failed;
                    CopyResource(_context, _staging, tex);
                    if (_videoSupport && _gpuTried is false)   // GPU von derselben Karte wie die Aufnahme
                    {
                        _gpuTried = true;
                        _gpu = GpuFrames.TryCreate(_device, _context, _width, _height);
                    }
                    _gpu?.UpdateFrame(tex);
                    _hasImage = true;
                }
            }
            finally { Release(ref tex); Release(ref frame); ReleaseFrame(_duplication); }

            if (_hasImage is false) return Result.NoFrameYet;
        }

        // Staging-Bild mappen und zeilenweise kopieren
        D3D11_MAPPED_SUBRESOURCE mapped;
        if (Map(_context, _staging, &mapped) < 0)
            return Result.Failed;
        try
        {
            long rowBytes = (long)_width * 4;
            byte* src = (byte*)mapped.pData;
            byte* dst = (byte*)destination;
            for (int row = 0; row < _height; row++)
            {
                Buffer.MemoryCopy(src + row * (long)mapped.RowPitch,
                    dst + row * (long)destinationStride,
                    rowBytes, rowBytes);
            }
        }
        finally { Unmap(_context, _staging); }

        return Result.Ok;
    }

    private unsafe bool CreateStaging(nint frameTexture)
    {
        D3D11_TEXTURE2D_DESC desc;
        GetTextureDesc(frameTexture, &desc);
        if (desc.Format != DXGI_FORMAT_B8G8R8A8_UNORM || desc.Width != _width || desc.Height != _height)
            return false;
        desc.MipLevels = 1;
        desc.ArraySize = 1;
        desc.SampleCount = 1;
        desc.SampleQuality = 0;
        desc.Usage = D3D11_USAGE_STAGING;
        desc.BindFlags = 0;
        desc.CPUAccessFlags = D3D11_CPU_ACCESS_READ;
        desc.MiscFlags = 0;
        return CreateTexture2D(_device, &desc, out _staging) >= 0;
    }

    public void Dispose()
    {
        _gpu?.Dispose();
        _gpu = null;
        Release(ref _staging);
        Release(ref _duplication);
        Release(ref _context);
        Release(ref _device);
    }

    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private static readonly Guid IID_IDXGIOutput1 = new("00cddea8-939b-4b83-a340-a685226666cc");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    // D3D11CreateDevice-Flags
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;
    private const uint D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800;
    private static readonly Guid IID_ID3D10Multithread = new("9B7E4E00-342C-4106-A19F-4F2704F689F0");

    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_MAPPED_SUBRESOURCE
    {
        public nint pData;
        public uint RowPitch;
        public uint DepthPitch;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize;
        public uint Format;          // DXGI_FORMAT_B8G8R8A8_UNORM = 87
        public uint SampleCount, SampleQuality;
        public uint Usage;           // STAGING = 3
        public uint BindFlags;
        public uint CPUAccessFlags;  // READ = 0x20000
        public uint MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_OUTDUPL_FRAME_INFO
    {
        public long LastPresentTime;
        public long LastMouseUpdateTime;
        public uint AccumulatedFrames;
        public int RectsCoalesced;
        public int ProtectedContentMaskedOut;
        public int PointerX;
        public int PointerY;
        public int PointerVisible;
        public uint TotalMetadataBufferSize;
        public uint PointerShapeBufferSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DXGI_OUTPUT_DESC
    {
        public fixed char DeviceName[32];
        public RECT DesktopCoordinates;
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    public enum Result
    {
        Ok = 0,
        NoFrameYet = 1,
        Failed = 2,
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(in Guid riid, out nint factory);

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags,
        nint featureLevels, uint featureLevelCount, uint sdkVersion, out nint device, out int featureLevel,
        out nint context);

    /// <summary>
    /// Vtable-Zugriff: COM-Objekte beginnen mit einem Zeiger auf ihre Vtable
    /// (Eintrag-Index = Position in der Vtable).
    /// </summary>
    private static unsafe void** Vtbl(nint p) => (void**)*(nint*)p;
}
