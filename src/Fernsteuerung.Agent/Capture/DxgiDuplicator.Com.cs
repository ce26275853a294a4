namespace Fernsteuerung.Agent.Capture;

// Gerät und Spiegelung anlegen; COM-Aufrufe über die Vtable (DXGI, D3D11).
internal sealed partial class DxgiDuplicator
{
    private const int D3D_DRIVER_TYPE_UNKNOWN = 0;   // Pflicht, wenn ein Adapter angegeben ist

    /// <summary>Legt auf dem Adapter des Ausgangs ein D3D11-Gerät an und startet die Spiegelung.</summary>
    private static DxgiDuplicator? Create(nint adapter, nint output, int width, int height, out int error)
    {
        var duplicator = new DxgiDuplicator(width, height);
        nint output1 = 0, multithread = 0;
        try
        {
            // Mit Videounterstützung (für die NV12-Umrechnung auf der Karte), sonst ohne.
            int hr = D3D11CreateDevice(adapter, D3D_DRIVER_TYPE_UNKNOWN, 0,
                D3D11_CREATE_DEVICE_BGRA_SUPPORT | D3D11_CREATE_DEVICE_VIDEO_SUPPORT, 0, 0, D3D11_SDK_VERSION,
                out duplicator._device, out _, out duplicator._context);
            duplicator._videoSupport = hr >= 0;
            if (hr < 0)
            {
                hr = D3D11CreateDevice(adapter, D3D_DRIVER_TYPE_UNKNOWN, 0, D3D11_CREATE_DEVICE_BGRA_SUPPORT, 0, 0,
                    D3D11_SDK_VERSION, out duplicator._device, out _, out duplicator._context);
            }
            if (hr < 0) { error = hr; duplicator.Dispose(); return null; }

            // Aufnahme und Kodierer nutzen das Gerät aus verschiedenen Threads.
            if (QueryInterface(duplicator._device, IID_ID3D10Multithread, out multithread) >= 0)
                SetMultithreadProtected(multithread, true);

            hr = QueryInterface(output, IID_IDXGIOutput1, out output1);
            if (hr >= 0)
                hr = DuplicateOutput(output1, duplicator._device, out duplicator._duplication);
            if (hr < 0) { error = hr; duplicator.Dispose(); return null; }

            error = 0;
            return duplicator;
        }
        finally
        {
            Release(ref output1);
            Release(ref multithread);
        }
    }

    private static unsafe void Release(ref nint p)
    {
        if (p == 0)
            return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(p)[2])(p);
        p = 0;
    }

    private static unsafe int QueryInterface(nint unknown, Guid iid, out nint obj)
    {
        nint result;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(unknown)[0])(unknown, &iid, &result);
        obj = hr >= 0 ? result : 0;
        return hr;
    }

    // IDXGIFactory1::EnumAdapters1
    private static unsafe int EnumAdapters1(nint factory, uint index, out nint adapter)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl(factory)[12])(factory, index, &result);
        adapter = hr >= 0 ? result : 0;
        return hr;
    }

    // IDXGIAdapter::EnumOutputs
    private static unsafe int EnumOutputs(nint adapter, uint index, out nint output)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl(adapter)[7])(adapter, index, &result);
        output = hr >= 0 ? result : 0;
        return hr;
    }

    // IDXGIOutput::GetDesc
    private static unsafe int GetOutputDesc(nint output, DXGI_OUTPUT_DESC* desc) =>
        ((delegate* unmanaged[Stdcall]<nint, DXGI_OUTPUT_DESC*, int>)Vtbl(output)[7])(output, desc);

    // IDXGIOutput1::DuplicateOutput
    private static unsafe int DuplicateOutput(nint output1, nint device, out nint duplication)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Vtbl(output1)[22])(output1, device, &result);
        duplication = hr >= 0 ? result : 0;
        return hr;
    }

    // IDXGIOutputDuplication::AcquireNextFrame
    private static unsafe int AcquireNextFrame(nint duplication, uint timeoutMs, DXGI_OUTDUPL_FRAME_INFO* info, nint* resource) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, DXGI_OUTDUPL_FRAME_INFO*, nint*, int>)Vtbl(duplication)[8])(
            duplication, timeoutMs, info, resource);

    // IDXGIOutputDuplication::ReleaseFrame
    private static unsafe int ReleaseFrame(nint duplication) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(duplication)[14])(duplication);

    // ID3D10Multithread::SetMultithreadProtected
    private static unsafe void SetMultithreadProtected(nint multithread, bool protect) =>
        ((delegate* unmanaged[Stdcall]<nint, int, int>)Vtbl(multithread)[5])(multithread, protect ? 1 : 0);

    // ID3D11Device::CreateTexture2D
    private static unsafe int CreateTexture2D(nint device, D3D11_TEXTURE2D_DESC* desc, out nint texture)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, nint, nint*, int>)Vtbl(device)[5])(
            device, desc, 0, &result);
        texture = hr >= 0 ? result : 0;
        return hr;
    }

    // ID3D11Texture2D::GetDesc
    private static unsafe void GetTextureDesc(nint texture, D3D11_TEXTURE2D_DESC* desc) =>
        ((delegate* unmanaged[Stdcall]<nint, D3D11_TEXTURE2D_DESC*, void>)Vtbl(texture)[10])(texture, desc);

    // ID3D11DeviceContext::CopyResource
    private static unsafe void CopyResource(nint context, nint destination, nint source) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)Vtbl(context)[47])(context, destination, source);

    // ID3D11DeviceContext::Map (Unterressource 0, lesen)
    private static unsafe int Map(nint context, nint resource, D3D11_MAPPED_SUBRESOURCE* mapped) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, D3D11_MAPPED_SUBRESOURCE*, int>)Vtbl(context)[14])(
            context, resource, 0, D3D11_MAP_READ, 0, mapped);

    // ID3D11DeviceContext::Unmap
    private static unsafe void Unmap(nint context, nint resource) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)Vtbl(context)[15])(context, resource, 0);
}
