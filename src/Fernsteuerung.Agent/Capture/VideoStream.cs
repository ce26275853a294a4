using System.Buffers.Binary;
using System.Diagnostics;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// H.264-Strecke einer Sitzung auf <see cref="H264Encoder"/>: verkleinert und rechnet das BGRA-Bild im
/// Prozessor nach NV12 um oder nimmt die NV12-Textur der Grafikkarte (<see cref="GpuInput"/>), und baut
/// die Nachricht Typ 2: byte 2, byte Flags (Bit 0 Schlüsselbild), ushort LE Breite, ushort LE Höhe,
/// dann die Annex-B-Zugriffseinheit. Größe, Bildrate, Qualität oder Scharf-Modus neu: neuer Encoder.
/// </summary>
internal sealed class VideoStream : IDisposable
{
    public const byte MessageType = 2;
    private const int HeaderSize = 6;

    /// <summary>Größte Kantenlänge und Fläche, die H.264-Encoder und -Decoder (Level 5.1) sicher verarbeiten.</summary>
    private const int MaxSide = 4096, MaxPixels = 4096 * 2304;

    /// <summary>Mindestqualität im Scharf-Modus: Schrift bleibt auch bei Bewegung klar.</summary>
    private const int SharpQuality = 95;

    private const long ReportIntervalMs = 60_000;

    /// <summary>Kodier-Varianten in der Reihenfolge, in der sie versucht werden: Grafikkarte (sonst Software)
    /// mit konstanter Qualität, Grafikkarte über die Bitrate, nur Software.</summary>
    public static IReadOnlyList<(bool Hardware, bool ConstantQuality, string Label)> Strategies { get; } =
    [
        (true, true, "Grafikkarte"),
        (true, false, "Grafikkarte über Bitrate"),
        (false, true, "Software"),
    ];

    private H264Encoder? _encoder;
    private int _strategy;
    private bool _sharp;
    private bool _gpuPath, _gpuRefused;
    private int _gpuGeneration;
    private bool _keyFrameWanted;
    private long _framesEncoded;
    private long _lastTimestamp = -1;
    private readonly long _start = Stopwatch.GetTimestamp();
    private PinnedImage? _scaled;
    private readonly Queue<byte[]> _queued = new();
    private bool _disposed;

    private long _reportStart = Environment.TickCount64;
    private int _reportFrames;
    private long _reportBytes, _scaleTicks, _convertTicks, _encodeTicks;

    /// <summary>Scharf-Modus (Text): kodiert mit mindestens Qualität 95.</summary>
    public bool SharpMode { set => _sharp = value; }

    public string EncoderName => _encoder?.Name ?? "";

    public bool Hardware => _encoder?.Hardware ?? false;

    /// <summary>Ob der Encoder die NV12-Textur direkt von der Grafikkarte liest.</summary>
    public bool GpuPath => _encoder != null && _gpuPath;

    /// <summary>Ob sich die Umrechnung auf der Grafikkarte lohnt; false, sobald der Encoder Texturen ablehnt.</summary>
    public bool WantsGpu => !_gpuRefused;

    /// <summary>Kodiergröße: der Anteil <paramref name="scalePercent"/> der Quelle, gerade, höchstens so groß wie
    /// die Quelle und innerhalb von 4096 Bildpunkten Kantenlänge und Level-5.1-Fläche.</summary>
    public static (int Width, int Height) TargetSize(int width, int height, int scalePercent)
    {
        var scale = Math.Clamp(scalePercent, 1, 100);
        long w = Math.Max(2, width * scale / 100), h = Math.Max(2, height * scale / 100);
        if (w > MaxSide) (w, h) = (MaxSide, h * MaxSide / w);
        if (h > MaxSide) (w, h) = (w * MaxSide / h, MaxSide);
        if (w * h > MaxPixels)
        {
            var factor = Math.Sqrt((double)MaxPixels / (w * h));
            (w, h) = ((long)(w * factor), (long)(h * factor));
        }
        return ((int)Math.Min(w & ~1, width & ~1), (int)Math.Min(h & ~1, height & ~1));
    }

