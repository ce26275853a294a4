using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Fernsteuerung.Agent.Native;

// Bildschirmsperre, Abmelden, Neustart und Herunterfahren aus der Fernsteuerung.
//
// Zwei Wege:
// - Als Benutzerprogramm (Vordergrund) genügt jeweils ein einziger Win32-Aufruf: LockWorkStation zum
//   Sperren, ExitWindowsEx zum Abmelden.
// - Im Dienstmodus starten Sperren und Abmelden ein Windows-Programm (rundll32, shutdown /l) mit dem
//   Token des angemeldeten Benutzers in dessen Sitzung.
// Neustart und Herunterfahren laufen in beiden Fällen über InitiateShutdown mit aktiviertem
// SeShutdownPrivilege.
static class SystemPower
{
    const uint EWX_LOGOFF = 0;
    const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;

    const uint SHUTDOWN_RESTART = 4;
    const uint SHUTDOWN_POWEROFF = 8;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint InitiateShutdownW(string? machine, string? message,
        uint gracePeriod, uint flags, uint reason);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUserW(nint token, string? application,
        char[] commandLine, nint processAttributes, nint threadAttributes, bool inheritHandles,
        uint flags, nint environment, string? currentDirectory,
        ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInfo);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll,
        ref TOKEN_PRIVILEGES state, int length, nint previous, nint returnLength);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct LUID_AND_ATTRIBUTES { public long Luid; public uint Attributes; }
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES { public int PrivilegeCount; public LUID_AND_ATTRIBUTES Privilege; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string? lpReserved; public string? lpDesktop; public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }
    private struct PROCESS_INFORMATION
    {
        public nint hProcess; public nint hThread; public int dwProcessId, dwThreadId;
    }

    private const uint TOKEN_QUERY = 0x8;
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    private const uint SE_PRIVILEGE_ENABLED = 0x2;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint WAIT_OBJECT_0 = 0;
    private const int ERROR_NO_TOKEN = 1008; // Sitzung ohne angemeldeten Benutzer


    public enum Action { Lock, Logoff, Restart, Shutdown }

    public static bool TryParse(string? text, out Action action)
    {
        (var found, action) = text switch
        {
            "lock" => (true, Action.Lock),
            "logoff" => (true, Action.Logoff),
            "restart" => (true, Action.Restart),
            "shutdown" => (true, Action.Shutdown),
            _ => (false, Action.Lock),
        };
        return found;
    }

    public static string Describe(Action action) => action switch
    {
        Action.Lock => "Sperren",
        Action.Logoff => "Abmelden",
        Action.Restart => "Neustart",
        _ => "Herunterfahren",
    };

    /// <param name="serviceMode">
    /// true = Sperren und Abmelden werden über ein Programm in der Sitzung des angemeldeten Benutzers
    /// ausgeführt. false = direkter Win32-Aufruf als Benutzerprogramm.
    /// </param>
    /// <returns>Fehlertext oder null bei Erfolg.</returns>
    public static string? Run(Action action, bool serviceMode)
    {
        try
        {
            return action switch
            {
                Action.Lock => Lock(serviceMode),
                Action.Logoff => Logoff(serviceMode),
                Action.Restart => ShutdownSystem(restart: true),
                _ => ShutdownSystem(restart: false),
            };
        }
        catch (Exception error) { return $"{Describe(action)} nicht möglich: {error.Message}"; }
    }

    private static string? Lock(bool serviceMode)
    {
        if (serviceMode)
            return RunAsUser("rundll32.exe", "user32.dll,LockWorkStation", "Sperren");
        if (!LockWorkStation()) return Failed("Sperren", Marshal.GetLastWin32Error());
        // Sitzung bleibt erhalten; Neuverbindung sieht den Sperrbildschirm.
        return null;
    }

    private static string? Logoff(bool serviceMode)
    {
        if (serviceMode)
            return RunAsUser("shutdown.exe", "/l", "Abmelden");
        if (!ExitWindowsEx(EWX_LOGOFF, SHTDN_REASON_FLAG_PLANNED))
            return Failed("Abmelden", Marshal.GetLastWin32Error());
        return null;
    }

    private static string? ShutdownSystem(bool restart)
    {
        EnablePrivilege("SeShutdownPrivilege");
        var error = InitiateShutdownW(null, null, 0,
            restart ? SHUTDOWN_RESTART : SHUTDOWN_POWEROFF, SHTDN_REASON_FLAG_PLANNED);
        return error != 0 ? Failed(restart ? "Neustart" : "Herunterfahren", (int)error) : null;
    }

    /// <summary>
    /// Ein Windows-Programm aus dem Systemverzeichnis mit dem Token des angemeldeten Benutzers starten
    /// (WTSQueryUserToken/CreateProcessAsUser), damit es auf dessen Desktop läuft.
    /// </summary>
    private static string? RunAsUser(string program, string arguments, string what)
    {
        foreach (var privilege in new[] { "SeTcbPrivilege", "SeAssignPrimaryTokenPrivilege",
                                          "SeIncreaseQuotaPrivilege" })
            EnablePrivilege(privilege);
        uint session;
        using (var self = Process.GetCurrentProcess())
            session = (uint)self.SessionId;

        if (!WTSQueryUserToken(session, out var token))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ERROR_NO_TOKEN) return "Am Ziel-PC ist gerade niemand angemeldet.";
            return Failed(what, error);
        }
        try
        {
            var full = Path.Combine(Environment.SystemDirectory, program);
            var startup = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            var commandLine = $"\"{full}\" {arguments}\0".ToCharArray();
            if (!CreateProcessAsUserW(token, full, commandLine, 0, 0, false,
                CREATE_NO_WINDOW, 0, Environment.SystemDirectory, ref startup, out var info))
                return Failed(what, Marshal.GetLastWin32Error());
            CloseHandle(info.hThread);
            try
            {
                // Nur ein Exitcode ungleich 0 innerhalb von 5 s gilt als Fehler; läuft das Programm
                // länger, gilt es als gestartet.
                if (WaitForSingleObject(info.hProcess, 5000) == WAIT_OBJECT_0
                    && GetExitCodeProcess(info.hProcess, out var exitCode) && exitCode != 0)
                    return Failed(what, (int)exitCode);
                return null;
            }
            finally { CloseHandle(info.hProcess); }
        }
        finally { CloseHandle(token); }
    }

    private static string Failed(string what, int error) =>
        $"{what} nicht möglich: {new Win32Exception(error).Message} (Code {error}).";

    internal static void EnablePrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            return;
        try
        {
            if (!LookupPrivilegeValueW(null, name, out var luid))
                return;
            var state = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Privilege = new LUID_AND_ATTRIBUTES { Luid = luid, Attributes = SE_PRIVILEGE_ENABLED },
            };
            AdjustTokenPrivileges(token, false, ref state, Marshal.SizeOf<TOKEN_PRIVILEGES>(), 0, 0);
        }
        finally { CloseHandle(token); }
    }
}
