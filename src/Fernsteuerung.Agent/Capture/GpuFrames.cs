/*
 * Holds the D3D11 device and context and the video-processing COM objects used to turn a captured
 * BGRA texture into NV12 textures in an eight-entry ring for GPU encoding. The private constructor
 * only stores an existing device, context and source size; UpdateFrame copies each captured
 * texture into the instance's own input texture. ReleaseProcessing frees the processor, its views
 * and the ring textures and resets the cached output size, while Dispose also frees the video
 * device and context, the input texture and the device manager. Each instance gets a new
 * Generation number so a GpuInput can be matched to the instance that produced it.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// GPU-Vorverarbeitung für die NVENC-Kodierung: wandelt das BGRA-Capture-Bild auf dem D3D11-Gerät
/// in NV12-Texturen eines Ringpuffers, die der Kodierer direkt aus dem Grafikspeicher liest.
/// </summary>
internal sealed partial class GpuFrames : IDisposable
{
    /// <summary>Anzahl der NV12-Zieltexturen im Ringpuffer.</summary>
    private const int RingSize = 8;
    /// <summary>
    /// Numeric values of the DXGI format and D3D11 usage and bind-flag enums used in texture
    /// descriptions; the bind flags are bit values meant to be OR-combined.
    /// </summary>
    private const uint DXGI_FORMAT_B8G8R8A8_UNORM = 87, DXGI_FORMAT_NV12 = 103,
        D3D11_USAGE_DEFAULT = 0, D3D11_BIND_SHADER_RESOURCE = 0x8, D3D11_BIND_RENDER_TARGET = 0x20, D3D11_BIND_VIDEO_ENCODER = 0x400;
    /// <summary>
    /// Counter shared by all instances; Interlocked.Increment gives each new instance a distinct
    /// Generation, starting at 1, even when created concurrently.
    /// </summary>
    private static int _generations;

    /// <summary>Fortlaufende Nummer dieser Instanz.</summary>
    public int Generation { get; } = Interlocked.Increment(ref _generations);
    /// <summary>
    /// Device and context are handed in by the creator; Dispose does not release them.
    /// </summary>
    private readonly nint _device, _context;
    private nint _frame, _videoDevice, _videoContext, _enumerator, _processor, _inputView;
    private int _next;
    private readonly nint[] _nv12 = new nint[RingSize], _outputViews = new nint[RingSize];
    /// <summary>
    /// Reset to (0, 0) by ReleaseProcessing together with the ring textures it describes.
    /// </summary>
    private (int W, int H) _outputSize;
    private nint _deviceManager;

    [DllImport("mfplat.dll")]
    private static extern unsafe int MFCreateDXGIDeviceManager(uint* resetToken, nint* manager);

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);

    /// <summary>Bildbreite der Capture-Quelle.</summary>
    public int Width { get; }

    /// <summary>Bildhöhe der Capture-Quelle.</summary>
    public int Height { get; }

    /// <summary>DXGI-Geräte-Manager, über den Media-Foundation-Transforms das D3D11-Gerät nutzen.</summary>
    public nint DeviceManager => _deviceManager;

    /// <summary>
    /// Only stores the handles and size; every other COM pointer starts at zero.
    /// </summary>
    private GpuFrames(nint device, nint context, int width, int height) => (_device, _context, Width, Height) = (device, context, width, height);

    /// <summary>Kopiert <paramref name="texture"/> in die eigene Eingangstextur.</summary>
    public void UpdateFrame(nint texture) => CopyResource(_context, _frame, texture);

    /// <summary>Gibt die Video-Verarbeitung und die NV12-Ziele frei.</summary>
    private void ReleaseProcessing()
    {
        // Each output view is released before the ring texture it belongs to, then the input view,
        // the processor and the enumerator.
        for (var i = 0; i < RingSize; i++)
        {
            Release(ref _outputViews[i]);
            Release(ref _nv12[i]);
        }
        Release(ref _inputView);
        Release(ref _processor);
        Release(ref _enumerator);
        _outputSize = default;
    }

    public void Dispose()
    {
        // Processing objects go first, then the video context and device, then the input texture
        // and the device manager.
        ReleaseProcessing();
        Release(ref _videoContext);
        Release(ref _videoDevice);
        Release(ref _frame);
        Release(ref _deviceManager);
    }

    /// <summary>
    /// A COM pointer points at an object whose first field is the pointer to its method table; this
    /// reads that table.
    /// </summary>
    private static unsafe void** Vtbl(nint p) => *(void***)p;

    private static void Check(int hr, string what)
    {
        // A negative HRESULT signals failure; the message appends the code as eight hex digits.
        if (hr < 0)
        {
            throw new InvalidOperationException($"{what} (0x{hr:X8})");
        }
    }

    // IIDs aus d3d11.h – 10EC4D5B: ID3D11VideoDevice, 61F21C45: ID3D11VideoContext.
    private static readonly Guid IID_ID3D11VideoDevice = new("10EC4D5B-975A-4689-B9E4-D0AAC30FE333");
    private static readonly Guid IID_ID3D11VideoContext = new("61F21C45-3C0E-4a74-9CEA-67100D9AD5E4");

    private struct BOX
    {
        public uint Left, Top, Front, Right, Bottom, Back;
    }

    private struct CONTENT_DESC
    {
        public uint InputFrameFormat;
        public uint InputRateNum, InputRateDen;
        public uint InputWidth, InputHeight;
        public uint OutputRateNum, OutputRateDen;
        public uint OutputWidth, OutputHeight;
        public uint Usage;
    }

    private struct D3D11_TEXTURE2D_DESC
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CPUAccessFlags, MiscFlags;
    }

    private struct INPUT_VIEW_DESC
    {
        public uint FourCC, ViewDimension, MipSlice, ArraySlice;
    }

    private struct OUTPUT_VIEW_DESC
    {
        public uint ViewDimension, MipSlice, Reserved1, Reserved2;
    }

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Explicit offsets follow the 64-bit layout: the pointer fields are 8-byte aligned, leaving a
    /// 4-byte gap after FutureFrames, and the total is 72 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    private struct STREAM
    {
        [FieldOffset(0)]  public int Enable;
        [FieldOffset(4)]  public uint OutputIndex;
        [FieldOffset(8)]  public uint InputFrameOrField;
        [FieldOffset(12)] public uint PastFrames;
        [FieldOffset(16)] public uint FutureFrames;
        [FieldOffset(24)] public nint ppPastSurfaces;
        [FieldOffset(32)] public nint pInputSurface;
        [FieldOffset(40)] public nint ppFutureSurfaces;
        [FieldOffset(48)] public nint ppPastSurfacesRight;
        [FieldOffset(56)] public nint pInputSurfaceRight;
        [FieldOffset(64)] public nint ppFutureSurfacesRight;
    }
}

/// <summary>Eingabe eines GPU-Frames für den Kodierer: NV12-Textur, DXGI-Geräte-Manager und
/// Generation der erzeugenden <see cref="GpuFrames"/>-Instanz.</summary>
internal readonly record struct GpuInput(nint Nv12, nint DeviceManager, int Generation)
{
    /// <summary>
    /// The default value has Nv12 == 0, so Available is false.
    /// </summary>
    public static GpuInput None => default;

    /// <summary>Ob eine NV12-Textur vorliegt.</summary>
    public bool Available => Nv12 != 0;
}
