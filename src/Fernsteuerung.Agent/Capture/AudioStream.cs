using System.Buffers.Binary;
using System.Runtime.InteropServices;
using static Fernsteuerung.Agent.Capture.H264Encoder;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// Ton des Ziel-PCs: WASAPI-Loopback der Standard-Wiedergabe auf einem eigenen Thread, als
/// 16-Bit-PCM oder mit dem AAC-Encoder von Media Foundation kodiert. Jede Nachricht an den
/// Controller ist Byte 3 und dann ein AAC-Rahmen bzw. ein PCM-Block; das Format geht einmal
/// vorher an <c>onFormat</c>, ein Fehler als <c>onFormat(null, Text)</c>.
/// </summary>
internal sealed class AudioStream : IDisposable
{
    public enum Codec { Pcm, Aac }

    /// <summary>Tonformat; <paramref name="Config"/> ist bei AAC die AudioSpecificConfig.</summary>
    public sealed record Format(Codec Codec, int SampleRate, int Channels, byte[]? Config);

    private const byte MessageType = 3;
    private const int Channels = 2;

    private const uint COINIT_MULTITHREADED = 0x0;
    private const uint CLSCTX_INPROC_SERVER = 0x1;
    private const uint CLSCTX_ALL = 0x17;
    private const int eRender = 0;
    private const int eConsole = 0;
    private const int E_NOTFOUND = unchecked((int)0x80070490);
    private const int AUDCLNT_E_DEVICE_INVALIDATED = unchecked((int)0x88890004);
    private const int AUDCLNT_SHAREMODE_SHARED = 0;
    private const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
    private const uint AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;
    private const uint AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = 0x80000000;
    private const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;
    private const ushort WAVE_FORMAT_IEEE_FLOAT = 3;
    private const long BufferDuration = 2_000_000; // 200 ms in 100 ns

    private static readonly Guid CLSID_MMDeviceEnumerator = new("BCDE0395-E52F-467C-8E3D-C4579291692E");
    private static readonly Guid IID_IMMDeviceEnumerator = new("A95664D2-9614-4F35-A746-DE8DB63617E6");
    private static readonly Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");
    private static readonly Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48A0-A4DE-185C395CD317");

    private readonly Codec _codec;
    private readonly Action<byte[]> _onMessage;
    private readonly Action<Format?, string?> _onFormat;
    private readonly ManualResetEventSlim _stop = new();
    private readonly Thread _thread;

    public AudioStream(Codec codec, Action<byte[]> onMessage, Action<Format?, string?> onFormat)
    {
        _codec = codec;
        _onMessage = onMessage;
        _onFormat = onFormat;
        _thread = new Thread(Run) { IsBackground = true, Name = "Ton" };
        _thread.Start();
    }

    public void Dispose()
    {
        _stop.Set();
        if (Thread.CurrentThread != _thread)
            _thread.Join(3000);
    }

    /// <summary>Float-Samples (−1..1) → 16 Bit little-endian; Werte außerhalb werden begrenzt.</summary>
    internal static void ToPcm16(ReadOnlySpan<float> samples, Span<byte> target)
    {
        for (var i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(target[(i * 2)..],
                (short)MathF.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue));
    }

