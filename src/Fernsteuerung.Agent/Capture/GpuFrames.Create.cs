namespace Fernsteuerung.Agent.Capture;

// Anlegen, Hochladen und Umrechnen BGRA → NV12 mit dem D3D11-Videoprozessor.
internal sealed partial class GpuFrames
{
    private const uint MF_VERSION = 0x0002_0070, MFSTARTUP_LITE = 0x1;
    private static readonly Lazy<int> Startup = new(() => MFStartup(MF_VERSION, MFSTARTUP_LITE));
    private const uint D3D11_VPIV_DIMENSION_TEXTURE2D = 1, D3D11_VPOV_DIMENSION_TEXTURE2D = 1;
    private const uint D3D11_VIDEO_USAGE_OPTIMAL_SPEED = 1;
    // D3D11_VIDEO_PROCESSOR_COLOR_SPACE: YCbCr_Matrix = BT.709 (Bit 2), Nominal_Range = 16–235 (Bits 4–5) – wie der Kodierer es ansagt.
    private const uint OutputColorSpaceBt709Limited = (1 << 2) | (1 << 4);

    /// <summary>
    /// Legt Eingangstextur, Video-Schnittstellen und DXGI-Geräte-Manager auf dem Gerät der Aufnahme an;
    /// null, wenn Gerät oder Treiber das nicht können.
    /// </summary>
    public static GpuFrames? TryCreate(nint device, nint context, int width, int height)
    {
        var frames = new GpuFrames(device, context, width, height);
        try
        {
            frames.Create();
            return frames;
        }
        catch (Exception ex)
        {
            Log.Info("Umrechnung auf der Grafikkarte nicht verfügbar (" + ex.Message + ").");
            frames.Dispose();
            return null;
        }
    }

