/*
 * Creates, opens and signals named Windows events that the processes of one installation use to
 * find and wake each other. BaseName and NameFor turn a purpose and a data folder into an event
 * name, so every process using the same folder arrives at the same name. Create makes or joins an
 * auto- or manual-reset event with a security descriptor taken from an SDDL string, and it reports
 * whether the event was new. Exists and TrySignal open an event by name only briefly. Each wrapper
 * owns its handle and closes it on Dispose.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Fernsteuerung.Agent.Config;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Ein benanntes Windows-Ereignis (nach dem Erstellen nicht signalisiert) – die
/// gemeinsamen Signale der Prozesse eines Welrovan-Exemplars.
/// </summary>
internal sealed class NamedSignal : WaitHandle
{
    // Zugriff für jedermann (auch niedrige Integrität), nur für System und Administratoren,
    // nur für System.
    public const string OpenSddl = "D:(A;;0x1F0003;;;WD)S:(ML;;NW;;;LW)";
    /// <summary>
    /// Callers pass this to limit who may open the event. A process without those rights fails to
    /// open it in TrySignal and gets false.
    /// </summary>
    public const string AdminSddl = "D:(A;;0x1F0003;;;SY)(A;;0x1F0003;;;BA)";
    public const string SystemSddl = "D:(A;;0x1F0003;;;SY)";

    /// <summary>ERROR_ALREADY_EXISTS beim Anlegen: Das Ereignis existierte bereits.</summary>
    private const int ErrorAlreadyExists = 183;
    private const uint EventModifyState = 0x0002;
    private const uint Synchronize = 0x00100000;


    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_ATTRIBUTES
    {
        public int nLength;
        public nint lpSecurityDescriptor;
        public int bInheritHandle;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
        string sddl, uint revision, out nint descriptor, nint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateEventW(ref SECURITY_ATTRIBUTES attributes,
        [MarshalAs(UnmanagedType.Bool)] bool manualReset,
        [MarshalAs(UnmanagedType.Bool)] bool initialState, string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenEventW(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetEvent(nint handle);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// The SafeWaitHandle owns the handle, so disposing the wrapper closes it, and WaitOne on the
    /// wrapper waits on the event.
    /// </summary>
    private NamedSignal(nint handle) => SafeWaitHandle = new SafeWaitHandle(handle, ownsHandle: true);

    /// <summary>
    /// Der qualifizierte Name eines Ereignisses. Sitzungsübergreifend muss der Namensraum
    /// ausdrücklich genannt werden (Dienst-Prozesse liegen in Sitzung 0, die Programme in
    /// den angemeldeten Sitzungen – ohne „Global\" sähen sie die Signale nicht).
    /// </summary>
    public static string NameFor(string purpose, string dataDir, bool global) =>
        (global ? "Global" : "Local") + "\\" + BaseName(purpose, dataDir);

    /// <summary>Der namensraumlose Kern eines Ereignis-Namens (für den Dienst).</summary>
    public static string BaseName(string purpose, string dataDir)
    {
        var suffix = "";
        if (!ConfigStore.IsDefault(dataDir))
        {
            // The full path is upper-cased first, so folders that differ only in letter case share
            // one name. The first 6 hash bytes give 12 hex characters, e.g. "Welrovan-Instanz-"
            // followed by those 12 characters. The default folder gets no suffix and stays
            // "Welrovan-Instanz".
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDir).ToUpperInvariant()));
            suffix = "-" + Convert.ToHexString(hash, 0, 6);
        }
        return "Welrovan-" + purpose + suffix;
    }

    public static NamedSignal Create(string name, out bool createdNew, string sddl = OpenSddl,
        bool manualReset = false)
    {
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out var descriptor, 0))
            throw new InvalidOperationException("Sicherheitsbeschreibung ungültig.");
        try
        {
            var attrs = new SECURITY_ATTRIBUTES
            {
                nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(),
                lpSecurityDescriptor = descriptor,
            };
            var handle = CreateEventW(ref attrs, manualReset, initialState: false, name);
            // This is read straight after the call, before any other call can overwrite the last
            // error. On success it tells whether the name already existed; in that case the handle
            // refers to the existing event.
            var error = Marshal.GetLastWin32Error();
            if (handle == nint.Zero)
                throw new InvalidOperationException($"Ereignis {name} nicht anlegbar (Fehler {error}).");
            createdNew = error != ErrorAlreadyExists;
            return new NamedSignal(handle);
        }
        finally
        {
            // The descriptor from the conversion is freed here in every case, including when
            // CreateEventW fails.
            LocalFree(descriptor);
        }
    }

    public static bool Exists(string name)
    {
        // Opens with synchronize access only and closes the handle at once. Any failure to open
        // reads as false, not just a missing event.
        var handle = OpenEventW(Synchronize, false, name);
        if (handle == nint.Zero)
            return false;
        new NamedSignal(handle).Dispose();
        return true;
    }

    public static bool TrySignal(string name)
    {
        // SetEvent needs modify-state access. The handle is closed again after one Set.
        var handle = OpenEventW(EventModifyState | Synchronize, false, name);
        if (handle == nint.Zero)
            return false;
        using var signal = new NamedSignal(handle);
        return signal.Set();
    }

    public bool Set() => SetEvent(SafeWaitHandle.DangerousGetHandle());
}
