using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Capture;

/// <summary>BGRA-Bild in einem fest angehefteten Feld; der Zeiger bleibt für die Lebensdauer gültig.</summary>
internal sealed unsafe class PinnedImage
{
    private readonly uint[] _pixels;

    public PinnedImage(int width, int height)
    {
        Width = width;
        Height = height;
        _pixels = GC.AllocateArray<uint>(width * height, pinned: true);
        Pixels = (uint*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(_pixels));
    }

    public int Width { get; }
    public int Height { get; }
    public uint* Pixels { get; }
}