    private void Run()
    {
        CoInitializeEx(0, COINIT_MULTITHREADED);
        nint enumerator = 0, device = 0, client = 0, capture = 0;
        var started = false;
        AacEncoder? encoder = null;
        try
        {
            Check(CoCreateInstance(CLSID_MMDeviceEnumerator, 0, CLSCTX_ALL, IID_IMMDeviceEnumerator, out enumerator), "Audiogeräte");
            var hr = GetDefaultAudioEndpoint(enumerator, eRender, eConsole, out device);
            if (hr == E_NOTFOUND)
                throw new InvalidOperationException("Am Ziel-PC ist kein Wiedergabegerät vorhanden.");
            Check(hr, "Wiedergabegerät");
            Check(Activate(device, IID_IAudioClient, CLSCTX_ALL, out client), "Audio-Client");

            // Stereo in Float; Windows wandelt den Mix (Kanäle, Rate) bei Bedarf selbst um.
            var rate = MixRate(client) % 44100 == 0 ? 44100 : 48000;
            Check(Initialize(client, rate), "Mitschnitt einrichten");
            Check(GetService(client, IID_IAudioCaptureClient, out capture), "Mitschnitt");
            if (_codec == Codec.Aac)
                encoder = new AacEncoder(rate, Channels);
            Check(Start(client), "Mitschnitt starten");
            started = true;

            Log.Info($"Ton: Mitschnitt läuft ({(_codec == Codec.Aac ? "AAC" : "PCM")}, {rate} Hz, {Channels} Kanäle).");
            _onFormat(new Format(_codec, rate, Channels, encoder?.Config), null);
            Pump(capture, encoder);
        }
        catch (Exception ex)
        {
            Log.Warn("Ton: " + ex.Message);
            if (!_stop.IsSet)
                _onFormat(null, "Ton nicht verfügbar: " + ex.Message);
        }
        finally
        {
            if (started) Stop(client);
            encoder?.Dispose();
            Release(ref capture);
            Release(ref client);
            Release(ref device);
            Release(ref enumerator);
            CoUninitialize();
        }
    }

    /// <summary>Alle 10 ms abholen, was die Wiedergabe geliefert hat, und als einen Block weitergeben.</summary>
    private unsafe void Pump(nint capture, AacEncoder? encoder)
    {
        var pcm = new byte[64 * 1024];
        while (!_stop.Wait(10))
        {
            var length = 0;
            while (true)
            {
                var hr = GetNextPacketSize(capture, out var packet);
                if (hr == AUDCLNT_E_DEVICE_INVALIDATED)
                    throw new InvalidOperationException("Das Wiedergabegerät wurde gewechselt – bitte den Ton neu einschalten.");
                Check(hr, "Mitschnitt");
                if (packet == 0) break;
                Check(GetBuffer(capture, out var data, out var frames, out var flags), "Mitschnitt");
                try
                {
                    var bytes = (int)frames * Channels * 2;
                    if (length + bytes > pcm.Length)
                        Array.Resize(ref pcm, Math.Max(pcm.Length * 2, length + bytes));
                    var target = pcm.AsSpan(length, bytes);
                    if ((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                        target.Clear();
                    else
                        ToPcm16(new ReadOnlySpan<float>((void*)data, (int)frames * Channels), target);
                    length += bytes;
                }
                finally { ReleaseBuffer(capture, frames); }
            }
            if (length == 0) continue;
            if (encoder == null)
                Emit(pcm.AsSpan(0, length));
            else
                foreach (var frame in encoder.Encode(pcm.AsSpan(0, length)))
                    Emit(frame);
        }
    }

    private void Emit(ReadOnlySpan<byte> payload)
    {
        var message = new byte[payload.Length + 1];
        message[0] = MessageType;
        payload.CopyTo(message.AsSpan(1));
        _onMessage(message);
    }

    private static void Check(int hr, string step)
    {
        if (hr < 0)
            throw new InvalidOperationException($"{step} fehlgeschlagen (0x{hr:X8}).");
    }

    // --- WASAPI (COM-Vtables) ---

    private static unsafe void** Vtbl(nint p) => *(void***)p;

    private static unsafe void Release(ref nint p)
    {
        if (p == 0) return;
        ((delegate* unmanaged[Stdcall]<nint, uint>)Vtbl(p)[2])(p);
        p = 0;
    }

    private static unsafe int GetDefaultAudioEndpoint(nint enumerator, int flow, int role, out nint device)
    {
        nint result;
        int hr = ((delegate* unmanaged[Stdcall]<nint, int, int, nint*, int>)Vtbl(enumerator)[4])(enumerator, flow, role, &result);
        device = result;
        return hr;
    }

    private static unsafe int Activate(nint device, Guid iid, uint context, out nint iface)
    {
        nint result;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, nint, nint*, int>)Vtbl(device)[3])(device, &iid, context, 0, &result);
        iface = result;
        return hr;
    }