    private unsafe void Create()
    {
        _frame = CreateTexture(Width, Height, DXGI_FORMAT_B8G8R8A8_UNORM, D3D11_BIND_SHADER_RESOURCE | D3D11_BIND_RENDER_TARGET);
        Check(QueryInterface(_device, IID_ID3D11VideoDevice, out _videoDevice), "Videogerät");
        Check(QueryInterface(_context, IID_ID3D11VideoContext, out _videoContext), "Videokontext");

        Check(Startup.Value, "Media Foundation");
        uint token;
        nint manager;
        Check(MFCreateDXGIDeviceManager(&token, &manager), "Geräte-Manager");
        _deviceManager = manager;
        Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)Vtbl(_deviceManager)[7])(_deviceManager, _device, token),
            "Geräte-Manager");   // IMFDXGIDeviceManager::ResetDevice
    }

    /// <summary>Lädt einen Ausschnitt des BGRA-Bildes (<paramref name="pixels"/> = Bildanfang) in die Eingangstextur.</summary>
    public unsafe void UpdateRegion(int x, int y, int width, int height, IntPtr pixels, int stride)
    {
        int left = Math.Max(x, 0), top = Math.Max(y, 0);
        int right = Math.Min(x + width, Width), bottom = Math.Min(y + height, Height);
        if (right <= left || bottom <= top)
            return;
        var box = new BOX { Left = (uint)left, Top = (uint)top, Front = 0, Right = (uint)right, Bottom = (uint)bottom, Back = 1 };
        var source = (byte*)pixels + (long)top * stride + left * 4L;
        // ID3D11DeviceContext::UpdateSubresource
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, BOX*, void*, uint, uint, void>)Vtbl(_context)[48])(
            _context, _frame, 0, &box, source, (uint)stride, 0);
    }

    /// <summary>Rechnet das aktuelle Bild in die nächste NV12-Textur des Ringpuffers um, skaliert auf
    /// <paramref name="width"/>×<paramref name="height"/>, und gibt diese Textur zurück.</summary>
    public unsafe nint ToNv12(int width, int height)
    {
        if (_outputSize != (width, height))
        {
            ReleaseProcessing();
            CreateProcessing(width, height);
        }
        var target = _nv12[_next];
        var view = _outputViews[_next];
        _next = (_next + 1) % RingSize;

        var stream = new STREAM { Enable = 1, pInputSurface = _inputView };
        // ID3D11VideoContext::VideoProcessorBlt
        Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, uint, uint, STREAM*, int>)Vtbl(_videoContext)[53])(
            _videoContext, _processor, view, 0, 1, &stream), "Umrechnung nach NV12");
        return target;
    }

    private unsafe void CreateProcessing(int width, int height)
    {
        var content = new CONTENT_DESC
        {
            InputFrameFormat = 0,   // progressiv
            InputRateNum = 60, InputRateDen = 1,
            InputWidth = (uint)Width, InputHeight = (uint)Height,
            OutputRateNum = 60, OutputRateDen = 1,
            OutputWidth = (uint)width, OutputHeight = (uint)height,
            Usage = D3D11_VIDEO_USAGE_OPTIMAL_SPEED,
        };
        var video = Vtbl(_videoDevice);
        // ID3D11VideoDevice::CreateVideoProcessorEnumerator / CreateVideoProcessor
        nint created;
        Check(((delegate* unmanaged[Stdcall]<nint, CONTENT_DESC*, nint*, int>)video[10])(_videoDevice, &content, &created), "Videoprozessor");
        _enumerator = created;
        Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, nint*, int>)video[4])(_videoDevice, _enumerator, 0, &created), "Videoprozessor");
        _processor = created;

        // ID3D11VideoDevice::CreateVideoProcessorInputView
        var input = new INPUT_VIEW_DESC { FourCC = 0, ViewDimension = D3D11_VPIV_DIMENSION_TEXTURE2D };
        Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, INPUT_VIEW_DESC*, nint*, int>)video[8])(
            _videoDevice, _frame, _enumerator, &input, &created), "Eingangsansicht");
        _inputView = created;

        var output = new OUTPUT_VIEW_DESC { ViewDimension = D3D11_VPOV_DIMENSION_TEXTURE2D };
        for (var i = 0; i < RingSize; i++)
        {
            _nv12[i] = CreateTexture(width, height, DXGI_FORMAT_NV12, D3D11_BIND_RENDER_TARGET | D3D11_BIND_VIDEO_ENCODER);
            // ID3D11VideoDevice::CreateVideoProcessorOutputView
            Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, OUTPUT_VIEW_DESC*, nint*, int>)video[9])(
                _videoDevice, _nv12[i], _enumerator, &output, &created), "Ausgangsansicht");
            _outputViews[i] = created;
        }

        var context = Vtbl(_videoContext);
        var source = new RECT { Right = Width, Bottom = Height };
        var target = new RECT { Right = width, Bottom = height };
        uint colorSpace = OutputColorSpaceBt709Limited;
        // ID3D11VideoContext: SetOutputTargetRect (13), SetOutputColorSpace (15), SetStreamSourceRect (30),
        // SetStreamDestRect (31), SetStreamAutoProcessingMode (37) – keine Bildverbesserung des Treibers.
        ((delegate* unmanaged[Stdcall]<nint, nint, int, RECT*, void>)context[13])(_videoContext, _processor, 1, &target);
        ((delegate* unmanaged[Stdcall]<nint, nint, uint*, void>)context[15])(_videoContext, _processor, &colorSpace);
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, int, RECT*, void>)context[30])(_videoContext, _processor, 0, 1, &source);
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, int, RECT*, void>)context[31])(_videoContext, _processor, 0, 1, &target);
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, int, void>)context[37])(_videoContext, _processor, 0, 0);

        _outputSize = (width, height);
        _next = 0;
    }

    private unsafe nint CreateTexture(int width, int height, uint format, uint bindFlags)
    {
        var desc = new D3D11_TEXTURE2D_DESC
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = format,
            SampleCount = 1, SampleQuality = 0, Usage = D3D11_USAGE_DEFAULT, BindFlags = bindFlags,
        };
        nint texture;
        // ID3D11Device::CreateTexture2D
        Check(((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, nint, nint*, int>)Vtbl(_device)[5])(
            _device, &desc, 0, &texture), "Textur");
        return texture;
    }

    private static unsafe int QueryInterface(nint unknown, Guid iid, out nint obj)
    {
        nint result;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(unknown)[0])(unknown, &iid, &result);
        obj = hr >= 0 ? result : 0;
        return hr;
    }

    // ID3D11DeviceContext::CopyResource
    private static unsafe void CopyResource(nint context, nint destination, nint source) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)Vtbl(context)[47])(context, destination, source);

    private static unsafe void Release(ref nint p)
    {
        if (p == 0)
            return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(p)[2])(p);
        p = 0;
    }
}
