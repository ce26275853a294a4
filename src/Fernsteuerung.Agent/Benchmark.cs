/*
 * Runs a console performance test of the sending side and prints one row per step. It times GDI
 * screen capture with and without CAPTUREBLT, DXGI capture, full-screen frame comparison and
 * copying, JPEG encoding (whole and in parallel bands), downscaling and each H.264 variant. Each
 * timing goes through Measure, which makes one untimed call and then averages the rest, and Row
 * formats the result. All later steps reuse the pixels from the last capture.
 */
using System.Diagnostics;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Capture;
using Fernsteuerung.Agent.Native;
using Microsoft.Win32;

namespace Fernsteuerung.Agent;

/// <summary>
/// Diagnose: misst, wo der Senderechner Zeit verbringt – Bildschirmaufnahme, Bildvergleich,
/// JPEG- und H.264-Kodierung. So zeigt sich direkt, welcher Verarbeitungsschritt die Bildrate
/// begrenzt.
/// </summary>
internal static class Benchmark
{
    /// <summary>
    /// Passes null, so the report never adds the note about running connections.
    /// </summary>
    public static void Run() => Run(null);

    /// <summary>
    /// Wie <see cref="Run()"/>. Ist DXGI hier nicht messbar, meldet der Bericht zusätzlich, wenn
    /// laufende Verbindungen den Bildschirm bereits über die Grafikkarte aufnehmen.
    /// </summary>
    public static unsafe void Run(Func<int>? activeConnections)
    {
        // Takes the primary monitor, otherwise the first one listed; with no monitors at all, the
        // index throws.
        var monitor = Monitors.Enumerate().FirstOrDefault(m => m.Primary) ?? Monitors.Enumerate()[0];
        int w = monitor.Width, h = monitor.Height;
        Console.WriteLine();
        Console.WriteLine("  Welrovan – Leistungstest");
        Console.WriteLine("  ===========================");
        Console.WriteLine($"  Prozessor:  {CpuName()} ({Environment.ProcessorCount} Threads)");
        Console.WriteLine($"  Bildschirm: {w}×{h}");
        Console.WriteLine();

        // The capturer is shared by all capture measurements and is disposed when Run returns.
        using var capturer = new ScreenCapturer { UseDxgi = false };
        capturer.UseCaptureBlt = true;
        double gdiWithBlt = Measure(20, () => capturer.Capture(monitor.X, monitor.Y, w, h));
        capturer.UseCaptureBlt = false;
        double gdiPlain   = Measure(20, () => capturer.Capture(monitor.X, monitor.Y, w, h));
        Row("Aufnahme GDI mit CAPTUREBLT", gdiWithBlt);
        Row("Aufnahme GDI ohne CAPTUREBLT", gdiPlain);

        capturer.UseDxgi = true; capturer.UseCaptureBlt = true;
        // Warm-up for DXGI: up to 60 captures with 25 ms pauses, about 1.5 s, until the backend
        // switches to DXGI; the "1,5 s" in the message below comes from this loop.
        for (int i = 0; i < 60 && capturer.Backend != "DXGI"; i++)
        { capturer.Capture(monitor.X, monitor.Y, w, h); Thread.Sleep(25); }
        // Always measured, but the value is only printed if the backend actually became DXGI.
        double dxgi = Measure(30, () => capturer.Capture(monitor.X, monitor.Y, w, h));
        if (capturer.Backend == "DXGI")
            Row("Aufnahme DXGI (Grafikkarte)", dxgi, "← wird verwendet");
        else
        {
            // DxgiReady without a DXGI backend means it started but delivered no new image;
            // otherwise the stored error is described.
            string why = capturer.DxgiReady
                ? "kein neues Bild in 1,5 s (Bildschirm unverändert)"
                : Fernsteuerung.Agent.Capture.DxgiDuplicator.Describe(capturer.DxgiError);
            Row("Aufnahme DXGI (Grafikkarte)", 0, "hier nicht messbar: " + why);
            int active = activeConnections?.Invoke() ?? 0;
            // The hint about connections appears only when DXGI could not start here and the
            // callback reports at least one connection.
            if (active > 0 && !capturer.DxgiReady)
            {
                Console.WriteLine($"  {"",-42}            → {(active == 1 ? "Die laufende Verbindung nimmt" : $"Die {active} laufenden Verbindungen nehmen")} den Bildschirm bereits");
                Console.WriteLine($"  {"",-42}              über die Grafikkarte auf – im Betrieb ist DXGI also aktiv.");
                Console.WriteLine($"  {"",-42}              Für den Messwert ohne Verbindung testen (am Ziel-PC selbst).");
            }
        }

        // Copies the pixels of the last capture into a managed array. This relies on
        // capturer.Pixels pointing to w*h values.
        var frame = new uint[w * h];
        new ReadOnlySpan<uint>((void*)capturer.Pixels, w * h).CopyTo(frame);
        // The comparison base is identical to the frame, so SequenceEqual has to scan every row
        // completely. This is the most expensive case.
        var previous = (uint[])frame.Clone();
        // Compares row by row and discards the result; only the time counts.
        double compare = Measure(20, () => { for (int r = 0; r < h; r++) frame.AsSpan(r * w, w).SequenceEqual(previous.AsSpan(r * w, w)); });
        Row("Vergleich mit Vorbild (ganzer Bildschirm)", compare);
        double copy = Measure(20, () => frame.AsSpan().CopyTo(previous));
        Row("Kopie als Vergleichsbasis", copy);
        Console.WriteLine();

        // Pins the frame for the encoders. The address is kept as nint because a fixed local
        // cannot be used inside the lambdas below.
        fixed (uint* pixels = frame)
        {
            nint basePtr = (nint)pixels;
            // Vollständiger Bildschirm (4:4:4) vs. Bewegungsbereich (4:2:0): bei 4:2:0 sind die Farben
            // nur halb aufgelöst – die Zeile zeigt, wie viel Leistung diese Abkürzung spart.
            foreach (var (q, full, mode) in new[] { (85, true, "Hoch 85, 4:4:4"), (70, false, "Mittel 70, 4:2:0"), (55, false, "Bewegung 55, 4:2:0") })
            {
                long size = 0;
                // size holds the byte length of the last run; it is only used for the KB figure in
                // the row.
                double fullMs = Measure(5, () => size = WicJpeg.Encode((uint*)basePtr, w, 0, 0, w, h, q, full).Length);
                int workers = Math.Clamp(Environment.ProcessorCount, 1, 8);
                // Example with 8 threads and h = 1080: 1087 / 8 = 135 rows, rounded up to 192 on
                // the next line, giving count = 1271 / 192 = 6 bands.
                int bandHeight = (h + workers - 1) / workers;
                bandHeight = (bandHeight + 63) / 64 * 64;   // Bänder auf Vielfache von 64 Zeilen
                int count = (h + bandHeight - 1) / bandHeight;
                // Die Bänder laufen parallel, alle aus derselben Aufnahme.
                double parallelMs = Measure(5, () => System.Threading.Tasks.Parallel.For(0, count, i =>
                {
                    int y = i * bandHeight;
                    // Clips the last band. In the example, band 5 starts at y = 960 and gets n =
                    // 120 rows.
                    int n = Math.Min(h, y + bandHeight) - y;
                    WicJpeg.Encode((uint*)basePtr, w, 0, y, w, n, q, full);
                }));
                Row($"JPEG ganzer Bildschirm, {mode}", fullMs, $"{size / 1024} KB, parallel: {parallelMs,5:0.0} ms");
            }
            Console.WriteLine();
            // Target buffers for downscaling; their sizes match the width and height passed to
            // ImageScaler.Scale.
            var threeQuarter = new PinnedImage(w * 3 / 4, h * 3 / 4);
            var half = new PinnedImage(w / 2, h / 2);
            Row("Verkleinern auf 75 % (Bildgröße)", Measure(5, () => ImageScaler.Scale((uint*)basePtr, w, h, w, threeQuarter.Pixels, w * 3 / 4, h * 3 / 4)));
            Row("Verkleinern auf 50 % (Bildgröße)", Measure(5, () => ImageScaler.Scale((uint*)basePtr, w, h, w, half.Pixels, w / 2, h / 2)));
            Console.WriteLine();
            // Receives the original width, which MeasureH264 keeps as the row stride while it
            // rounds the encoded size down to even numbers.
            MeasureH264(pixels, w, h);
        }
        Console.WriteLine();
        Console.WriteLine("  Je kleiner die Zeiten, desto flüssiger. Bei 30 Bildern/s stehen pro Bild 33 ms zur Verfügung.");
        Console.WriteLine();
    }

