using Fernsteuerung.Agent.Capture;
using Xunit;

namespace Welrovan.Tests;

public class CaptureTests
{
    [Fact]
    public unsafe void ChangedTilesMergeIntoRectangles()
    {
        // 150×100 Bildpunkte = 3×2 Kacheln; geändert: links oben und unten (ein Lauf über zwei Zeilen), rechts oben am Rand.
        const int w = 150, h = 100;
        var previous = new uint[w * h];
        var current = new uint[w * h];
        current[5 * w + 5] = current[70 * w + 5] = current[63 * w + 149] = 0xFFFFFFFF;
        var mask = new bool[6];

        int changed;
        fixed (uint* c = current, p = previous)
            changed = FrameEncoder.DiffTiles(c, w, p, w, h, 3, mask);
        var rects = FrameEncoder.BuildRects(mask, 3, 2, w, h);

        Assert.Equal(3, changed);
        Assert.Equal([new(0, 0, 64, 100), new(128, 0, 22, 64)], rects);
    }

    [Fact]
    public unsafe void ScaleAveragesSourceBoxesAndSkipsStridePadding()
    {
        // 4×2 Bildpunkte in Zeilen zu 5 (die fünfte Spalte gehört nicht zum Bild) → 2×1
        uint[] source =
        [
            0xFF000000, 0xFFFFFFFF, 0xFF102030, 0xFF102030, 0x12345678,
            0xFF000000, 0xFFFFFFFF, 0xFF506070, 0xFF506070, 0x12345678,
        ];
        var target = new PinnedImage(2, 1);
        fixed (uint* src = source)
            ImageScaler.Scale(src, 4, 2, 5, target.Pixels, 2, 1);

        Assert.Equal(0xFF808080u, target.Pixels[0]);
        Assert.Equal(0xFF304050u, target.Pixels[1]);
    }

    [Fact]
    public unsafe void Nv12HasLumaPlaneThenAveragedInterleavedChroma()
    {
        const uint white = 0xFFFFFFFF, black = 0xFF000000, red = 0xFFFF0000, blue = 0xFF0000FF, gray = 0xFF808080;
        uint[] source =
        [
            white, black, gray, gray, 0x12345678,
            red, blue, gray, gray, 0x12345678,
        ];
        var nv12 = new byte[4 * 2 * 3 / 2];
        fixed (uint* src = source)
        fixed (byte* dst = nv12)
            Nv12.FromBgra(src, 5, 4, 2, dst);

        // BT.709: Y = 16 + (47R + 157G + 16B + 128) >> 8; Farbe aus dem Mittel (R 128, G 64, B 128) bzw. Grau
        byte[] expected = [235, 16, 126, 126, 63, 32, 126, 126, 149, 154, 128, 128];
        Assert.Equal(expected, nv12);
    }

    [Theory]
    [InlineData(1921, 1081, 100, 1920, 1080)]
    [InlineData(1366, 768, 50, 682, 384)]
    [InlineData(7680, 2160, 100, 4096, 1152)]
    public void TargetSizeIsEvenAndNeverAboveTheSource(int width, int height, int scale, int expectedWidth, int expectedHeight)
    {
        Assert.Equal((expectedWidth, expectedHeight), VideoStream.TargetSize(width, height, scale));
    }
}