    private static unsafe int MixRate(nint client)
    {
        WAVEFORMATEX* mix;
        Check(((delegate* unmanaged[Stdcall]<nint, WAVEFORMATEX**, int>)Vtbl(client)[8])(client, &mix), "Mix-Format");
        var rate = (int)mix->nSamplesPerSec;
        CoTaskMemFree((nint)mix);
        return rate;
    }

    private static unsafe int Initialize(nint client, int rate)
    {
        var format = new WAVEFORMATEX
        {
            wFormatTag = WAVE_FORMAT_IEEE_FLOAT,
            nChannels = Channels,
            nSamplesPerSec = (uint)rate,
            nAvgBytesPerSec = (uint)(rate * Channels * sizeof(float)),
            nBlockAlign = Channels * sizeof(float),
            wBitsPerSample = 32,
        };
        const uint flags = AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY;
        return ((delegate* unmanaged[Stdcall]<nint, int, uint, long, long, WAVEFORMATEX*, Guid*, int>)Vtbl(client)[3])(
            client, AUDCLNT_SHAREMODE_SHARED, flags, BufferDuration, 0, &format, null);
    }

    private static unsafe int Start(nint client) => ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(client)[10])(client);

    private static unsafe int Stop(nint client) => ((delegate* unmanaged[Stdcall]<nint, int>)Vtbl(client)[11])(client);

    private static unsafe int GetService(nint client, Guid iid, out nint service)
    {
        nint result;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl(client)[14])(client, &iid, &result);
        service = result;
        return hr;
    }

    private static unsafe int GetBuffer(nint capture, out nint data, out uint frames, out uint flags)
    {
        byte* buffer;
        uint count, bufferFlags;
        int hr = ((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, ulong*, ulong*, int>)Vtbl(capture)[3])(
            capture, &buffer, &count, &bufferFlags, null, null);
        (data, frames, flags) = ((nint)buffer, count, bufferFlags);
        return hr;
    }

    private static unsafe int ReleaseBuffer(nint capture, uint frames) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, int>)Vtbl(capture)[4])(capture, frames);

    private static unsafe int GetNextPacketSize(nint capture, out uint frames)
    {
        uint count;
        int hr = ((delegate* unmanaged[Stdcall]<nint, uint*, int>)Vtbl(capture)[5])(capture, &count);
        frames = count;
        return hr;
    }

    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint flags);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();
    [DllImport("ole32.dll")] private static extern void CoTaskMemFree(nint p);

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint instance);

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Der AAC-Encoder von Media Foundation (AAC-LC, rohe Rahmen ohne ADTS-Kopf): 16-Bit-PCM hinein,
    /// je Ausgabe ein AAC-Rahmen heraus.
    /// </summary>
    private sealed class AacEncoder : IDisposable
    {
        private const uint MF_VERSION = 0x0002_0070;
        private const uint MFSTARTUP_LITE = 0x1;
        private const uint MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
        private const uint MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
        private const uint MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;
        private const uint MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100;
        private const uint MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES = 0x200;
        private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
        private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
        private const uint AacBytesPerSecond = 16000; // 128 kbit/s
        private const int HeaacWaveInfoSize = 12;     // HEAACWAVEINFO ohne WAVEFORMATEX, danach die AudioSpecificConfig

        private static readonly Guid CLSID_AACMFTEncoder = new("93AF0C51-2275-45D2-A35B-F2BA21CAED00");
        private static readonly Guid IID_IMFTransform = new("BF94C121-5B05-4E6F-8000-BA598961414D");
        private static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00AA00389B71");
        private static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00AA00389B71");
        private static readonly Guid MF_MT_MAJOR_TYPE = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        private static readonly Guid MF_MT_SUBTYPE = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
        private static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37E48BF5-645E-4C5B-89DE-ADA9E29B696A");
        private static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5FAEEAE7-0290-4C31-9E8A-C534F68D9DBA");
        private static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1AAB75C8-CFEF-451C-AB95-AC034B8E1731");
        private static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322DE230-9EEB-43BD-AB7A-FF412251541D");
        private static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("F2DEB57F-40FA-4764-AA33-ED4F2D1FF669");
        private static readonly Guid MF_MT_AAC_PAYLOAD_TYPE = new("BFBABE79-7434-4D1C-94F0-72A3B9E17188");
        private static readonly Guid MF_MT_USER_DATA = new("B6BC765F-4C3B-40A4-BD51-2535B66FE09D");

        private readonly int _rate;
        private readonly int _channels;
        private readonly bool _started;
        private nint _mft;
        private bool _providesSamples;
        private uint _outputSize;
        private long _frames;

        /// <summary>AudioSpecificConfig des Ausgabeformats.</summary>
        public byte[] Config { get; } = [];

        public AacEncoder(int rate, int channels)
        {
            _rate = rate;
            _channels = channels;
            Check(MFStartup(MF_VERSION, MFSTARTUP_LITE), "Media Foundation");
            _started = true;
            try
            {
                var hr = CoCreateInstance(CLSID_AACMFTEncoder, 0, CLSCTX_INPROC_SERVER, IID_IMFTransform, out _mft);
                if (hr < 0)
                    throw new InvalidOperationException(
                        $"Windows bietet keinen AAC-Encoder an (z. B. Windows-N-Edition ohne Media Feature Pack, 0x{hr:X8}).");
                // Der AAC-Encoder verlangt das Ausgabeformat vor dem Eingabeformat.
                Check(SetType(output: true), "AAC-Ausgabeformat");
                Check(SetType(output: false), "AAC-Eingabeformat");
                Config = ReadConfig();
                ReadStreamInfo();
                Check(ProcessMessage(_mft, MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0), "AAC-Start");
                Check(ProcessMessage(_mft, MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0), "AAC-Start");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>Einen PCM-Block einspeisen und die fertigen AAC-Rahmen abholen.</summary>
        public unsafe List<byte[]> Encode(ReadOnlySpan<byte> pcm)
        {
            var output = new List<byte[]>();
            Check(MFCreateMemoryBuffer((uint)pcm.Length, out var buffer), "AAC-Puffer");
            nint sample = 0;
            try
            {
                Check(Lock(buffer, out var data, out _, out _), "AAC-Puffer");
                pcm.CopyTo(new Span<byte>(data, pcm.Length));
                Unlock(buffer);
                SetCurrentLength(buffer, (uint)pcm.Length);

                Check(MFCreateSample(out sample), "AAC-Eingabe");
                Check(AddBuffer(sample, buffer), "AAC-Eingabe");
                var frames = pcm.Length / (_channels * 2);
                SetSampleTime(sample, _frames * 10_000_000 / _rate);
                SetSampleDuration(sample, (long)frames * 10_000_000 / _rate);
                _frames += frames;

                var hr = ProcessInput(_mft, sample);
                if (hr == MF_E_NOTACCEPTING)
                {
                    Drain(output);
                    hr = ProcessInput(_mft, sample);
                }
                Check(hr, "AAC-Kodierung");
                Drain(output);
            }
            finally
            {
                Release(ref sample);
                Release(ref buffer);
            }
            return output;
        }

        private unsafe void Drain(List<byte[]> output)
        {
            while (true)
            {
                nint sample = 0;
                if (!_providesSamples)
                {
                    Check(MFCreateSample(out sample), "AAC-Ausgabe");
                    Check(MFCreateMemoryBuffer(_outputSize, out var buffer), "AAC-Ausgabe");
                    AddBuffer(sample, buffer);
                    Release(ref buffer);
                }
                var data = new MFT_OUTPUT_DATA_BUFFER { pSample = sample };
                uint status;
                var hr = ((delegate* unmanaged[Stdcall]<nint, uint, uint, MFT_OUTPUT_DATA_BUFFER*, uint*, int>)Vtbl(_mft)[25])(
                    _mft, 0, 1, &data, &status);
                try
                {
                    if (hr == MF_E_TRANSFORM_NEED_MORE_INPUT) return;
                    Check(hr, "AAC-Ausgabe");
                    if (data.pSample != 0 && ReadSample(data.pSample) is { Length: > 0 } frame)
                        output.Add(frame);
                }
                finally
                {
                    Release(ref data.pEvents);
                    if (data.pSample != sample) Release(ref data.pSample);
                    Release(ref sample);
                }
            }
        }

        private static unsafe byte[]? ReadSample(nint sample)
        {
            if (ConvertToContiguousBuffer(sample, out var buffer) < 0)
                return null;
            try
            {
                if (Lock(buffer, out var data, out _, out var length) < 0)
                    return null;
                try { return new ReadOnlySpan<byte>(data, (int)length).ToArray(); }
                finally { Unlock(buffer); }
            }
            finally { Release(ref buffer); }
        }

        private int SetType(bool output)
        {
            Check(MFCreateMediaType(out var type), "Medientyp");
            try
            {
                Check(SetGuid(type, MF_MT_MAJOR_TYPE, MFMediaType_Audio), "Medientyp");
                Check(SetGuid(type, MF_MT_SUBTYPE, output ? MFAudioFormat_AAC : MFAudioFormat_PCM), "Medientyp");
                Set(type, MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
                Set(type, MF_MT_AUDIO_SAMPLES_PER_SECOND, (uint)_rate);
                Set(type, MF_MT_AUDIO_NUM_CHANNELS, (uint)_channels);
                if (output)
                {
                    Set(type, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AacBytesPerSecond);
                    Set(type, MF_MT_AAC_PAYLOAD_TYPE, 0); // rohe AAC-Rahmen
                }
                else
                {
                    Set(type, MF_MT_AUDIO_BLOCK_ALIGNMENT, (uint)(_channels * 2));
                    Set(type, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, (uint)(_rate * _channels * 2));
                }
                return output ? SetOutputType(_mft, type) : SetInputType(_mft, type);
            }
            finally { Release(ref type); }
        }

        /// <summary>AudioSpecificConfig: MF_MT_USER_DATA des Ausgabeformats ohne die 12 Byte HEAACWAVEINFO davor.</summary>
        private byte[] ReadConfig()
        {
            Check(GetOutputCurrentType(_mft, out var type), "AAC-Format");
            try
            {
                if (GetBlob(type, MF_MT_USER_DATA) is not { Length: > HeaacWaveInfoSize } blob)
                    throw new InvalidOperationException("Der AAC-Encoder liefert keine AudioSpecificConfig.");
                return blob[HeaacWaveInfoSize..];
            }
            finally { Release(ref type); }
        }

        private unsafe void ReadStreamInfo()
        {
            MFT_OUTPUT_STREAM_INFO info;
            Check(((delegate* unmanaged[Stdcall]<nint, uint, MFT_OUTPUT_STREAM_INFO*, int>)Vtbl(_mft)[7])(_mft, 0, &info), "AAC-Ausgabepuffer");
            _providesSamples = (info.dwFlags & (MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES)) != 0;
            _outputSize = Math.Max(info.cbSize, 8192);
        }

        public void Dispose()
        {
            if (_mft != 0)
            {
                ProcessMessage(_mft, MFT_MESSAGE_NOTIFY_END_STREAMING, 0);
                Release(ref _mft);
            }
            if (_started)
                MFShutdown();
        }

        // Medien-Foundation-Aufrufe wie beim H.264-Encoder (H264Encoder.Com.cs).

        private static void Set(nint type, Guid key, uint value) => Check(SetUInt32(type, key, value), "Medientyp");

        [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
        [DllImport("mfplat.dll")] private static extern int MFShutdown();
        [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out nint mediaType);
        [DllImport("mfplat.dll")] private static extern int MFCreateSample(out nint sample);
        [DllImport("mfplat.dll")] private static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);

        private struct MFT_OUTPUT_DATA_BUFFER
        {
            public uint dwStreamID;
            public nint pSample;
            public uint dwStatus;
            public nint pEvents;
        }

        private struct MFT_OUTPUT_STREAM_INFO
        {
            public uint dwFlags;
            public uint cbSize;
            public uint cbAlignment;
        }
    }
}
