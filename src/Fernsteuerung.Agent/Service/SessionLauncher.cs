using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Fernsteuerung.Agent.Native;
using Microsoft.Win32.SafeHandles;

namespace Fernsteuerung.Agent.Service;

/// <summary>
/// Startet aus dem Dienst ein Programm als SYSTEM in einer Windows-Sitzung: das eigene Token wird verdoppelt,
/// bekommt die Sitzungsnummer und startet den Prozess auf deren Desktop „winsta0\default“.
/// </summary>
internal static class SessionLauncher
{
    /// <summary>Startet <paramref name="exePath"/> mit <paramref name="arguments"/> in Sitzung <paramref name="sessionId"/>;
    /// das Handle taugt zum Warten auf das Ende des Prozesses.</summary>
    public static SafeProcessHandle Start(uint sessionId, string exePath, string arguments)
    {
        var own = IntPtr.Zero;
        var primary = IntPtr.Zero;
        var environment = IntPtr.Zero;
        try
        {
            if (!Win32.OpenProcessToken(GetCurrentProcess(), TOKEN_DUPLICATE | TOKEN_QUERY, out own))
                throw Failure("OpenProcessToken");
            if (!DuplicateTokenEx(own, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary))
                throw Failure("DuplicateTokenEx");
            if (!SetTokenInformation(primary, TokenSessionId, ref sessionId, sizeof(uint)))
                throw Failure("SetTokenInformation(TokenSessionId)");
            if (!CreateEnvironmentBlock(out environment, primary, false))
                throw Failure("CreateEnvironmentBlock");

            var startup = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
            };
            // CreateProcessW darf die Befehlszeile verändern: sie braucht einen eigenen Puffer
            var commandLine = new StringBuilder($"\"{exePath}\" {arguments}");
            if (!CreateProcessAsUser(primary, exePath, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT, environment, Path.GetDirectoryName(exePath), ref startup, out var process))
                throw Failure("CreateProcessAsUser");
            Win32.CloseHandle(process.hThread);
            return new SafeProcessHandle(process.hProcess, ownsHandle: true);
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) Win32.CloseHandle(primary);
            if (own != IntPtr.Zero) Win32.CloseHandle(own);
        }
    }

    private static Win32Exception Failure(string call)
    {
        var error = Marshal.GetLastWin32Error();
        return new Win32Exception(error, $"{call} fehlgeschlagen: {new Win32Exception(error).Message}");
    }

    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
        IntPtr environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInfo);
}
