using System.Buffers.Binary;
using Fernsteuerung.Agent.Capture;
using Fernsteuerung.Agent.Input;
using Fernsteuerung.Agent.Native;
using Xunit;

namespace Welrovan.Tests;

public sealed class InputTests
{
    [Fact]
    public void PngSizeComesFromTheHeader()
    {
        Assert.True(ClipboardService.TryPngSize(Png(3, 2), out var width, out var height));
        Assert.Equal((3, 2), (width, height));
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("zero")]
    public void BrokenPngHasNoSize(string damage)
    {
        var png = Png(3, 2);
        switch (damage)
        {
            case "signature": png[1] = (byte)'J'; break;
            case "zero": BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), 0); break;
        }

        Assert.False(ClipboardService.TryPngSize(png, out var width, out var height));
        Assert.Equal((0, 0), (width, height));
    }

    [Fact]
    public void ExplorerSelectionWhoseItemListRunsPastTheBlockGivesNoPaths()
    {
        // cidl 1, Ordner-Liste bei 12 (sofort beendet), Datei-Liste bei 14 ohne Ende im Block
        byte[] cida = [1, 0, 0, 0, 12, 0, 0, 0, 14, 0, 0, 0, 0, 0, 4, 0, 65, 66, 4, 0];
        Assert.Empty(ShellIdList.ToPaths(cida));
    }

    [Fact]
    public void FloatSamplesBecomeClampedLittleEndianPcm()
    {
        var pcm = new byte[10];
        AudioStream.ToPcm16([0f, 1f, -1f, 1.5f, -2f], pcm);
        Assert.Equal(new byte[] { 0x00, 0x00, 0xFF, 0x7F, 0x01, 0x80, 0xFF, 0x7F, 0x01, 0x80 }, pcm);
    }

    [Fact]
    public void ComboPressesInOrderAndReleasesInReverseSkippingUnknownCodes()
    {
        var inputs = InputInjector.ComboInputs(["ControlLeft", "Unbekannt", "ArrowUp"]);

        // SCANCODE 0x08, EXTENDEDKEY 0x01, KEYUP 0x02
        Assert.Equal(new (ushort, uint)[] { (0x1D, 0x08), (0x48, 0x09), (0x48, 0x0B), (0x1D, 0x0A) },
            inputs.Select(i => (i.u.ki.wScan, i.u.ki.dwFlags)));
    }

    [Theory]
    [InlineData("AudioVolumeMute", 0xAD, 0x01u)]
    [InlineData("Pause", 0x13, 0x00u)]
    public void VirtualKeyOnlyEntriesAreExtendedExceptPause(string code, int vk, uint flags)
    {
        var input = InputInjector.KeyInput(KeyMap.ByCode[code], down: true);
        Assert.Equal(((ushort)vk, (ushort)0, flags), (input.u.ki.wVk, input.u.ki.wScan, input.u.ki.dwFlags));
    }

    /// <summary>Der Anfang eines PNG, so weit TryPngSize ihn liest: Signatur und IHDR mit Breite und Höhe.</summary>
    private static byte[] Png(int width, int height)
    {
        var png = new byte[24];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 }.CopyTo(png, 0);
        "IHDR"u8.CopyTo(png.AsSpan(12));
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        return png;
    }
}
