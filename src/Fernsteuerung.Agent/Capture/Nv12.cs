namespace Fernsteuerung.Agent.Capture;

/// <summary>
/// Umrechnung BGRA → NV12 im Prozessor (BT.709 wie die Angabe an den Kodierer, begrenzter Bereich 16–235): erst die Helligkeitsebene
/// (Breite × Höhe), dann die Farbebene mit abwechselnd U und V, je 2×2 Bildpunkte gemittelt.
/// </summary>
internal static class Nv12
{
    private const int RowPairsPerBand = 32;

    /// <param name="srcStride">Zeilenabstand der Quelle in Bildpunkten.</param>
    /// <param name="width">Gerade Breite.</param>
    /// <param name="height">Gerade Höhe.</param>
    public static unsafe void FromBgra(uint* src, int srcStride, int width, int height, byte* dst)
    {
        nint source = (nint)src, target = (nint)dst;
        var pairs = height / 2;
        var bands = (pairs + RowPairsPerBand - 1) / RowPairsPerBand;

        void Band(int band)
        {
            var last = Math.Min(pairs, (band + 1) * RowPairsPerBand);
            for (var pair = band * RowPairsPerBand; pair < last; pair++)
            {
                var top = (uint*)source + (long)pair * 2 * srcStride;
                var bottom = top + srcStride;
                var yTop = (byte*)target + (long)pair * 2 * width;
                var yBottom = yTop + width;
                var uv = (byte*)target + (long)width * height + (long)pair * width;
                for (var x = 0; x < width; x += 2)
                {
                    uint p0 = top[x], p1 = top[x + 1], p2 = bottom[x], p3 = bottom[x + 1];
                    yTop[x] = Luma(p0);
                    yTop[x + 1] = Luma(p1);
                    yBottom[x] = Luma(p2);
                    yBottom[x + 1] = Luma(p3);

                    var b = (int)(((p0 & 0xFF) + (p1 & 0xFF) + (p2 & 0xFF) + (p3 & 0xFF) + 2) >> 2);
                    var g = (int)((((p0 >> 8) & 0xFF) + ((p1 >> 8) & 0xFF) + ((p2 >> 8) & 0xFF) + ((p3 >> 8) & 0xFF) + 2) >> 2);
                    var r = (int)((((p0 >> 16) & 0xFF) + ((p1 >> 16) & 0xFF) + ((p2 >> 16) & 0xFF) + ((p3 >> 16) & 0xFF) + 2) >> 2);
                    uv[x] = (byte)(((-26 * r - 87 * g + 112 * b + 128) >> 8) + 128);
                    uv[x + 1] = (byte)(((112 * r - 102 * g - 10 * b + 128) >> 8) + 128);
                }
            }
        }

        if (bands <= 1)
            Band(0);
        else
            Parallel.For(0, bands, Band);
    }

    private static byte Luma(uint c)
    {
        int b = (int)(c & 0xFF), g = (int)((c >> 8) & 0xFF), r = (int)((c >> 16) & 0xFF);
        return (byte)(((47 * r + 157 * g + 16 * b + 128) >> 8) + 16);
    }
}