    /// <summary>Welcher Encoder sich öffnen lässt (für die Diagnose).</summary>
    public static (string? Encoder, bool Hardware, string? Error) Probe()
    {
        string? error = null;
        foreach (var (hardware, constantQuality, _) in Strategies)
        {
            try
            {
                using var encoder = H264Encoder.Create(640, 360, 30, 85, hardware, constantQuality);
                return (encoder.Name, encoder.Hardware, null);
            }
            catch (Exception ex)
            {
                error ??= ex.Message;
            }
        }
        return (null, false, error);
    }

    /// <summary>
    /// Kodiert ein Bild (BGRA, Zeilenabstand = Breite) oder, falls vorhanden und erwünscht, die NV12-Textur aus
    /// <paramref name="gpu"/>. Liefert höchstens eine Nachricht, außer <paramref name="creditFree"/> erlaubt
    /// mehr; übrige Nachrichten gehen beim nächsten Aufruf hinaus, der dann kein neues Bild kodiert.
    /// </summary>
    public List<byte[]> Encode(nint pixels, int width, int height, int scalePercent, int quality, int fps,
        bool forceKeyFrame, bool creditFree, GpuInput gpu)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _keyFrameWanted |= forceKeyFrame;
        if (_queued.Count == 0)
        {
            foreach (var message in EncodeFrame(pixels, width, height, scalePercent, quality, fps, gpu))
                _queued.Enqueue(message);
        }

