namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// COM-Aufrufe des H.264-Encoders über die V-Tabellen der Media-Foundation-Schnittstellen.
/// Indizes: IUnknown 0–2; IMFAttributes 3–32; IMFActivate, IMFMediaType, IMFSample und
/// IMFMediaEvent erben von IMFAttributes und beginnen bei 33; IMFTransform 3–25;
/// IMFMediaEventGenerator, IMFMediaBuffer und ICodecAPI ab 3. Die internen Aufrufe nutzt auch der AAC-Encoder
/// von <see cref="AudioStream"/>.
/// </summary>
internal sealed partial class H264Encoder
{
    // --- IUnknown ---

    private static unsafe int QueryInterface(nint unknown, Guid iid, out nint obj)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(unknown)[0])(unknown, &iid, &result);
        obj = result;
        return hr;
    }

    private static unsafe void Release(ref nint p)
    {
        if (p == 0)
            return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(p)[2])(p);
        p = 0;
    }

    // --- IMFAttributes ---

    private static unsafe int GetUInt32(nint attributes, Guid key, out uint value)
    {
        uint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Vtbl(attributes)[7])(attributes, &key, &result);
        value = result;
        return hr;
    }

    private static unsafe string? GetString(nint attributes, Guid key)
    {
        char* text = null;
        uint length = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)Vtbl(attributes)[13])(attributes, &key, &text, &length);
        if (hr < 0 || text == null)
            return null;
        try { return new string(text, 0, (int)length); }
        finally { CoTaskMemFree((nint)text); }
    }

    internal static unsafe byte[]? GetBlob(nint attributes, Guid key)
    {
        byte* data = null;
        uint size = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, byte**, uint*, int>)Vtbl(attributes)[16])(attributes, &key, &data, &size);
        if (hr < 0 || data == null)
            return null;
        try { return new ReadOnlySpan<byte>(data, (int)size).ToArray(); }
        finally { CoTaskMemFree((nint)data); }
    }

    internal static unsafe int SetUInt32(nint attributes, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Vtbl(attributes)[21])(attributes, &key, value);

    private static unsafe int SetUInt64(nint attributes, Guid key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Vtbl(attributes)[22])(attributes, &key, value);

    internal static unsafe int SetGuid(nint attributes, Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl(attributes)[24])(attributes, &key, &value);

    // --- IMFActivate ---

    private static unsafe int ActivateObject(nint activate, Guid iid, out nint obj)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(activate)[33])(activate, &iid, &result);
        obj = result;
        return hr;
    }

    private static unsafe void ShutdownObject(nint activate) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(activate)[34])(activate);

    // --- IMFTransform (Datenstrom 0) ---

    private static unsafe int GetOutputStreamInfo(nint transform, MFT_OUTPUT_STREAM_INFO* info) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, MFT_OUTPUT_STREAM_INFO*, int>)Vtbl(transform)[7])(transform, 0, info);

    private static unsafe int GetAttributes(nint transform, out nint attributes)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl(transform)[8])(transform, &result);
        attributes = result;
        return hr;
    }

    private static unsafe int GetOutputAvailableType(nint transform, uint typeIndex, out nint mediaType)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)Vtbl(transform)[14])(transform, 0, typeIndex, &result);
        mediaType = result;
        return hr;
    }

    internal static unsafe int SetInputType(nint transform, nint mediaType) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Vtbl(transform)[15])(transform, 0, mediaType, 0);

    internal static unsafe int SetOutputType(nint transform, nint mediaType) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Vtbl(transform)[16])(transform, 0, mediaType, 0);

    internal static unsafe int GetOutputCurrentType(nint transform, out nint mediaType)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl(transform)[18])(transform, 0, &result);
        mediaType = result;
        return hr;
    }

    internal static unsafe int ProcessMessage(nint transform, uint message, nuint param) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nuint, int>)Vtbl(transform)[23])(transform, message, param);

    internal static unsafe int ProcessInput(nint transform, nint sample) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint, int>)Vtbl(transform)[24])(transform, 0, sample, 0);

    private static unsafe int ProcessOutput(nint transform, MFT_OUTPUT_DATA_BUFFER* data, uint* status) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, MFT_OUTPUT_DATA_BUFFER*, uint*, int>)Vtbl(transform)[25])(transform, 0, 1, data, status);

    // --- IMFMediaEventGenerator / IMFMediaEvent ---

    private static unsafe int GetEvent(nint eventGenerator, uint flags, out nint mediaEvent)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl(eventGenerator)[3])(eventGenerator, flags, &result);
        mediaEvent = result;
        return hr;
    }

    private static unsafe uint GetEventType(nint mediaEvent)
    {
        uint type = 0;
        ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Vtbl(mediaEvent)[33])(mediaEvent, &type);
        return type;
    }

    private static unsafe int GetEventStatus(nint mediaEvent)
    {
        int status = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, int*, int>)Vtbl(mediaEvent)[35])(mediaEvent, &status);
        return hr < 0 ? hr : status;
    }

    // --- IMFSample ---

    internal static unsafe int SetSampleTime(nint sample, long time100ns) =>
        ((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl(sample)[36])(sample, time100ns);

    internal static unsafe int SetSampleDuration(nint sample, long duration100ns) =>
        ((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl(sample)[38])(sample, duration100ns);

    internal static unsafe int ConvertToContiguousBuffer(nint sample, out nint buffer)
    {
        nint result = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl(sample)[41])(sample, &result);
        buffer = result;
        return hr;
    }

    internal static unsafe int AddBuffer(nint sample, nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, int>)Vtbl(sample)[42])(sample, buffer);

    // --- IMFMediaBuffer ---

    internal static unsafe int Lock(nint buffer, out byte* data, out uint maxLength, out uint currentLength)
    {
        byte* locked = null;
        uint max = 0, current = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Vtbl(buffer)[3])(buffer, &locked, &max, &current);
        data = locked;
        maxLength = max;
        currentLength = current;
        return hr;
    }

    internal static unsafe int Unlock(nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(buffer)[4])(buffer);

    internal static unsafe int SetCurrentLength(nint buffer, uint length) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, int>)Vtbl(buffer)[6])(buffer, length);

    // --- ICodecAPI ---

    private static unsafe int SetCodecValue(nint codecApi, Guid api, VARIANT value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, VARIANT*, int>)Vtbl(codecApi)[9])(codecApi, &api, &value);
}
