/*
 * Captures one frame of the primary monitor and copies it into its own buffer. Over ten frames it
 * paints a moving bar and five fixed color patches into that buffer and encodes each frame. The
 * encoded messages go to stream.bin, a JPEG of the last frame to jpeg.bin, and the patch centers
 * with their colors to expected.json, followed by a console summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Fernsteuerung.Agent.Capture;

// Prüflauf des H.264-Pfads: nimmt den Hauptbildschirm auf, zeichnet einen wandernden
// Streifen und Farbfelder hinein und legt den kodierten Strom, ein JPEG und die
// erwarteten Feldfarben im Verzeichnis ab.
internal static class H264Test
{
    public static unsafe int Run(string dir, string? size = null)
    {
        Directory.CreateDirectory(dir);
        // With no primary monitor the fallback is entry 0 of the list, the combined area of all
        // screens.
        var m = Monitors.Enumerate().FirstOrDefault(mon => mon.Primary) ?? Monitors.Enumerate()[0];
        // Optional eine Größe „BreitexHöhe", höchstens so groß wie der Bildschirm.
        int w = m.Width, h = m.Height;
        var parts = size?.Split('x');
        // Only exactly two numeric parts count, e.g. "1280x720", each capped at the screen size; X
        // and Y stay the same, so the crop starts at the monitor's top left corner.
        if (parts is [var ws, var hs] && int.TryParse(ws, out var ow) && int.TryParse(hs, out var oh))
        {
            m = m with { Width = Math.Min(ow, w), Height = Math.Min(oh, h) };
            w = m.Width;
            h = m.Height;
        }
        using var capturer = new ScreenCapturer();
        // Die DXGI-Spiegelung liefert das erste Bild oft erst nach einigen Versuchen.
        for (int i = 0; i < 40 && !(capturer.Capture(m.X, m.Y, w, h) && capturer.Backend == "DXGI"); i++)
        {
            // The loop stops at the first capture that came from DXGI, or after 40 tries of about
            // 25 ms each; the last capture is used either way.
            Thread.Sleep(25);
        }
        var basis = new uint[w * h];
        // The copy lets the drawing leave the capturer's buffer untouched; rows are packed, w
        // pixels each.
        new ReadOnlySpan<uint>((void*)capturer.Pixels, w * h).CopyTo(basis);

        var feldfarben = new[]
        {
            (0xFFE53935u, "rot"), (0xFF43A047u, "gruen"), (0xFF1E88E5u, "blau"),
            (0xFFFFFFFFu, "weiss"), (0xFF808080u, "grau")
        };
        using var encoder = new VideoStream();

        using var fs = File.Create(Path.Combine(dir, "stream.bin"));
        var zeilen = new List<string>();
        fixed (uint* basisZeiger = basis)
        {
            for (int i = 0; i < 10; i++)
            {
                // x runs 100, 160, …, 640, so the last 200-pixel bar reaches column 839; bars from
                // earlier frames stay in the buffer.
                int x = 100 + i * 60; // der Bewegungsstreifen wandert von Bild zu Bild
                for (int y = h / 3; y < h / 3 + 100; y++)
                {
                    // Frame 0 gets opaque black, and later frames get other colors from the
                    // multiplier.
                    basis.AsSpan(y * w + x, 200).Fill((uint)(0xFF000000 | (i * 2047323)));
                }
                for (int k = 0; k < feldfarben.Length; k++)
                {
                    // Patches are 64×64 at x = 200, 350, 500, 650, 800 on row h/2, and they are
                    // the same in every frame.
                    int fx = 200 + k * 150, fy = h / 2;
                    for (int dy = fy; dy < fy + 64; dy++)
                    {
                        basis.AsSpan(dy * w + fx, 64).Fill(feldfarben[k].Item1);
                    }
                }
                // The pointer stays valid for the whole loop because basis is pinned, and the
                // fills above write into the same memory.
                var nachrichten = encoder.Encode(
                    (nint)basisZeiger, w, h, 100, 85, 30, i == 0, false, default);
                foreach (var n in nachrichten)
                {
                    // Each message is written with a 4-byte length prefix in the machine's byte
                    // order.
                    fs.Write(BitConverter.GetBytes(n.Length));
                    fs.Write(n);
                }
                // A frame counts as a keyframe when bit 0 of the second byte is set in any of its
                // messages.
                zeilen.Add(
                    $"Bild {i}: {nachrichten.Count} Nachricht(en), {nachrichten.Sum(nachricht => nachricht.Length)} Bytes" +
                    (nachrichten.Any(nachricht => (nachricht[1] & 1) != 0) ? ", Schlüsselbild" : ""));
                Thread.Sleep(40); // gut ein Takt bei 30 fps
            }
        }
        using (var still = new FrameEncoder())
        fixed (uint* zeiger = basis)
        {
            // The JPEG shows the buffer after the last frame, with all ten bars painted.
            File.WriteAllBytes(Path.Combine(dir, "jpeg.bin"), still.Encode((nint)zeiger, w, h, 100, 85, true));
        }

        // Mittelpunkt jedes Farbfeldes mit seiner Farbe, zum Abgleich nach dem Dekodieren.
        var erwartet = feldfarben.Select((f, k) => new
        {
            farbe = f.Item2,
            x = 200 + k * 150 + 32,
            y = h / 2 + 32,
            rot = (int)((f.Item1 >> 16) & 0xFF),
            gruen = (int)((f.Item1 >> 8) & 0xFF),
            blau = (int)(f.Item1 & 0xFF)
        });
        // Width and height are rounded down to even values, e.g. 1367 becomes 1366, and each patch
        // center is 32 pixels inside its corner.
        File.WriteAllText(
            Path.Combine(dir, "expected.json"),
            JsonSerializer.Serialize(
                new { breite = w & ~1, hoehe = h & ~1, encoder = encoder.EncoderName, hardware = encoder.Hardware, feldfarben = erwartet }));
        Console.WriteLine($"Encoder: {encoder.EncoderName} ({(encoder.Hardware ? "Grafikkarte" : "Software")})");
        foreach (var z in zeilen)
        {
            Console.WriteLine(z);
        }
        return 0;
    }
}
