using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Native;

/// <summary>
/// Dateiauswahl aus dem Windows-Explorer: wandelt das Format «Shell IDList Array» (CIDA) in
/// Dateipfade um.
///
///   UINT cidl; UINT aoffset[cidl + 1];   // aoffset[0] = Ordner-PIDL, die übrigen relativ dazu
///
/// Die Daten stammen aus einem fremden Prozess und sind nicht vertrauenswürdig – <see cref="ToPaths"/>
/// prüft Anzahl, Offsets und das Ende jeder ID-Liste und wirft nie.
/// </summary>
static class ShellIdList
{
    [DllImport("shell32.dll")]
    private static extern nint ILCombine(nint parent, nint child);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe bool SHGetPathFromIDListEx(nint pidl, char* path, uint length, uint options);

    public static unsafe string[] ToPaths(byte[] cida)
    {
        var paths = new List<string>();
        // size>=8, count>0, count<=10000, Offsets innerhalb des Blocks, jede ID-Liste im Block beendet
        if (cida.Length < 8) return [];
        fixed (byte* blob = cida)
        {
            var count = *(uint*)blob;
            if (count == 0 || count > 10000 || (count + 2) * 4 > cida.Length) return [];
            var offsets = (uint*)(blob + 4);
            for (uint i = 0; i <= count; i++)
                if (offsets[i] >= cida.Length || !Terminated(cida, offsets[i])) return [];
            var parent = (nint)blob + (nint)offsets[0];
            var buffer = new char[32768];
            for (uint i = 1; i <= count; i++)
            {
                var full = ILCombine(parent, (nint)blob + (nint)offsets[i]);
                if (full == 0) continue;
                try
                {
                    fixed (char* target = buffer)
                        if (SHGetPathFromIDListEx(full, target, (uint)buffer.Length, 0))
                            paths.Add(new string(target));
                }
                finally { ILFree(full); }
            }
        }
        return paths.ToArray();
    }

    // SHITEMID: USHORT cb (zählt sich mit), dann die Daten; cb == 0 beendet die Liste.
    private static bool Terminated(byte[] cida, long at)
    {
        while (at + 2 <= cida.Length)
        {
            var cb = BitConverter.ToUInt16(cida, (int)at);
            if (cb == 0) return true;
            at += cb;
        }
        return false;
    }
}