        var messages = new List<byte[]>();
        while (_queued.Count > 0 && (messages.Count == 0 || creditFree))
            messages.Add(_queued.Dequeue());
        return messages;
    }

    /// <summary>Bericht über Bilder, Größe und Zeiten je Schritt, höchstens einmal pro Minute; sonst null.</summary>
    public string? TakeTimingReport()
    {
        var elapsed = Environment.TickCount64 - _reportStart;
        if (_encoder == null || _reportFrames == 0 || elapsed < ReportIntervalMs)
            return null;
        double PerFrame(long ticks) => ticks * 1000.0 / Stopwatch.Frequency / _reportFrames;
        var text = $"H.264 über {_encoder.Name}: {_reportFrames} Bilder in {elapsed / 1000} s, Ø {_reportBytes / _reportFrames / 1024} KB; " +
                   $"je Bild {PerFrame(_scaleTicks):0.0} ms Verkleinern, {PerFrame(_convertTicks):0.0} ms Umrechnen, " +
                   $"{PerFrame(_encodeTicks - _convertTicks):0.0} ms Kodieren" +
                   (_gpuPath ? " (Umrechnung auf der Grafikkarte)." : ".");
        _reportStart = Environment.TickCount64;
        _reportFrames = 0;
        _reportBytes = _scaleTicks = _convertTicks = _encodeTicks = 0;
        return text;
    }

    private List<byte[]> EncodeFrame(nint pixels, int width, int height, int scalePercent, int quality, int fps, GpuInput gpu)
    {
        var (w, h) = TargetSize(width, height, scalePercent);
        fps = Math.Clamp(fps, 1, 60);
        if (_sharp)
            quality = Math.Max(quality, SharpQuality);
        try
        {
            return EncodeWith(pixels, width, height, w, h, quality, fps, gpu);
        }
        catch (Exception ex) when (_encoder != null && (_gpuPath || _strategy + 1 < Strategies.Count))
        {
            // Erst die Textur-Eingabe aufgeben, dann die nächste Kodier-Variante versuchen.
            if (_gpuPath)
            {
                _gpuRefused = true;
                Log.Warn($"H.264 mit dem Bild direkt von der Grafikkarte fehlgeschlagen ({ex.Message}) – Umrechnung im Prozessor.");
            }
            else
            {
                Log.Warn($"H.264 über {_encoder.Name} fehlgeschlagen ({ex.Message}) – nächster Versuch: {Strategies[_strategy + 1].Label}.");
                _strategy++;
            }
            CloseEncoder();
            return EncodeWith(pixels, width, height, w, h, quality, fps, GpuInput.None);
        }
    }

    private unsafe List<byte[]> EncodeWith(nint pixels, int width, int height, int w, int h, int quality, int fps, GpuInput gpu)
    {
        var useGpu = gpu.Available && !_gpuRefused;
        // Ohne Schlüsselbild-Anforderung beim Encoder beginnt nur ein neuer Encoder mit einem Schlüsselbild.
        if (_encoder is not { } encoder || encoder.Width != w || encoder.Height != h || encoder.Fps != fps
            || encoder.Quality != quality || _gpuPath != useGpu || (useGpu && _gpuGeneration != gpu.Generation)
            || (_keyFrameWanted && _framesEncoded > 0 && !encoder.SupportsKeyFrameRequest))
        {
            encoder = Open(w, h, fps, quality, useGpu ? gpu : GpuInput.None);
        }

        var first = _framesEncoded == 0;
        var key = _keyFrameWanted || first;
        _lastTimestamp = Math.Max(Stopwatch.GetElapsedTime(_start).Ticks, _lastTimestamp + 1);
        List<H264Encoder.Frame> frames;
        if (_gpuPath)
        {
            var started = Stopwatch.GetTimestamp();
            frames = encoder.EncodeTexture(gpu.Nv12, _lastTimestamp, key);
            _encodeTicks += Stopwatch.GetTimestamp() - started;
        }
        else
        {
            var (source, stride) = Prepare(pixels, width, height, w, h);
            var started = Stopwatch.GetTimestamp();
            frames = encoder.Encode(buffer =>
            {
                var converting = Stopwatch.GetTimestamp();
                Nv12.FromBgra((uint*)source, stride, w, h, (byte*)buffer);
                _convertTicks += Stopwatch.GetTimestamp() - converting;
            }, _lastTimestamp, key);
            _encodeTicks += Stopwatch.GetTimestamp() - started;
        }
        _framesEncoded++;
        if (first || encoder.SupportsKeyFrameRequest)
            _keyFrameWanted = false;

        var messages = new List<byte[]>(frames.Count);
        foreach (var frame in frames)
        {
            var message = new byte[HeaderSize + frame.Data.Length];
            message[0] = MessageType;
            message[1] = frame.KeyFrame ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(2), (ushort)encoder.Width);
            BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(4), (ushort)encoder.Height);
            frame.Data.CopyTo(message, HeaderSize);
            messages.Add(message);
            _reportBytes += message.Length;
        }
        _reportFrames++;
        return messages;
    }

    /// <summary>Quelle für die NV12-Umrechnung: das Bild selbst (ungerade Kante bleibt weg) oder die verkleinerte Kopie.</summary>
    private unsafe (nint Source, int Stride) Prepare(nint pixels, int width, int height, int w, int h)
    {
        if (w == (width & ~1) && h == (height & ~1))
            return (pixels, width);
        if (_scaled is not { } scaled || scaled.Width != w || scaled.Height != h)
            _scaled = scaled = new PinnedImage(w, h);
        var started = Stopwatch.GetTimestamp();
        ImageScaler.Scale((uint*)pixels, width, height, width, scaled.Pixels, w, h);
        _scaleTicks += Stopwatch.GetTimestamp() - started;
        return ((nint)scaled.Pixels, w);
    }

    /// <summary>Öffnet einen Encoder mit der ersten noch nicht gescheiterten Kodier-Variante.</summary>
    private H264Encoder Open(int w, int h, int fps, int quality, GpuInput gpu)
    {
        CloseEncoder();
        Exception? error = null;
        for (; _strategy < Strategies.Count; _strategy++)
        {
            var (hardware, constantQuality, label) = Strategies[_strategy];
            try
            {
                var encoder = H264Encoder.Create(w, h, fps, quality, hardware, constantQuality, gpu.DeviceManager);
                _encoder = encoder;
                // Texturen liest nur ein Grafikkarten-Encoder, der den DXGI-Geräte-Manager angenommen hat.
                _gpuPath = gpu.Available && encoder.GpuInput;
                if (!encoder.Hardware || (gpu.Available && !encoder.GpuInput))
                    _gpuRefused = true;
                _gpuGeneration = gpu.Generation;
                _framesEncoded = 0;
                return encoder;
            }
            catch (Exception ex)
            {
                error = ex;
                Log.Warn($"H.264-Variante „{label}“ nicht nutzbar: {ex.Message}");
            }
        }
        _strategy = 0;
        throw new InvalidOperationException(error?.Message ?? "Kein H.264-Encoder verfügbar.", error);
    }

    private void CloseEncoder()
    {
        _encoder?.Dispose();
        _encoder = null;
        _gpuPath = false;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        CloseEncoder();
        _queued.Clear();
        _scaled = null;
    }
}
