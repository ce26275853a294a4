/*
 * Collects a plain-text report about the machine, the agent's rights, the service, the desktops,
 * the H.264 encoder, screen capture per monitor, the cursor, the foreground window, the
 * configuration and the local IPv4 addresses. Print writes each section in a fixed order to the
 * console. Run hands Print to ConsoleOutput.Capture inside DesktopWorker.RunOnce and returns the
 * resulting string, so the same report can be fetched over IPC or shown in a dialog. The
 * serviceMode flag adds the Ctrl+Alt+Del line and suppresses the closing hint about missing admin
 * rights.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Capture;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Native;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Service;
using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Ui;
using static Fernsteuerung.Agent.Native.Win32;

namespace Fernsteuerung.Agent;

internal static class Diagnostics
{
    /// <summary>Gibt die Diagnose als Text zurück (für die IPC-Abfrage aus dem Programm).</summary>
    public static string Run(ConfigStore store, AgentConfig config, bool serviceMode) =>
        DesktopWorker.RunOnce(() => ConsoleOutput.Capture(() => Print(store, config, serviceMode)));

    /// <summary>
    /// Writes only through Console.WriteLine and returns nothing. The default serviceMode of false
    /// gives the report for a program running in the user session.
    /// </summary>
    public static void Print(ConfigStore store, AgentConfig config, bool serviceMode = false)
    {
        Console.WriteLine();
        Console.WriteLine("  Dexpermatos – Diagnose");
        Console.WriteLine("  ======================");
        Console.WriteLine($"  Rechner:            {Dns.GetHostName()}");
        Console.WriteLine($"  Windows:            {Environment.OSVersion.VersionString}");
        Console.WriteLine($"  Benutzer:           {Environment.UserDomainName}\\{Environment.UserName}");
        Console.WriteLine($"  Rechte des Agenten: {Elevation.LevelName(Elevation.OwnLevel)}");
        Console.WriteLine($"  Betriebsart:        {(serviceMode
            ? "Windows-Dienst (auch Sperrbildschirm, Anmeldung, UAC)"
            : "Programm in der Benutzersitzung")}");
        Console.WriteLine($"  Dienst Dexpermatos: {ServiceSetup.Status()?.ToString() ?? "nicht eingerichtet"}");

        // A null name means the input desktop could not be read. It is then reported as "no
        // access" instead of being passed to Describe.
        var input = InputDesktop.InputName();
        Console.WriteLine($"  Eingabe-Desktop:    {(input == null ? "kein Zugriff (nur als Dienst möglich)" : InputDesktop.Describe(input))}");
        Console.WriteLine($"  Desktop des Tests:  {InputDesktop.Describe(InputDesktop.ThreadDesktopName)}");
        // The Ctrl+Alt+Del policy line appears only in service mode.
        if (serviceMode)
        {
            var sas = SecureAttention.PolicyValue();
            // The raw policy value is shown only when ServicesAllowed is false. A missing value
            // prints as "not set".
            Console.WriteLine("  Strg+Alt+Entf:      " + (SecureAttention.ServicesAllowed
                ? "erlaubt"
                : $"von Windows-Richtlinie gesperrt (SoftwareSASGeneration = {sas?.ToString() ?? "nicht gesetzt"})"));
        }
        // Probe returns the encoder name, whether it runs on the graphics card, and an error text.
        // The error text is printed only when the encoder name is null.
        var (encoder, hardware, encoderError) = VideoStream.Probe();
        Console.WriteLine($"  H.264-Encoder:      {(encoder is null
            ? "nicht verfügbar – " + encoderError
            : $"{encoder} ({(hardware ? "Grafikkarte" : "Software")})")}");
        Console.WriteLine();

        Console.WriteLine("  Bildschirme (echte Pixel):");
        // One capturer is reused for every monitor and is disposed after the loop.
        using (var capturer = new ScreenCapturer())
        {
            foreach (var monitor in Monitors.Enumerate())
            {
                // Wie der Dienst: einige frische Kopien – im Desktop-Modus ist die erste mitunter leer.
                var ok = false;
                // The loop stops early once the backend reports "DXGI", whether or not that
                // capture succeeded. Otherwise it makes 20 attempts with 25 ms pauses, adding
                // about 500 ms per monitor. Only the result of the last attempt ends up in ok.
                for (var attempt = 0; attempt < 20; attempt++)
                {
                    ok = capturer.Capture(monitor.X, monitor.Y, monitor.Width, monitor.Height);
                    if (capturer.Backend == "DXGI") break;
                    Thread.Sleep(25);
                }
                Console.WriteLine($"    [{monitor.Index}] {monitor.Name,-24} Position {monitor.X},{monitor.Y}  Größe {monitor.Width}×{monitor.Height}  " +
                                  $"Aufnahme: {(ok ? capturer.Backend : "nicht möglich")}");
            }
        }
        Console.WriteLine();

        // GetCursorInfo requires cbSize to hold the struct size before the call. If the call
        // fails, the cursor line is left out entirely.
        var cursor = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
        if (GetCursorInfo(ref cursor))
        {
            // CURSOR_SHOWING is a single flag bit. Any other flags in the value are ignored.
            var visible = (cursor.flags & CURSOR_SHOWING) != 0;
            Console.WriteLine($"  Mauszeiger:         {cursor.ptScreenPos.X},{cursor.ptScreenPos.Y}, " +
                              $"{(visible ? "sichtbar" : "unsichtbar (keine Maus angeschlossen? Fernsteuerung geht trotzdem)")}");
        }

        var fg = Elevation.Foreground();
        if (fg == null) Console.WriteLine("  Vordergrundfenster: keins / dieses Fenster");
        else
        {
            // A null Level means the window's rights could not be read. It is shown as "unknown"
            // rather than as a level.
            var level = fg.Level is { } l ? Elevation.LevelName(l) : "unbekannt (kein Zugriff)";
            Console.WriteLine($"  Vordergrundfenster: {fg.AppName} – Rechte: {level}");
            if (fg.BlocksInput)
                Console.WriteLine("                      → Windows würde Eingaben des Agenten an dieses Fenster BLOCKIEREN.");
        }

        Console.WriteLine();
        // Shows the port actually in use. The suffix tells whether config.Port was left null,
        // meaning the default applies.
        Console.WriteLine($"  Port:               {config.EffectivePort}" + (config.Port is null ? " (Standard)" : " (selbst gewählt)"));
        // Reports only whether a password hash exists, never the hash itself.
        Console.WriteLine($"  Passwort:           {(config.PasswordHash is null ? "noch nicht festgelegt" : "festgelegt")}");
        Console.WriteLine($"  Datenordner:        {store.DataDir}");
        Console.WriteLine($"  IPv4-Adressen:      {string.Join(", ", CertificateManager.LocalIPv4Addresses())}");

        Console.WriteLine();
        // The admin hint is printed only when the process is neither elevated nor running as a
        // service.
        if (!Elevation.IsElevated && !serviceMode)
        {
            Console.WriteLine("  Hinweis: Ohne Administratorrechte lassen sich Fenster mit Adminrechten (Task-Manager,");
            Console.WriteLine("  Admin-PowerShell, Installationen) nicht fernsteuern. Dexpermatos dafür als Windows-Dienst");
            Console.WriteLine("  installieren (Setup) oder über das Tray-Symbol mit Adminrechten neu starten.");
            Console.WriteLine();
        }
    }
}
