using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Fernsteuerung.Agent.Native;

/// <summary>
/// Arbeit im Namen des Benutzers am Bildschirm: Läuft der Agent als SYSTEM unter dem Dienst, mit dem
/// Token des an der Konsole angemeldeten Benutzers (und unter dessen Identität), sonst mit dem eigenen.
/// So gelten seine Ordner und seine Rechte, nicht die von SYSTEM.
/// </summary>
internal static class UserSession
{
    private const int ERROR_NO_TOKEN = 1008;
    private const uint NoConsoleSession = 0xFFFFFFFF;
    private static readonly Guid FOLDERID_Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>Am Ziel-PC ist niemand angemeldet (Anmeldebildschirm).</summary>
    public sealed class NoUserException() : Exception("Am Ziel-PC ist gerade niemand angemeldet.");

    /// <summary>
    /// Führt <paramref name="work"/> mit dem Token des Benutzers aus: im Dienstbetrieb
    /// (<paramref name="serviceMode"/>) mit dem des Konsolen-Benutzers und unter dessen Identität,
    /// sonst mit dem eigenen.
    /// </summary>
    public static T Run<T>(bool serviceMode, Func<SafeAccessTokenHandle, T> work)
    {
        if (!serviceMode)
        {
            using var own = WindowsIdentity.GetCurrent();
            return work(own.AccessToken);
        }
        var session = WTSGetActiveConsoleSessionId();
        if (session == NoConsoleSession)
            throw new NoUserException();
        if (!WTSQueryUserToken(session, out var token))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ERROR_NO_TOKEN)
                throw new NoUserException();
            throw new Win32Exception(error, $"Das Anmelde-Token des Benutzers ist nicht erhältlich (Fehler {error}).");
        }
        using var user = token;
        return WindowsIdentity.RunImpersonated(user, () => work(user));
    }

    /// <summary>Pfad eines bekannten Ordners (FOLDERID_…) des Benutzers zu <paramref name="token"/>.</summary>
    public static string KnownFolder(SafeAccessTokenHandle token, Guid knownFolderId)
    {
        var hr = SHGetKnownFolderPath(knownFolderId, 0, token, out var path);
        try
        {
            if (hr < 0 || path == 0)
                throw new IOException($"Windows kennt diesen Ordner des Benutzers nicht (0x{hr:X8}).");
            return Marshal.PtrToStringUni(path)!;
        }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    /// <summary>Der Downloads-Ordner des Benutzers zu <paramref name="token"/>.</summary>
    public static string DownloadsFolder(SafeAccessTokenHandle token) => KnownFolder(token, FOLDERID_Downloads);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out SafeAccessTokenHandle token);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(in Guid folderId, uint flags, SafeAccessTokenHandle token, out nint path);
}
