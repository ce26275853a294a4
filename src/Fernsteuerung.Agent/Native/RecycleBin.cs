using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Native;

/// <summary>
/// Löschen in den Windows-Papierkorb. SHFileOperation ist die klassische Entsprechung zu dem, was der
/// Windows-Explorer beim Löschen tut: Papierkorb-Flag, Auswahl als Block, ohne Rückfragen und
/// Fortschrittsdialoge.
///
/// Vorgänge in den Papierkorb lassen sich in Windows rückgängig machen – ein <b>endgültiges</b> Löschen
/// (Umschalt + Entf im Explorer) gibt es hier nicht: wer eine Datei für immer entfernen möchte, kann
/// sie zuerst in den Papierkorb legen und dort entleeren.
/// </summary>
static class RecycleBin
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCTW
    {
        public nint hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public nint hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW operation);

    /// <returns>
    /// Fehlertext oder null bei Erfolg (SHFileOperation: 0 = ok, sonst ein Fehlercode).
    /// </returns>
    public static string? Delete(IEnumerable<string> paths)
    {
        // Liste: jeder Pfad null-terminiert, am Ende eine zusätzliche Null-Markierung (\0\0).
        var from = string.Concat(paths.Select(p => p + "\0"));
        if (from.Length == 0) return null;
        var operation = new SHFILEOPSTRUCTW
        {
            wFunc = FO_DELETE,
            pFrom = from,
            fFlags = FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_SILENT | FOF_NOCONFIRMATION,
        };
        var result = SHFileOperationW(ref operation);
        if (result == 0) return operation.fAnyOperationsAborted != 0 ? "abgebrochen" : null;
        return result switch
        {
            121 or 124 => "Pfad zu lang oder ungültig",
            117 => "abgebrochen",
            5 or 120 => "keine Berechtigung",
            2 or 3 => "nicht mehr vorhanden",
            0x10000 => "nicht möglich (Windows meldet einen allgemeinen Fehler)",
            var code => $"Windows meldet Fehler {code}",
        };
    }
}