    /// <summary>Der Messbericht als Text (ohne Konsolenfenster).</summary>
    public static string RunText(Func<int>? activeConnections = null) => DesktopWorker.RunOnce(() =>
        ConsoleOutput.Capture(() => { Run(activeConnections); }));

    /// <summary>
    /// Misst die H.264-Strecke: die Umrechnung von BGRA nach NV12, dann je Kodier-Variante den
    /// Schritt des Senders je Bild (Umrechnung und Kodieren). Ein kleiner Bereich bewegt sich wie
    /// ein Mauszeiger im Bild; nur das erste Bild ist ein Schlüsselbild.
    /// </summary>
    private static unsafe void MeasureH264(uint* frame, int width, int height)
    {
        // Clears the lowest bit so both sides are even, for example 1365 becomes 1364. The NV12
        // buffer needs this because its chroma plane covers 2×2 pixel blocks.
        int w = width & ~1, h = height & ~1;
        try
        {
            // NV12 size: w*h bytes of luma plus half as many again for the interleaved chroma,
            // which is 1.5 × w × h.
            var nv12 = new byte[w * h * 3 / 2];
            fixed (byte* dst = nv12)
            {
                nint dstPtr = (nint)dst;
                double convert = Measure(10, () => Nv12.FromBgra(frame, width, w, h, (byte*)dstPtr));
                Row("H.264: Umrechnung BGRA → NV12", convert);
            }
        }
        catch (Exception ex) { Row("H.264: Umrechnung BGRA → NV12", 0, "Fehler: " + ex.Message); return; }

        // Each strategy gets its own encoder. If one fails to create or to encode, only its own
        // row shows the error and the loop moves on.
        foreach (var (preferHardware, constantQuality, label) in VideoStream.Strategies)
        {
            string name = "H.264 " + label;
            H264Encoder? encoder;
            try { encoder = H264Encoder.Create(w, h, 30, 85, preferHardware, constantQuality); }
            catch (Exception ex) { Row(name, 0, "nicht verfügbar: " + ex.Message); continue; }
            using (encoder)
            {
                // When a hardware variant falls back to a software encoder, it is reported as
                // unavailable rather than timed.
                if (preferHardware && !encoder.Hardware) { Row(name, 0, "keine Grafikkarten-Kodierung vorhanden"); continue; }
                // Eigene Kopie des Bildes je Kodier-Variante, damit das bewegte Fenster das Original nicht verändert.
                var current = new uint[width * h];
                // Copies only the first h rows, at full stride width, because only those are
                // converted.
                new ReadOnlySpan<uint>(frame, width * h).CopyTo(current);
                int frames = 0; long bytes = 0, keyBytes = 0; long ticks = 0;
                int step = 0;
                try
                {
                    fixed (uint* src = current)
                    {
                        nint srcPtr = (nint)src;
                        void Produce(bool key)
                        {
                            // ein kleines Fenster, das sich im Bild bewegt (wie der Mauszeiger)
                            int px = (step++ * 40) % Math.Max(1, w - 200);
                            for (int y = h / 4; y < h / 4 + 120; y++)
                                new Span<uint>((uint*)srcPtr + (long)y * width + px, 200).Fill(0xFF000000u | (uint)((step * 2654435761L) >> 8));
                            // The encoder calls the delegate to write NV12 into its own buffer and
                            // may return no frame, or several, for one input.
                            foreach (var f in encoder.Encode(dst => Nv12.FromBgra((uint*)srcPtr, width, w, h, (byte*)dst), ticks, key))
                            {
                                frames++; bytes += f.Data.Length;
                                if (f.KeyFrame) keyBytes = Math.Max(keyBytes, f.Data.Length);
                            }
                            // Advances the timestamp by a fixed step for every input frame,
                            // whether or not any output came out.
                            ticks += 333_333;
                        }

                        Produce(true);   // das erste Bild ist immer ein Schlüsselbild
                        // Discards the output of the untimed key frame. keyBytes is kept so the
                        // key-frame size still appears in the row.
                        frames = 0; bytes = 0;
                        var stopwatch = Stopwatch.StartNew();
                        for (int i = 0; i < 30; i++) Produce(false);
                        // Average per frame, including drawing the rectangle, the NV12 conversion
                        // and encoding.
                        double ms = stopwatch.Elapsed.TotalMilliseconds / 30;
                        string quality = encoder.ConstantQuality ? "konstante Qualität" : "Bitrate";
                        // Fewer than 30 frames of output means the encoder held some frames back,
                        // so they are shown as delayed.
                        Row(name, ms, $"{encoder.Name}, {quality}, Ø {(frames > 0 ? bytes / frames / 1024 : 0)} KB/Bild, " +
                                      $"Schlüsselbild {keyBytes / 1024} KB" +
                                      (frames < 30 ? $", {30 - frames} Bild(er) verzögert" : "") +
                                      (encoder.StreamChanges > 0 ? $", {encoder.StreamChanges}× Formatwechsel" : ""));
                    }
                }
                catch (Exception ex) { Row(name, 0, encoder.Name + ": Fehler beim Kodieren – " + ex.Message); }
            }
        }
    }

    /// <summary>Führt eine Anweisung aus und gibt den mittleren Aufwand in Millisekunden zurück.</summary>
    private static double Measure(int runs, Action action)
    {
        // An untimed first call so that one-time setup costs do not skew the average.
        action();
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < runs; i++) action();
        return sw.Elapsed.TotalMilliseconds / runs;
    }

    /// <summary>
    /// A value of zero or less prints a dash instead of a time, which the error and unavailable
    /// rows rely on.
    /// </summary>
    private static void Row(string label, double ms, string extra = "")
        => Console.WriteLine($"  {label,-42} {(ms > 0 ? $"{ms,6:0.0} ms" : "     –   ")}  {extra}");

    /// <summary>
    /// Reads the CPU name from the registry entry for the first processor. A missing value or any
    /// exception gives "unbekannt".
    /// </summary>
    private static string CpuName()
    {
        try
        {
            using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (cpu?.GetValue("ProcessorNameString") as string)?.Trim() ?? "unbekannt";
        } catch { return "unbekannt"; }
    }
}
