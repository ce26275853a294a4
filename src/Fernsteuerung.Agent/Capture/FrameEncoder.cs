/*
 * Turns a BGRA screen image into a binary frame message of JPEG-compressed rectangles, covering
 * only the regions that differ from the last encoded image. Encode can first downscale into a
 * reused pinned buffer; EncodeFrame then compares the image with the stored previous one per
 * 64-pixel tile, BuildRects merges changed tiles into rectangles, and BuildMessage splits large
 * rectangles into bands, encodes them in parallel and writes the message. The previous pixels,
 * tile grid, low-quality flags and change timestamps stay on the instance between calls, so each
 * call builds on the result of the one before. Tiles sent at reduced quality during quick
 * successive large changes are sent again at the requested quality once the image has stayed
 * unchanged for the refine delay.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// Baut die Frame-Nachricht des Stream-Protokolls:
/// byte MessageType (1), ushort LE frameWidth, ushort LE frameHeight, ushort LE tileCount, je Tile:
/// ushort LE X, ushort LE Y, ushort LE width, ushort LE height, uint LE jpegLength, JPEG-Bytes.
/// Alle Maße in Frame-Pixeln. Geänderte 64er-Frame-Kacheln werden zu zusammenhängenden Rechtecken
/// zusammengelegt – ohne Änderung wird ein Frame gar nicht gebaut.
/// </summary>
internal sealed class FrameEncoder : IDisposable
{
    public const byte FrameMessageType = 0x01;
    public const int Tile = 64;

    /// <summary>Qualität und Zeitfenster in ms der Bewegungsphase (großflächige Wechsel kurz nacheinander),
    /// Wartezeit in ms bis zum Nachschärfen und Pixel je parallel kodiertem Teil.</summary>
    private const int MotionQuality = 55, MotionWindowMs = 300, RefineDelayMs = 250, PixelsPerPart = 262_144;

    // Höchstzahl parallel kodierter Teile je Rechteck
    private static readonly int MaxParts = Math.Clamp(Environment.ProcessorCount, 1, 8);
    /// <summary>
    /// Copy of the last encoded image, packed with a stride equal to its width; it only matches the
    /// current frame when the size is unchanged.
    /// </summary>
    private uint[] _previous = [];
    private int _prevWidth, _prevHeight, _tilesX, _tilesY, _lowQualityCount;
    /// <summary>
    /// One flag per tile for tiles last sent at motion quality; _lowQualityCount is kept equal to
    /// the number of true entries.
    /// </summary>
    private bool[] _lowQuality = [];
    /// <summary>
    /// Millisecond timestamps from Environment.TickCount64 of the last change and of the last
    /// change that touched more than about 3 % of tiles.
    /// </summary>
    private long _lastChange, _lastBigChange;
    private PinnedImage? _scaled;

    /// <summary>Frame-Nachricht aus dem BGRA-Bild von <paramref name="pixels"/>; null, wenn nichts zu senden ist.</summary>
    public unsafe byte[]? Encode(nint pixels, int width, int height, int scalePercent, int quality, bool forceFull)
    {
        var source = (uint*)pixels;
        var sourceStride = width;
        if (scalePercent < 100)
        {
            // Example: 1920 × 1080 at 50 % gives 960 × 540; Math.Max keeps at least one pixel for
            // very small percentages.
            var scaledWidth = Math.Max(1, width * scalePercent / 100);
            var scaledHeight = Math.Max(1, height * scalePercent / 100);
            // The scaled buffer is reused and only reallocated when the target size changes.
            if (_scaled == null || _scaled.Width != scaledWidth || _scaled.Height != scaledHeight)
            {
                _scaled = new PinnedImage(scaledWidth, scaledHeight);
            }
            ImageScaler.Scale(source, width, height, width, _scaled.Pixels, scaledWidth, scaledHeight);
            source = _scaled.Pixels;
            // The scaled buffer is tightly packed, so from here on the stride equals the scaled
            // width.
            sourceStride = width = scaledWidth;
            height = scaledHeight;
        }

        // Quality is kept within 10..100, so 5 becomes 10 and 120 becomes 100.
        return EncodeFrame(source, sourceStride, width, height, Math.Clamp(quality, 10, 100), forceFull);
    }

    private unsafe byte[]? EncodeFrame(uint* current, int stride, int w, int h, int quality, bool forceFull)
    {
        var now = Environment.TickCount64;
        // On the first call _prevWidth and _prevHeight are 0, so any real image counts as resized
        // and is sent in full.
        var resized = w != _prevWidth || h != _prevHeight;
        if (resized)
        {
            // Ceiling division so partial edge tiles count: 1920 gives 30 columns, 1080 gives 17
            // rows (the last one 56 pixels high).
            _tilesX = (w + Tile - 1) / Tile;
            _tilesY = (h + Tile - 1) / Tile;
            _lowQuality = new bool[_tilesX * _tilesY];
            _lowQualityCount = 0;
        }
        var tiles = _tilesX * _tilesY;
        // A resized frame skips the diff because _previous no longer has the current layout.
        var full = forceFull || resized;

        bool[]? mask = null;
        var changedTiles = tiles;
        if (!full)
        {
            mask = new bool[tiles];
            // Safe to diff only because a non-full frame has the same size as the image stored in
            // _previous.
            changedTiles = Diff(current, stride, w, h, mask);
            if (changedTiles == 0)
            {
                // unverändert – in niedriger Qualität gesendete Kacheln nachschärfen
                if (_lowQualityCount > 0 && now - _lastChange >= RefineDelayMs)
                {
                    var pending = BuildRects(_lowQuality, w, h);
                    Array.Clear(_lowQuality);
                    _lowQualityCount = 0;
                    return BuildMessage(current, stride, pending, quality, w, h);
                }
                return null;
            }
        }

        // Example with 510 tiles: 16 changed tiles give 528 > 510 and count as large, 15 give 495
        // and do not.
        var largeChange = changedTiles * 33 > tiles;          // ≈ >3 % der Kacheln
        // Only a large change arriving within 300 ms of the previous large change is gated; the
        // first one of a burst and every full frame keep the requested quality.
        var belowMotionGate = !full && largeChange && now - _lastBigChange < MotionWindowMs;
        if (largeChange)
        {
            _lastBigChange = now;
        }
        _lastChange = now;

        List<Rect> rects;
        // Example with 510 tiles: 256 changed give 512 > 510, so the whole frame is sent as one
        // rectangle.
        if (full || changedTiles * 2 > tiles)
        {
            // mehr als die Hälfte der Kacheln geändert – ein umschließendes Rechteck genügt
            rects = [new Rect(0, 0, w, h)];
            // Every tile is now sent at the same quality, so all flags are set or all cleared
            // together.
            Array.Fill(_lowQuality, belowMotionGate);
            _lowQualityCount = belowMotionGate ? tiles : 0;
        }
        else
        {
            rects = BuildRects(mask!, w, h);
            // Only tiles sent now change their flag; unchanged low-quality tiles keep theirs for
            // later refinement, and the count moves by one per flip to stay in step.
            for (var i = 0; i < tiles; i++)
            {
                if (mask![i] && _lowQuality[i] != belowMotionGate)
                {
                    _lowQuality[i] = belowMotionGate;
                    _lowQualityCount += belowMotionGate ? 1 : -1;
                }
            }
        }

        if (_previous.Length != w * h)
        {
            _previous = new uint[w * h];
        }
        for (var y = 0; y < h; y++)
        {
            // Copied row by row because the source stride can exceed w; the long cast keeps the
            // pointer offset from overflowing int.
            new ReadOnlySpan<uint>(current + (long)y * stride, w).CopyTo(_previous.AsSpan(y * w, w));
        }
        _prevWidth = w;
        _prevHeight = h;

        // Motion frames are capped at 55: quality 80 is sent at 55, while 40 stays 40.
        return BuildMessage(current, stride, rects, belowMotionGate ? Math.Min(quality, MotionQuality) : quality, w, h);
    }

    /// <summary>Kodiert die in <paramref name="mask"/> markierten Kacheln ohne Vergleich mit einem Vorbild.</summary>
    public static unsafe byte[] EncodeTiles(uint* frame, int stride, int width, int height, bool[] mask, int tilesX, int tilesY, int quality)
        => BuildMessage(frame, stride, BuildRects(mask, tilesX, tilesY, width, height), quality, width, height);

    /// <summary>
    /// Pins _previous for the pointer-based comparison; the mask must be freshly cleared.
    /// </summary>
    private unsafe int Diff(uint* current, int stride, int w, int h, bool[] changed)
    {
        fixed (uint* prev = _previous)
        {
            return DiffTiles(current, stride, prev, w, h, _tilesX, changed);
        }
    }

    /// <summary>
    /// Uses the tile grid of the current frame size.
    /// </summary>
    private unsafe List<Rect> BuildRects(bool[] mask, int width, int height)
        => BuildRects(mask, _tilesX, _tilesY, width, height);

    /// <summary>Vergleicht das Frame mit einem vorherigen Bild gleicher Größe (Pixel-Stride = Bildbreite).</summary>
    public static unsafe int DiffTiles(uint* current, int stride, uint* previous, int w, int h, int tilesX, bool[] changed)
    {
        // Returns only the number of tiles newly set in changed; tiles already marked are skipped,
        // so each counts once. Identical rows are skipped after one whole-row comparison.
        var changedTiles = 0;
        for (var y = 0; y < h; y++)
        {
            var a = new ReadOnlySpan<uint>(current + (long)y * stride, w);
            var b = new ReadOnlySpan<uint>(previous + (long)y * w, w);
            if (a.SequenceEqual(b))
            {
                continue;
            }
            // Row y falls in tile row y / 64, so rows 0..63 share the first mask row.
            var rowBase = y / Tile * tilesX;
            for (var tx = 0; tx < tilesX; tx++)
            {
                if (changed[rowBase + tx])
                {
                    continue;
                }
                var x = tx * Tile;
                // The last column can be narrower: with w = 1000, tile 15 starts at 960 and
                // compares 40 pixels.
                var len = Math.Min(Tile, w - x);
                if (!a.Slice(x, len).SequenceEqual(b.Slice(x, len)))
                {
                    changed[rowBase + tx] = true;
                    changedTiles++;
                }
            }
        }
        return changedTiles;
    }

    /// <summary>
    /// Finds runs of consecutive marked tiles per row; a run with exactly the same start and end
    /// columns as a run in the row directly above extends that rectangle downwards, otherwise it
    /// starts a new one. Rectangles are kept in tile units with exclusive end column and row.
    /// Example: columns 2..4 marked in rows 0 and 1 give one rectangle (2, 0, 5, 2); if row 1 had
    /// columns 2..5 it would get its own rectangle.
    /// </summary>
    public static List<Rect> BuildRects(bool[] mask, int tilesX, int tilesY, int width, int height)
    {
        // Zusammenhängende Kachelläufe je Zeile, mit gleichen Läufen der Vorzeile verschmelzen
        var rects = new List<(int col, int firstRow, int lastCol, int lastRow)>();
        var active = new Dictionary<(int, int), int>();
        for (var row = 0; row < tilesY; row++)
        {
            var spans = new Dictionary<(int, int), int>();
            var col = 0;
            while (col < tilesX)
            {
                if (!mask[row * tilesX + col])
                {
                    col++;
                    continue;
                }
                var start = col;
                while (col < tilesX && mask[row * tilesX + col])
                {
                    col++;
                }
                var key = (start, col);
                if (active.TryGetValue(key, out var index))
                {
                    var (c, firstRow, lastCol, _) = rects[index];
                    rects[index] = (c, firstRow, lastCol, row + 1);
                    spans[key] = index;
                }
                else
                {
                    rects.Add((start, row, col, row + 1));
                    spans[key] = rects.Count - 1;
                }
            }
            // Only runs of the row just processed may be extended, so merged rectangles are always
            // vertically contiguous.
            active = spans;
        }

        var result = new List<Rect>(rects.Count);
        foreach (var (c, firstRow, lastCol, lastRow) in rects)
        {
            var x = c * Tile;
            var y = firstRow * Tile;
            // Converted to pixels and clipped to the image: with width 1000 an end column of 16
            // gives 1024, cut back to 1000.
            result.Add(new Rect(x, y, Math.Min(width, lastCol * Tile) - x, Math.Min(height, lastRow * Tile) - y));
        }
        return result;
    }

    private static unsafe byte[] BuildMessage(uint* frame, int stride, List<Rect> rects, int quality,
        int w, int h)
    {
        // Große Rechtecke in Streifen (Vielfache der Kachelhöhe) teilen, die parallel kodiert werden;
        // die Anzahl der Streifen folgt der Fläche.
        var parts = new List<Rect>(rects.Count);
        foreach (var rect in rects)
        {
            // One part per 262 144 pixels, at least 1 and at most MaxParts: 1920 × 1080 = 2 073
            // 600 pixels gives 7.
            var workers = (int)Math.Clamp((long)rect.W * rect.H / PixelsPerPart, 1, MaxParts);
            if (workers == 1)
            {
                parts.Add(rect);
                continue;
            }
            // Band height is the even share rounded up to a multiple of 64: 1080 / 7 → 155 → 192,
            // giving bands at 0, 192, …, 960 — six parts, the last 120 pixels high, so there can
            // be fewer parts than workers.
            var band = ((rect.H + workers - 1) / workers + Tile - 1) / Tile * Tile;
            for (var y = rect.Y; y < rect.Y + rect.H; y += band)
            {
                parts.Add(new Rect(rect.X, y, rect.W, Math.Min(band, rect.Y + rect.H - y)));
            }
        }

        // The full444 flag passed to WicJpeg.Encode is true for quality 85 and above.
        var full444 = quality >= 85;
        var encoded = new byte[parts.Count][];
        var pixels = (nint)frame;
        // A single part is encoded on the calling thread without Parallel.For.
        if (parts.Count == 1)
        {
            Encode(0);
        }
        else
        {
            // Each worker writes only its own slot, so the JPEGs stay in part order.
            Parallel.For(0, parts.Count, Encode);
        }

        void Encode(int i)
        {
            var part = parts[i];
            encoded[i] = WicJpeg.Encode((uint*)pixels, stride, part.X, part.Y, part.W, part.H, quality, full444);
        }

        // Header is 1 + 2 + 2 + 2 bytes; each part adds a 12-byte header (four ushorts and a uint)
        // plus its JPEG.
        var size = 7; // type + width + height + count
        foreach (var part in encoded)
        {
            size += 12 + part.Length;
        }

        var message = new byte[size];
        var span = message.AsSpan();
        span[0] = FrameMessageType;
        // The ushort casts keep only the low 16 bits of width, height, part count and coordinates.
        BinaryPrimitives.WriteUInt16LittleEndian(span[1..], (ushort)w);
        BinaryPrimitives.WriteUInt16LittleEndian(span[3..], (ushort)h);
        BinaryPrimitives.WriteUInt16LittleEndian(span[5..], (ushort)parts.Count);
        var pos = 7;
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var jpeg = encoded[i];
            BinaryPrimitives.WriteUInt16LittleEndian(span[pos..], (ushort)part.X);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(pos + 2)..], (ushort)part.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(pos + 4)..], (ushort)part.W);
            BinaryPrimitives.WriteUInt16LittleEndian(span[(pos + 6)..], (ushort)part.H);
            BinaryPrimitives.WriteUInt32LittleEndian(span[(pos + 8)..], (uint)jpeg.Length);
            pos += 12;
            jpeg.CopyTo(span[pos..]);
            pos += jpeg.Length;
        }
        return message;
    }

    /// <summary>
    /// Pixel rectangle within the (possibly scaled) frame.
    /// </summary>
    internal readonly record struct Rect(int X, int Y, int W, int H);

    /// <summary>
    /// Drops the scaled buffer; the previous image and tile state stay on the instance.
    /// </summary>
    public void Dispose()
    {
        _scaled = null;
    }
}
