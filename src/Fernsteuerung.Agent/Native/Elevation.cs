using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Native;

/// <summary>
/// Rechte dieses Prozesses und des Vordergrundfensters. Windows verwirft Eingaben an Fenster
/// mit höherer Integritätsstufe (UIPI) – dann lässt sich das Fenster nicht fernsteuern.
/// </summary>
internal static class Elevation
{
    // Integritätsstufen (RID der Mandatory-Label-SID).
    private const int LowRid = 0x1000, MediumRid = 0x2000, HighRid = 0x3000, SystemRid = 0x4000, ProtectedRid = 0x5000;

    private const int TokenElevation = 20, TokenIntegrityLevel = 25;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>Vordergrundfenster: Programm, seine Integritätsstufe (null = kein Zugriff) und ob es Eingaben sperrt.</summary>
    internal sealed record ForegroundInfo(string AppName, int? Level, bool BlocksInput);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern unsafe bool GetTokenInformation(nint token, int infoClass, void* info, int length, out int returnLength);

    [DllImport("advapi32.dll")]
    private static extern unsafe byte* GetSidSubAuthorityCount(nint sid);

    [DllImport("advapi32.dll")]
    private static extern unsafe uint* GetSidSubAuthority(nint sid, uint index);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>Ob dieser Prozess mit erhöhten Rechten (Administrator oder System) läuft.</summary>
    public static bool IsElevated { get; } = OwnToken(ReadElevated) ?? false;

    /// <summary>Integritätsstufe dieses Prozesses (0x2000 mittel, 0x3000 hoch, 0x4000 System).</summary>
    public static int OwnLevel { get; } = OwnToken(ReadLevel) ?? MediumRid;

    public static string LevelName(int level) => level switch
    {
        < LowRid => "nicht vertrauenswürdig",
        < MediumRid => "niedrig",
        < HighRid => "mittel",
        < SystemRid => "hoch",
        < ProtectedRid => "System",
        _ => "geschützter Prozess",
    };

    /// <summary>Das Vordergrundfenster; null, wenn keins da ist oder es diesem Prozess gehört.</summary>
    public static ForegroundInfo? Foreground()
    {
        var window = GetForegroundWindow();
        if (window == 0)
            return null;
        GetWindowThreadProcessId(window, out var pid);
        if (pid == 0 || pid == (uint)Environment.ProcessId)
            return null;

        int? level = null;
        var process = Win32.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process != 0)
        {
            try
            {
                if (Win32.OpenProcessToken(process, TOKEN_QUERY, out var token))
                {
                    try { level = ReadLevel(token); }
                    finally { Win32.CloseHandle(token); }
                }
            }
            finally { Win32.CloseHandle(process); }
        }
        // Ohne Zugriff auf das Token läuft das Fenster in aller Regel mit Adminrechten.
        return new ForegroundInfo(AppName(pid), level, (level ?? HighRid) > OwnLevel);
    }

    private static string AppName(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception)
        {
            return $"Prozess {pid}";
        }
    }

    private static T? OwnToken<T>(Func<nint, T?> read) where T : struct
    {
        if (!Win32.OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out var token))
            return null;
        try { return read(token); }
        finally { Win32.CloseHandle(token); }
    }

    private static unsafe bool? ReadElevated(nint token)
    {
        int elevated; // TOKEN_ELEVATION.TokenIsElevated
        return GetTokenInformation(token, TokenElevation, &elevated, sizeof(int), out _) ? elevated != 0 : null;
    }

    private static unsafe int? ReadLevel(nint token)
    {
        // TOKEN_MANDATORY_LABEL: SID_AND_ATTRIBUTES mit der Label-SID, deren letzte Unterautorität die Stufe ist.
        GetTokenInformation(token, TokenIntegrityLevel, null, 0, out var size);
        if (size <= 0 || size > 256)
            return null;
        var buffer = stackalloc byte[size];
        if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, size, out _))
            return null;
        var sid = *(nint*)buffer;
        var count = *GetSidSubAuthorityCount(sid);
        return count == 0 ? null : (int)*GetSidSubAuthority(sid, (uint)(count - 1));
    }
}
