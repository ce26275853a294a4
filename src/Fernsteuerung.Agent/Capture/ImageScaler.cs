namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// Verkleinert BGRA-Bilder: jeder Zielpunkt ist der Mittelwert des Quellrechtecks, das auf ihn fällt
/// (Box-Filter; beim Vergrößern der nächstgelegene Quellpunkt). Zeilenbänder laufen parallel.
/// </summary>
internal static class ImageScaler
{
    private const int RowsPerBand = 32;

    /// <param name="srcStride">Zeilenabstand der Quelle in Bildpunkten.</param>
    public static unsafe void Scale(uint* src, int srcWidth, int srcHeight, int srcStride, uint* dst, int dstWidth, int dstHeight)
    {
        var columns = Ranges(srcWidth, dstWidth);
        var rows = Ranges(srcHeight, dstHeight);
        nint source = (nint)src, target = (nint)dst;
        var bands = (dstHeight + RowsPerBand - 1) / RowsPerBand;

        void Band(int band)
        {
            var last = Math.Min(dstHeight, (band + 1) * RowsPerBand);
            for (var y = band * RowsPerBand; y < last; y++)
            {
                var (y0, y1) = rows[y];
                var line = (uint*)target + (long)y * dstWidth;
                for (var x = 0; x < dstWidth; x++)
                {
                    var (x0, x1) = columns[x];
                    uint b = 0, g = 0, r = 0, a = 0;
                    for (var sy = y0; sy < y1; sy++)
                    {
                        var p = (uint*)source + (long)sy * srcStride;
                        for (var sx = x0; sx < x1; sx++)
                        {
                            var c = p[sx];
                            b += c & 0xFF;
                            g += (c >> 8) & 0xFF;
                            r += (c >> 16) & 0xFF;
                            a += c >> 24;
                        }
                    }
                    var n = (uint)((x1 - x0) * (y1 - y0));
                    var half = n / 2;
                    line[x] = (b + half) / n | (g + half) / n << 8 | (r + half) / n << 16 | (a + half) / n << 24;
                }
            }
        }

        if (bands == 1)
            Band(0);
        else
            Parallel.For(0, bands, Band);
    }

    /// <summary>Quellbereich [von, bis) je Zielpunkt, mindestens ein Punkt breit.</summary>
    private static (int From, int To)[] Ranges(int source, int target)
    {
        var ranges = new (int, int)[target];
        for (var i = 0; i < target; i++)
        {
            var from = Math.Min((int)((long)i * source / target), source - 1);
            var to = Math.Max(from + 1, (int)((long)(i + 1) * source / target));
            ranges[i] = (from, to);
        }
        return ranges;
    }
}
