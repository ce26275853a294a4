/*
 * Encodes NV12 video frames, supplied either from memory or as D3D11 textures, to H.264 through a
 * Media Foundation transform. Create starts a ComThread and runs Initialize on it. Initialize
 * walks the hardware and then the software candidates from MFTEnumEx, and keeps the first one that
 * activates and configures. Encode and EncodeTexture run on that same thread. Each builds an input
 * buffer, and EncodeCore wraps it in a timed sample and feeds it either through a synchronous
 * input/drain loop or through an event-driven path. In the event-driven path a background pump
 * thread queues MFT events into _pending for the COM thread to handle. Output samples become Frame
 * values, and Dispose tears everything down on the COM thread before completing the queue and
 * disposing the thread.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// H.264-Kodierung über einen Media-Foundation-Encoder (Hardware bevorzugt, sonst Software).
/// Eingabe NV12 aus dem Speicher oder als D3D11-Textur, Ausgabe Annex B;
/// Schlüsselbildern ohne eigene Parametersätze wird SPS/PPS vorangestellt.
/// Jeder Encoder arbeitet auf seinem eigenen COM-Thread.
/// </summary>
internal sealed partial class H264Encoder : IDisposable
{
    /// <summary>
    /// Data holds one encoded access unit as Annex B bytes. KeyFrame comes from scanning those
    /// bytes, or is true when the cached SPS/PPS was prepended.
    /// </summary>
    public readonly record struct Frame(byte[] Data, bool KeyFrame);

    private const uint MF_VERSION = 0x0002_0070;
    private const uint MFSTARTUP_LITE = 0x00000001;
    private const uint COINIT_MULTITHREADED = 0x0;

    private const uint MFT_ENUM_FLAG_SYNCMFT = 0x00000001;
    private const uint MFT_ENUM_FLAG_ASYNCMFT = 0x00000002;
    private const uint MFT_ENUM_FLAG_HARDWARE = 0x00000004;
    private const uint MFT_ENUM_FLAG_LOCALMFT = 0x00000010;
    private const uint MFT_ENUM_FLAG_SORTANDFILTER = 0x00000040;

    private const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    private const uint MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    private const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

    private const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x00000100;
    private const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x00000200;

    /// <summary>
    /// These are HRESULTs stored as signed ints so they compare directly with returned hr values;
    /// unchecked is needed because the raw values exceed int.MaxValue.
    /// </summary>
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);

    /// <summary>
    /// These event type numbers are matched in Handle against the types that PumpEvents reads from
    /// the event generator.
    /// </summary>
    private const uint METransformNeedInput = 601;
    private const uint METransformHaveOutput = 602;
    private const uint MEError = 1;

    private const uint eAVEncH264VProfile_Main = 77;
    private const uint eAVEncH264VProfile_High = 100;

    private const uint MFVideoInterlace_Progressive = 2;
    private const uint MFVideoTransferMatrix_BT709 = 1;
    private const uint MFNominalRange_16_235 = 2;
    private const uint MFVideoPrimaries_BT709 = 2;
    private const uint MFVideoTransFunc_709 = 5;

    /// <summary>
    /// These are the values for CODECAPI_AVEncCommonRateControlMode; Configure tries Quality first,
    /// then PeakConstrainedVbr, then Cbr.
    /// </summary>
    private const uint RateControlCbr = 0;
    private const uint RateControlPeakConstrainedVbr = 1;
    private const uint RateControlQuality = 3;

    private const uint MFT_MESSAGE_SET_D3D_MANAGER = 0x00000002;

    /// <summary>
    /// These are the VARIANT type tags that SetCodecUInt and SetCodecBool write into VARIANT.vt.
    /// </summary>
    private const ushort VT_BOOL = 11;
    private const ushort VT_UI4 = 19;

    private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER =
        new("f79eac7d-e545-4387-bdee-d647d7bde42a");

    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");

    private static readonly Guid IID_IMFTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    private static readonly Guid IID_IMFMediaEventGenerator = new("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D");
    private static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

    private static readonly Guid MFT_FRIENDLY_NAME_Attribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");

    private static readonly Guid MF_TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    private static readonly Guid MF_TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    private static readonly Guid MF_LOW_LATENCY = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid MF_SA_D3D11_AWARE = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    private static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    private static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    private static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    private static readonly Guid MF_MT_VIDEO_PRIMARIES = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
    private static readonly Guid MF_MT_TRANSFER_FUNCTION = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
    private static readonly Guid MF_MT_MPEG_SEQUENCE_HEADER = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");

    private static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    private static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    private static readonly Guid CODECAPI_AVEncCommonQuality = new("fcbf57a3-7ea5-4b0c-9644-69b40c39c391");
    private static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    private static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    private static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    private static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

    // MFStartup einmalig beim ersten Bedarf
    private static readonly Lazy<int> Startup = new(() => MFStartup(MF_VERSION, MFSTARTUP_LITE));

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint flags);
    [DllImport("ole32.dll")] private static extern void CoTaskMemFree(nint p);
    [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
    /// <summary>
    /// Returns a CoTaskMem-allocated array of IMFActivate pointers plus its count; Enumerate frees
    /// the array but keeps each pointer.
    /// </summary>
    [DllImport("mfplat.dll")]
    private static extern unsafe int MFTEnumEx(
        Guid category, uint flags, MFT_REGISTER_TYPE_INFO* input, MFT_REGISTER_TYPE_INFO* output,
        nint** activates, uint* count);
    [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out nint mediaType);
    [DllImport("mfplat.dll")] private static extern int MFCreateSample(out nint sample);
    [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);

    /// <summary>
    /// Wraps subresource 0 of a texture as a media buffer; bottomUp is passed as 0, so rows run
    /// top-down.
    /// </summary>
    [DllImport("mfplat.dll")]
    private static extern unsafe int MFCreateDXGISurfaceBuffer(
        Guid* riid, nint surface, uint subresource, int bottomUp, nint* buffer);

    /// <summary>
    /// Reads the first pointer-sized value at a COM interface pointer, which is its method table.
    /// </summary>
    private static unsafe void** Vtbl(nint p) => *(void***)p;

    // ICodecAPI-Werte werden als VARIANT übergeben; ohne Steueroberfläche liefern die Aufrufe -1.
    private static int SetCodecUInt(nint codecApi, Guid api, uint value) =>
        codecApi == 0 ? -1 : SetCodecValue(codecApi, api, new VARIANT { vt = VT_UI4, ulVal = value });

    /// <summary>
    /// A VARIANT_BOOL true is -1 with all bits set, not 1.
    /// </summary>
    private static int SetCodecBool(nint codecApi, Guid api, bool value) =>
        codecApi == 0 ? -1 : SetCodecValue(codecApi, api, new VARIANT { vt = VT_BOOL, boolVal = value ? (short)-1 : (short)0 });

    /// <summary>
    /// TryOpen sets this before activation is attempted, so Teardown can shut down and release the
    /// candidate even when configuration fails part way.
    /// </summary>
    private nint _activate;      // IMFActivate, hält die gewählte MFT am Leben

    /// <summary>
    /// StreamChanges counts the MF_E_TRANSFORM_STREAM_CHANGE results handled in PullOutput. The
    /// flags below record what the chosen encoder actually accepted, not what the caller asked for.
    /// </summary>
    public int StreamChanges { get; private set; }
    public bool Hardware { get; private set; }
    public bool ConstantQuality { get; private set; }
    public bool GpuInput { get; private set; }
    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public int Quality { get; }
    public string Name { get; private set; } = "";

    /// <summary>
    /// Only the plain values are stored here; Create supplies _allowConstantQuality and
    /// _deviceManager through an object initializer.
    /// </summary>
    private H264Encoder(ComThread thread, int width, int height, int fps, int quality)
    {
        _thread = thread;
        Width = width;
        Height = height;
        Fps = fps;
        Quality = quality;
    }

    /// <summary>
    /// Encoder anlegen, wenn erlaubt bevorzugt in Hardware. Wirft, wenn kein Encoder nutzbar ist.
    /// </summary>
    public static H264Encoder Create(
        int width, int height, int fps, int quality, bool allowHardware = true,
        bool allowConstantQuality = true, nint deviceManager = 0)
    {
        // The thread is created before anything else so that the catch block can dispose it when
        // construction or initialization throws.
        ComThread thread = new("H.264");
        try
        {
            H264Encoder encoder = new(thread, width, height, fps, quality)
            {
                _allowConstantQuality = allowConstantQuality,
                _deviceManager = deviceManager
            };
            // Initialization runs on the encoder's own thread, the same thread that Encode and
            // Dispose later use for every call on the MFT.
            thread.Run(() => encoder.Initialize(allowHardware));
            return encoder;
        }
        catch
        {
            thread.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hardware candidates are tried first, then software candidates. Within a list, the first
    /// candidate that opens ends the attempts, and every later activate in that list is released
    /// unopened. Failed candidates are released by Teardown inside TryOpen. For example, with two
    /// hardware MFTs where the first fails configuration, errors holds one entry and the second is
    /// kept without throwing.
    /// </summary>
    private void Initialize(bool allowHardware)
    {
        EnsureStartup();

        List<string> errors = new();
        foreach (bool hardware in allowHardware ? new[] { true, false } : new[] { false })
        {
            List<nint> activates = Enumerate(hardware);
            bool opened = false;
            for (int i = 0; i < activates.Count; i++)
            {
                nint activate = activates[i];
                if (!opened)
                    opened = TryOpen(activate, hardware, errors);
                else
                    Release(ref activate);
            }
            if (opened)
                return;
        }

        // An empty error list means no candidate was enumerated at all, so the message points at
        // the platform rather than at a specific encoder.
        throw new InvalidOperationException(
            errors.Count > 0
                ? "Kein H.264-Encoder nutzbar: " + string.Join("; ", errors)
                : "Windows bietet keinen H.264-Encoder an (z. B. Windows-N-Edition ohne Media Feature Pack).");
    }

    /// <summary>
    /// Lazy runs MFStartup once per process and caches its HRESULT. A failed startup is cached as
    /// well, so every later Create throws the same error.
    /// </summary>
    private static void EnsureStartup()
    {
        int hr = Startup.Value;
        if (hr < 0)
            throw new InvalidOperationException($"Media Foundation nicht verfügbar (0x{hr:X8}).");
    }

    /// <summary>
    /// Both passes require H.264 output. The hardware pass puts no filter on input and asks for
    /// async MFTs, while the software pass requires NV12 input and asks for sync and local MFTs.
    /// The caller owns every returned activate, and a failed call yields an empty list.
    /// </summary>
    private static unsafe List<nint> Enumerate(bool hardware)
    {
        MFT_REGISTER_TYPE_INFO input = new() { guidMajorType = MFMediaType_Video, guidSubtype = MFVideoFormat_NV12 };
        MFT_REGISTER_TYPE_INFO output = new() { guidMajorType = MFMediaType_Video, guidSubtype = MFVideoFormat_H264 };
        uint flags = hardware
            ? MFT_ENUM_FLAG_HARDWARE | MFT_ENUM_FLAG_ASYNCMFT | MFT_ENUM_FLAG_SORTANDFILTER
            : MFT_ENUM_FLAG_SYNCMFT | MFT_ENUM_FLAG_LOCALMFT | MFT_ENUM_FLAG_SORTANDFILTER;

        nint* activates;
        uint count;
        int hr = MFTEnumEx(MFT_CATEGORY_VIDEO_ENCODER, flags, hardware ? null : &input, &output, &activates, &count);

        List<nint> result = new();
        if (hr >= 0 && activates != null)
        {
            for (int i = 0; i < (int)count; i++)
                result.Add(activates[i]);
            // Only the array itself is freed here; the activate objects stay referenced through
            // the result list.
            CoTaskMemFree((nint)activates);
        }
        return result;
    }

    /// <summary>
    /// Name and Hardware are assigned only after activation and configuration both succeed. On
    /// failure the exception message is collected under the candidate's name and all partial state
    /// is released.
    /// </summary>
    private bool TryOpen(nint activate, bool hardware, List<string> errors)
    {
        string name = GetString(activate, MFT_FRIENDLY_NAME_Attribute) ?? (hardware ? "Hardware-Encoder" : "Software-Encoder");
        _activate = activate;

        try
        {
            Check(ActivateObject(activate, IID_IMFTransform, out _mft), "aktivieren");
            Configure(hardware);
            Name = name;
            Hardware = hardware;
            return true;
        }
        catch (Exception ex)
        {
            errors.Add($"{name}: {ex.Message}");
            Teardown();
            return false;
        }
    }

    private unsafe void Configure(bool hardware)
    {
        // The frame duration is in 100 ns units: 30 fps gives 10,000,000 / 30 = 333,333. An Fps of
        // 0 is treated as 1.
        _frameDuration = 10_000_000L / Math.Max(1, Fps);

        // Asynchrone Arbeitsweise (z. B. Intel Quick-Sync-Hardware) liefert Ereignisse und verlangt
        // eigene Eingaben und Abholungen; die einfache Produce/consume-Schleife genügt dann nicht.
        bool async = false;
        bool d3d11Aware = false;
        // When the attribute store is unavailable, the MFT is treated as synchronous and not
        // D3D11-aware.
        if (GetAttributes(_mft, out nint attributes) >= 0)
        {
            async = GetUInt32(attributes, MF_TRANSFORM_ASYNC, out uint flagValue) >= 0 && flagValue != 0;
            // An asynchronous MFT must be unlocked before use, so a failure here aborts this
            // candidate.
            if (async)
                Check(SetUInt32(attributes, MF_TRANSFORM_ASYNC_UNLOCK, 1), "freischalten");
            SetUInt32(attributes, MF_LOW_LATENCY, 1);
            d3d11Aware = GetUInt32(attributes, MF_SA_D3D11_AWARE, out uint aware) >= 0 && aware != 0;
            Release(ref attributes);
        }
        GpuInput = false;
        // GPU input needs all three: a hardware encoder, D3D11 awareness, and a device manager
        // from the caller. If the MFT rejects the manager, GpuInput simply stays false.
        if (hardware && d3d11Aware && _deviceManager != 0)
            GpuInput = ProcessMessage(_mft, MFT_MESSAGE_SET_D3D_MANAGER, (nuint)_deviceManager) >= 0;

        // The QueryInterface result is not checked. While _codecApi is 0, each SetCodec call
        // returns -1, so ConstantQuality ends up false and the first key-frame request clears
        // _keyFrameApi.
        QueryInterface(_mft, IID_ICodecAPI, out _codecApi);
        SetCodecBool(_codecApi, CODECAPI_AVLowLatencyMode, true);
        SetCodecUInt(_codecApi, CODECAPI_AVEncMPVDefaultBPictureCount, 0);
        // The GOP spans about 60 seconds of frames, clamped to 60..3600. At 30 fps that is 1800;
        // at 120 fps it is 7200, clamped to 3600; at 0 fps it is 0, clamped to 60.
        SetCodecUInt(_codecApi, CODECAPI_AVEncMPVGOPSize, (uint)Math.Clamp(Fps * 60, 60, 3600));

        // Gleichmäßige Bildqualität, sofern erlaubt und vom Encoder angenommen;
        // sonst Steuerung über die Bitrate.
        ConstantQuality = _allowConstantQuality &&
            SetCodecUInt(_codecApi, CODECAPI_AVEncCommonRateControlMode, RateControlQuality) >= 0 &&
            SetCodecUInt(_codecApi, CODECAPI_AVEncCommonQuality, (uint)Math.Clamp(Quality, 1, 100)) >= 0;
        // The bitrate is computed even in quality mode, because SetOutputFormat also writes it
        // into the output media type.
        uint bitrate = Bitrate(Width, Height, Fps, Quality);
        if (!ConstantQuality)
        {
            // Peak-constrained VBR is preferred and CBR is the fallback. The mean bitrate is set
            // whether or not either mode was accepted.
            if (SetCodecUInt(_codecApi, CODECAPI_AVEncCommonRateControlMode, RateControlPeakConstrainedVbr) < 0)
                SetCodecUInt(_codecApi, CODECAPI_AVEncCommonRateControlMode, RateControlCbr);
            SetCodecUInt(_codecApi, CODECAPI_AVEncCommonMeanBitRate, bitrate);
        }

        // The output type is set before the input type, as Media Foundation encoders expect. High
        // profile is tried first and Main is the retry; only the second failure throws.
        int outHr = SetOutputFormat(bitrate, eAVEncH264VProfile_High);
        if (outHr < 0)
            outHr = SetOutputFormat(bitrate, eAVEncH264VProfile_Main);
        Check(outHr, "Ausgabeformat");

        Check(SetInputFormat(), "Eingabeformat");
        // The stream info decides below whether PullOutput must allocate output samples itself and
        // how large they must be.
        MFT_OUTPUT_STREAM_INFO info;
        Check(GetOutputStreamInfo(_mft, &info), "Ausgabepuffer");
        // If the MFT provides, or can provide, its own samples, PullOutput passes no sample to
        // ProcessOutput.
        _providesSamples = (info.dwFlags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
        // Each output buffer gets at least 2 bytes per pixel. For 1920x1080 that is 4,147,200
        // bytes, unless the MFT reports a larger cbSize.
        _outputSize = Math.Max(info.cbSize, (uint)(Width * Height * 2));

        // Only asynchronous MFTs get an event generator and a pump thread. A nonzero _events is
        // what later routes EncodeCore to EncodeAsync.
        if (async)
        {
            Check(QueryInterface(_mft, IID_IMFMediaEventGenerator, out _events), "Ereignisse");
            _eventPump = new System.Threading.Thread(PumpEvents) { IsBackground = true, Name = "H.264-Ereignisse" };
            _eventPump.Start();
        }

        // Both streaming messages must reach the MFT before the first input. After that, the
        // SPS/PPS is cached if the output type already carries it; otherwise it is picked up at a
        // later stream change.
        Check(ProcessMessage(_mft, MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0), "Start");
        Check(ProcessMessage(_mft, MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0), "Start");
        ReadSequenceHeader();
    }

    /// <summary>
    /// Zielbitrate aus Auflösung, Bildrate (mindestens 10) und Qualitätsstufe,
    /// begrenzt auf 1 bis 80 Mbit/s.
    /// </summary>
    private static uint Bitrate(int width, int height, int fps, int quality)
    {
        // Example: 1920x1080 at 30 fps with quality 80 uses 0.10 bits per pixel, giving 2,073,600
        // × 30 × 0.10 = 6,220,800 bit/s. 640x480 at 5 fps with quality 50 computes with 10 fps:
        // 307,200 × 10 × 0.06 = 184,320, which is raised to 1,000,000.
        double bitsPerPixel = quality >= 95 ? 0.25 : quality >= 85 ? 0.15 : quality >= 70 ? 0.10 : 0.06;
        return (uint)Math.Clamp((double)width * height * Math.Max(fps, 10) * bitsPerPixel,
            1_000_000, 80_000_000);
    }

    /// <summary>
    /// Returns the HRESULT of SetOutputType instead of throwing, so that Configure can retry with a
    /// different profile. The temporary media type is always released.
    /// </summary>
    private int SetOutputFormat(uint bitrate, uint profile)
    {
        Check(MFCreateMediaType(out nint type), "Medientyp");
        try
        {
            SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(type, MF_MT_SUBTYPE, MFVideoFormat_H264);
            SetCommonVideo(type);
            SetUInt32(type, MF_MT_AVG_BITRATE, bitrate);
            SetUInt32(type, MF_MT_MPEG2_PROFILE, profile);
            return SetOutputType(_mft, type);
        }
        finally { Release(ref type); }
    }

    /// <summary>
    /// Describes the NV12 input with the same size, rate and colour metadata as the output, via
    /// SetCommonVideo.
    /// </summary>
    private int SetInputFormat()
    {
        Check(MFCreateMediaType(out nint type), "Medientyp");
        try
        {
            SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Video);
            SetGuid(type, MF_MT_SUBTYPE, MFVideoFormat_NV12);
            SetCommonVideo(type);
            return SetInputType(_mft, type);
        }
        finally { Release(ref type); }
    }

    private void SetCommonVideo(nint type)
    {
        // Both dimensions are packed into one 64-bit value with width in the high half and height
        // in the low half: 1920x1080 becomes 0x00000780_00000438. The frame rate is Fps/1 and the
        // pixel aspect ratio is 1:1.
        SetUInt64(type, MF_MT_FRAME_SIZE, ((ulong)(uint)Width << 32) | (uint)Height);
        SetUInt64(type, MF_MT_FRAME_RATE, ((ulong)(uint)Math.Max(1, Fps) << 32) | 1);
        SetUInt64(type, MF_MT_PIXEL_ASPECT_RATIO, (1UL << 32) | 1);
        SetUInt32(type, MF_MT_INTERLACE_MODE, MFVideoInterlace_Progressive);
        // Input and output both declare BT.709 limited range, so the colour description stays the
        // same through the encoder.
        SetUInt32(type, MF_MT_YUV_MATRIX, MFVideoTransferMatrix_BT709);
        SetUInt32(type, MF_MT_VIDEO_NOMINAL_RANGE, MFNominalRange_16_235);
        SetUInt32(type, MF_MT_VIDEO_PRIMARIES, MFVideoPrimaries_BT709);
        SetUInt32(type, MF_MT_TRANSFER_FUNCTION, MFVideoTransFunc_709);
    }

    /// <summary>SPS/PPS des aktuellen Ausgabemedientyps, zum Voranstellen vor Schlüsselbilder.</summary>
    private void ReadSequenceHeader()
    {
        // If no current output type is available, the previously cached header is kept.
        if (GetOutputCurrentType(_mft, out nint type) < 0)
            return;
        byte[]? blob = GetBlob(type, MF_MT_MPEG_SEQUENCE_HEADER);
        // An empty or missing blob leaves the earlier header in place instead of clearing it.
        if (blob is { Length: > 0 })
            _sequenceHeader = blob;
        Release(ref type);
    }

    /// <summary>
    /// PumpEvents adds (event type, status) pairs here and the COM thread takes them. After
    /// CompleteAdding, Add throws, which ends the pump loop.
    /// </summary>
    private readonly BlockingCollection<(uint Event, int Status)> _pending = new();

    /// <summary>Verwaltete COM-Grenzflächenzeiger (aktivierte MFT, Ereignisgenerator, Steueroberfläche).</summary>
    private nint _mft, _events, _codecApi;
    private readonly ComThread _thread;
    private Thread? _eventPump;
    /// <summary>
    /// Counts METransformNeedInput events not yet answered with a ProcessInput; it is changed only
    /// on the COM thread.
    /// </summary>
    private int _needInput;
    private bool _providesSamples;
    private uint _outputSize;
    private byte[]? _sequenceHeader;
    private long _frameDuration;
    private bool _disposed;
    private nint _deviceManager;
    /// <summary>
    /// Starts true and is cleared after the first failed ForceKeyFrame call, so later key-frame
    /// requests skip the call entirely. SupportsKeyFrameRequest reports this flag.
    /// </summary>
    private bool _keyFrameApi = true;
    private bool _allowConstantQuality = true;

    /// <summary>
    /// A negative HRESULT means failure; step names the stage in the exception message.
    /// </summary>
    private static void Check(int hr, string step)
    {
        if (hr < 0)
            throw new InvalidOperationException($"{step} fehlgeschlagen (0x{hr:X8})");
    }

    /// <summary>
    /// Ein Bild kodieren. <paramref name="fill"/> erhält einen Zeiger auf den zu füllenden
    /// NV12-Puffer und wird im Encoder-Thread aufgerufen; damit laufen Befüllen
    /// und Kodieren auf demselben Thread.
    /// </summary>
    public unsafe List<Frame> Encode(Action<nint> fill, long timestamp100ns, bool keyFrame)
    {
        // The whole call, including the caller's fill callback, runs on the encoder thread. The
        // returned list may be empty, or may hold frames from earlier inputs.
        return _thread.Run(() => EncodeCore(() =>
        {
            // An NV12 frame is a full-resolution luma plane plus a half-size interleaved chroma
            // plane: 1920x1080 needs 2,073,600 × 3 / 2 = 3,110,400 bytes.
            uint size = (uint)(Width * Height * 3 / 2);
            Check(MFCreateMemoryBuffer(size, out nint buffer), "Puffer");
            try
            {
                // The buffer is unlocked even if fill throws, and the exception then releases the
                // buffer before propagating.
                Check(Lock(buffer, out var data, out _, out _), "Puffer sperren");
                try { fill((nint)data); }
                finally { Unlock(buffer); }
                // The current length marks all bytes as valid data; without it the buffer would
                // count as empty.
                SetCurrentLength(buffer, size);
                return buffer;
            }
            catch { Release(ref buffer); throw; }
        }, timestamp100ns, keyFrame));
    }

    /// <summary>
    /// Eine NV12-Textur (D3D11) kodieren. Die Textur gehört dem Aufrufer
    /// und muss während der Kodierung gültig bleiben.
    /// </summary>
    public unsafe List<Frame> EncodeTexture(nint nv12Texture, long timestamp100ns, bool keyFrame)
    {
        // Only subresource 0 of the texture is wrapped. The buffer refers to the caller's texture,
        // which is why the texture must outlive the encode call.
        return _thread.Run(() => EncodeCore(() =>
        {
            Guid riid = IID_ID3D11Texture2D;
            nint buffer;
            Check(MFCreateDXGISurfaceBuffer(&riid, nv12Texture, 0, 0, &buffer), "Grafikkarten-Puffer");
            return buffer;
        }, timestamp100ns, keyFrame));
    }

    /// <summary>
    /// The input buffer and the sample are both released in finally whatever the outcome, since the
    /// sample keeps its own reference to the buffer once AddBuffer has run.
    /// </summary>
    private List<Frame> EncodeCore(Func<nint> createBuffer, long timestamp, bool keyFrame)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(H264Encoder));

        List<Frame> output = new();
        nint buffer = createBuffer();
        nint sample = 0;
        try
        {
            Check(MFCreateSample(out sample), "Bild");
            AddBuffer(sample, buffer);
            SetSampleTime(sample, timestamp);
            SetSampleDuration(sample, _frameDuration);
            // The key-frame request is issued before the sample is fed in. Once the call fails,
            // _keyFrameApi stays false and later keyFrame arguments have no effect.
            if (keyFrame && _keyFrameApi && SetCodecUInt(_codecApi, CODECAPI_AVEncVideoForceKeyFrame, 1) < 0)
                _keyFrameApi = false;

            if (_events != 0)
                EncodeAsync(sample, output);
            else
                EncodeSync(sample, output);
        }
        finally
        {
            Release(ref sample);
            Release(ref buffer);
        }
        return output;
    }

    public bool SupportsKeyFrameRequest => _keyFrameApi;

    /// <summary>Synchronvariante: jedes Bild sofort einspeisen und die sich ergebenden Bilder abholen.</summary>
    private void EncodeSync(nint sample, List<Frame> output)
    {
        // If the encoder is not accepting input, pending output is drained first and the input is
        // retried exactly once; a second failure throws through Check.
        int hr = ProcessInput(_mft, sample);
        // Nimmt der Encoder nichts an: zuerst abholen, dann erneut einspeisen
        if (hr == MF_E_NOTACCEPTING)
        {
            DrainSync(output);
            hr = ProcessInput(_mft, sample);
        }
        Check(hr, "Kodieren");
        DrainSync(output);
    }

    private void DrainSync(List<Frame> output)
    {
        // A single drain performs at most 8 pulls and stops early once the MFT asks for more
        // input. A pull that yields no frame without that signal just moves to the next iteration.
        for (int i = 0; i < 8; i++)
        {
            Frame? frame = PullOutput(out bool needMoreInput);
            if (frame is { } produced)
                output.Add(produced);
            if (needMoreInput)
                break;
        }
    }

    /// <summary>
    /// Asynchronvariante: Eingabe nur nach „Eingabe gewünscht“-Ereignis, Ausgabe nach
    /// „Ausgabe bereit“-Ereignis. Bis zu 250 ms wird auf ein Ergebnis gewartet,
    /// danach werden die bereits anstehenden Ereignisse abgearbeitet.
    /// </summary>
    private void EncodeAsync(nint sample, List<Frame> output)
    {
        // Feeding input waits up to 3 s in total for an input request, and events handled
        // meanwhile may already add frames to output. After one input, up to 250 ms is spent
        // waiting for at least one new frame, then queued events are handled without waiting.
        // Frames that arrive later are returned by a later call.
        long deadline = Environment.TickCount64 + 3000;
        while (_needInput == 0)
            if (!WaitEvent(deadline, output))
                throw new TimeoutException("H.264-Encoder nimmt keine Bilder an.");
        Check(ProcessInput(_mft, sample), "Kodieren");
        _needInput--;

        deadline = Environment.TickCount64 + 250;
        int before = output.Count;
        // The loop stops at the first added frame or when the deadline passes.
        while (output.Count == before && WaitEvent(deadline, output)) { }

        while (_pending.TryTake(out var ev))
            Handle(ev, output);
    }

    /// <summary>
    /// A deadline that has already passed clamps the wait to 0, making the take non-blocking.
    /// </summary>
    private bool WaitEvent(long deadline, List<Frame> output)
    {
        int wait = (int)Math.Max(0, deadline - Environment.TickCount64);
        if (!_pending.TryTake(out var ev, wait))
            return false;
        Handle(ev, output);
        return true;
    }

    /// <summary>
    /// A need-input event adds one input credit, and a have-output event pulls exactly one frame.
    /// An error event throws, aborting the current encode call. Any other event type is ignored.
    /// </summary>
    private void Handle((uint Event, int Status) ev, List<Frame> output)
    {
        switch (ev.Event)
        {
            case METransformNeedInput:
                _needInput++;
                break;
            case METransformHaveOutput:
                if (PullOutput(out _) is { } frame)
                    output.Add(frame);
                break;
            case MEError:
                throw new InvalidOperationException($"H.264-Encoder meldet Fehler 0x{ev.Status:X8}.");
        }
    }

    /// <summary>
    /// Runs on its own plain thread, so it joins the multithreaded apartment itself. The loop ends
    /// when GetEvent fails, when the queue stops accepting adds, or when _disposed is seen between
    /// events.
    /// </summary>
    private void PumpEvents()
    {
        CoInitializeEx(0, COINIT_MULTITHREADED);
        while (!_disposed)
        {
            // blockierende Abfrage; endet, sobald der Ereignisgenerator keine Ereignisse mehr liefert
            if (GetEvent(_events, 0, out nint ev) < 0)
                break;
            uint type = GetEventType(ev);
            int status = GetEventStatus(ev);
            Release(ref ev);
            try
            {
                // Add throws InvalidOperationException after CompleteAdding, which is the normal
                // way this loop ends during Dispose.
                _pending.Add((type, status));
            }
            catch (InvalidOperationException)
            {
                break;
            }
        }
    }

    /// <summary>Ein Bild aus der Ausgabe lesen. <paramref name="needMoreInput"/> sagt, dass die MFT Eingabe braucht.</summary>
    private unsafe Frame? PullOutput(out bool needMoreInput)
    {
        // Up to 3 attempts are made. Only a stream change in synchronous mode leads to another
        // attempt; every other path returns from the first attempt.
        needMoreInput = false;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            nint sample = 0, buffer = 0;
            // When the MFT does not supply samples, a sample with an empty buffer of _outputSize
            // bytes is allocated. The local buffer reference is dropped because the sample now
            // holds the buffer.
            if (!_providesSamples)
            {
                Check(MFCreateSample(out sample), "Ausgabe");
                Check(MFCreateMemoryBuffer(_outputSize, out buffer), "Ausgabe");
                AddBuffer(sample, buffer);
                Release(ref buffer);
            }

            MFT_OUTPUT_DATA_BUFFER data = new() { dwStreamID = 0, pSample = sample };
            uint status;
            int hr = ProcessOutput(_mft, &data, &status);

            // Any event collection the MFT returns with the output is released at once, without
            // being read.
            if (data.pEvents != 0)
                Release(ref data.pEvents);

            try
            {
                if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    needMoreInput = true;
                    return null;
                }
                if (hr == MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    // After a stream change, the first available output type is reapplied and the
                    // SPS/PPS cache is refreshed from it.
                    if (GetOutputAvailableType(_mft, 0, out nint type) >= 0)
                    {
                        SetOutputType(_mft, type);
                        Release(ref type);
                    }
                    ReadSequenceHeader();
                    StreamChanges++;
                    if (_events != 0)
                        return null; // asynchron: Ausgabe folgt mit dem nächsten Ereignis
                    continue;
                }
                Check(hr, "Abholen");
                // A successful call that returns no sample yields null instead of a frame.
                return data.pSample != 0 ? ReadSample(data.pSample) : null;
            }
            finally
            {
                // A sample allocated by the MFT is released separately from the one passed in, so
                // each reference is dropped exactly once.
                if (data.pSample != 0 && data.pSample != sample)
                    Release(ref data.pSample);
                Release(ref sample);
            }
        }
        // Reached only after three stream changes in a row in synchronous mode; needMoreInput
        // stays false, so DrainSync keeps pulling.
        return null;
    }

    /// <summary>Ausgabebild lesen; Schlüsselbildern ohne eigene Parametersätze wird SPS/PPS vorangestellt.</summary>
    private unsafe Frame? ReadSample(nint sample)
    {
        // The sample's buffers are merged into one contiguous buffer, so the bitstream can be
        // scanned as a single span.
        if (ConvertToContiguousBuffer(sample, out nint buffer) < 0)
            return null;
        try
        {
            if (Lock(buffer, out var data, out _, out uint length) < 0)
                return null;
            try
            {
                // The span covers only the current length, not the buffer's capacity.
                ReadOnlySpan<byte> span = new(data, (int)length);
                (bool keyFrame, bool parameters) = H264Bitstream.Scan(span);

                // A key frame with no in-band SPS/PPS gets the cached header prepended: a 30-byte
                // header and a 5,000-byte frame give 5,030 bytes. The bytes are copied because the
                // buffer memory is valid only while it is locked.
                if (keyFrame && !parameters && _sequenceHeader is { } header)
                {
                    byte[] combined = new byte[header.Length + span.Length];
                    header.CopyTo(combined, 0);
                    span.CopyTo(combined.AsSpan(header.Length));
                    return new Frame(combined, true);
                }
                return new Frame(span.ToArray(), keyFrame);
            }
            finally { Unlock(buffer); }
        }
        finally { Release(ref buffer); }
    }

    /// <summary>
    /// Teardown serves both a failed candidate in TryOpen and Dispose. The activate object is shut
    /// down before the join, and the pump gets up to 2 s to finish before _events, which it reads
    /// from, is released. Clearing the queue and the input credit lets a later candidate start from
    /// a clean state.
    /// </summary>
    private void Teardown()
    {
        if (_mft != 0)
            ProcessMessage(_mft, MFT_MESSAGE_NOTIFY_END_STREAMING, 0);
        // aktivierte MFT herunterfahren
        if (_activate != 0)
            ShutdownObject(_activate);
        _eventPump?.Join(2000);
        _eventPump = null;
        Release(ref _events);
        Release(ref _codecApi);
        Release(ref _mft);
        Release(ref _activate);
        while (_pending.TryTake(out _)) { }
        _needInput = 0;
    }

    /// <summary>
    /// _disposed is set on the encoder thread, so an EncodeCore already queued there sees it.
    /// Exceptions from teardown are swallowed so that the queue is still completed and the thread
    /// still disposed. A second call returns immediately.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        try
        {
            _thread.Run(() =>
            {
                _disposed = true;
                Teardown();
                return true;
            });
        }
        catch { }
        _pending.CompleteAdding();
        _thread.Dispose();
    }

    /// <summary>
    /// Mirrors MFT_OUTPUT_DATA_BUFFER. pSample goes in as the caller's sample, or 0, and may come
    /// back as a sample allocated by the MFT.
    /// </summary>
    private struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        public nint pSample;
        public uint dwStatus;
        public nint pEvents;
    }

    /// <summary>
    /// Mirrors MFT_OUTPUT_STREAM_INFO. cbSize is the minimum output buffer size the MFT reports.
    /// </summary>
    private struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }

    private struct MFT_REGISTER_TYPE_INFO
    {
        public Guid guidMajorType;
        public Guid guidSubtype;
    }

    /// <summary>
    /// The value union starts at offset 8, after vt and three reserved words. 24 bytes is the size
    /// of VARIANT in a 64-bit process.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct VARIANT
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public uint ulVal;
        [FieldOffset(8)] public short boolVal;
    }
}
