using System.Diagnostics;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Ui;
using Microsoft.Win32;

namespace Fernsteuerung.Agent.Setup;

/// <summary>
/// <c>--deinstallieren</c>: entfernt Dienst, Autostart-Aufgabe, Firewall-Freigabe, Startmenü-Eintrag, Registrierung,
/// Programmdatei und die gemeinsamen Daten. Die Einstellungen der Benutzer bleiben.
/// </summary>
internal static class Uninstaller
{
    /// <summary>Fragt nach, entfernt und meldet das Ergebnis (die Fenster brauchen das Anwendungsobjekt).</summary>
    public static int Run()
    {
        if (Installer.RestartElevated(["--deinstallieren"]) is { } code)
            return code;
        if (!MessageWindow.Show(null, "Welrovan entfernen?",
                "Dienst, Start bei der Anmeldung, Firewall-Freigabe, Startmenü-Eintrag, das Programm und die gemeinsamen " +
                "Einstellungen samt Zertifikat werden entfernt. Laufende Fernsteuerungen werden getrennt.",
                DialogKind.Question, "Entfernen", "Abbrechen"))
            return 1;

        var failed = Remove();
        if (failed.Count == 0)
            MessageWindow.Show(null, "Welrovan entfernt", "Welrovan ist von diesem PC entfernt.", DialogKind.Success);
        else
            MessageWindow.Show(null, "Nicht alles ließ sich entfernen",
                "• " + string.Join("\n• ", failed), DialogKind.Warning);
        return failed.Count == 0 ? 0 : 1;
    }

    private static List<string> Remove()
    {
        var installDir = InstallInfo.InstallDir;   // steht in der Registrierung, die gleich gelöscht wird
        var exe = Path.Combine(installDir, "Welrovan.exe");
        var failed = new List<string>();

        void Step(string name, Action work)
        {
            try
            {
                work();
                Log.Ok($"Entfernt: {name}.");
            }
            catch (Exception e)
            {
                Log.Warn($"Entfernen – {name}: {e.Message}");
                failed.Add($"{name}: {e.Message}");
            }
        }

        Step("laufendes Welrovan", () => Installer.StopRunning(exe));
        if (ServiceSetup.IsInstalled())
            Step("Windows-Dienst", () => Installer.Checked(Installer.Execute("sc.exe", $"delete {ServiceSetup.ServiceName}"), "sc.exe"));
        if (InstallInfo.TaskExists())
            Step("Start bei der Anmeldung", () => Installer.DeleteTask());
        Step("Firewall-Freigabe", Installer.RemoveFirewallRule);
        Step("Startmenü-Eintrag", () => File.Delete(Installer.ShortcutPath));
        Step("Registrierung", () => Registry.LocalMachine.DeleteSubKeyTree(InstallInfo.RegistryKey, throwOnMissingSubKey: false));
        Step("Programmdatei", () => DeleteProgram(installDir, exe));
        Step("gemeinsame Einstellungen", () =>
        {
            if (Directory.Exists(ConfigStore.MachineDataDir))
                Directory.Delete(ConfigStore.MachineDataDir, recursive: true);
        });
        return failed;
    }

    /// <summary>
    /// Löscht das Programm und den Ordner, wenn er dann leer ist. Läuft dieses Programm selbst von dort, erledigt das
    /// ein eigener Prozess ein paar Sekunden nach seinem Ende.
    /// </summary>
    private static void DeleteProgram(string dir, string exe)
    {
        if (InstallInfo.SamePath(Path.GetDirectoryName(InstallInfo.ExePath)!, dir))
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/d /c ping -n 4 127.0.0.1 >nul & del /f /q \"{exe}\" \"{exe}.alt\" & rmdir \"{dir}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            })?.Dispose();
            return;
        }
        File.Delete(exe);
        File.Delete(exe + ".alt");
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            Directory.Delete(dir);
    }
}
