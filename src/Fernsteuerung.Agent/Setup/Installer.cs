using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Native;
using Fernsteuerung.Agent.Security;
using Fernsteuerung.Agent.Ui;
using Microsoft.Win32;

namespace Fernsteuerung.Agent.Setup;

/// <summary>
/// Die Installation hinter dem Assistenten: Programmdatei, Registrierung, Einstellungen und Zertifikat,
/// Firewall, Dienst, Startmenü, Autostart-Aufgabe und Netzwerkprofile. Jeder Schritt meldet sich über einen Rückruf.
/// </summary>
internal static class Installer
{
    public const string FirewallRule = "Welrovan";
    private const string SasPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string ElevatedMarker = "WELROVAN_ERHOEHT";

    public static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Welrovan.lnk");

    /// <summary>Mit Dienst liegen Einstellungen und Zertifikat im gemeinsamen Ordner, sonst beim Benutzer.</summary>
    public static string DataDirFor(bool service) => service ? ConfigStore.MachineDataDir : ConfigStore.UserDataDir;

    /// <summary>
    /// Richtet Welrovan ein. Schlägt ein Schritt fehl, zählt er als Warnung; nur wenn das Programm oder die
    /// Einstellungen nicht geschrieben werden konnten, bricht die Installation ab (<c>Success</c> = false).
    /// </summary>
    public static InstallResult Run(InstallOptions options, Action<string, StepState, string> report)
    {
        var exe = Path.Combine(options.InstallDir, "Welrovan.exe");
        var dataDir = DataDirFor(options.Service);
        var warnings = 0;
        CertificateManager.TlsInfo? tls = null;

        bool Step(string name, Func<string> work)
        {
            report(name, StepState.Running, "");
            try
            {
                report(name, StepState.Done, work());
                return true;
            }
            catch (Exception e)
            {
                warnings++;
                Log.Warn($"Einrichtung – {name}: {e.Message}");
                report(name, StepState.Failed, e.Message);
                return false;
            }
        }

        Step("Laufendes Welrovan beenden", () => StopRunning(InstallInfo.InstalledExePath, exe));
        var written = Step("Programm kopieren", () => CopyProgram(options.InstallDir, exe))
            && Step("Einstellungen und Zertifikat", () =>
            {
                if (options.Service)
                {
                    ConfigStore.EnsureMachineDataDir();
                    ConfigStore.CopyIfMissing(ConfigStore.UserDataDir, dataDir);
                }
                WriteConfig(dataDir, options);
                tls = CertificateManager.LoadOrCreate(dataDir, regenerate: false);
                return dataDir;
            });
        if (!written)
            return new InstallResult(false, warnings, exe, tls);

        Step("Installationsordner eintragen", () =>
        {
            using var key = Registry.LocalMachine.CreateSubKey(InstallInfo.RegistryKey);
            key.SetValue("InstallDir", options.InstallDir);
            return @"HKLM\" + InstallInfo.RegistryKey;
        });
        if (options.Firewall)
            Step("Firewall-Freigabe", () => AddFirewallRule(options.Port));
        if (options.Service)
            Step("Windows-Dienst einrichten", () => InstallService(exe));
        else if (ServiceSetup.IsInstalled())
            Step("Alten Windows-Dienst entfernen", () => Checked(Execute("sc.exe", $"delete {ServiceSetup.ServiceName}"), "sc.exe"));
        if (options.Service && options.AllowSecureAttention)
            Step("Strg+Alt+Entf erlauben", () =>
            {
                using var key = Registry.LocalMachine.CreateSubKey(SasPolicyKey);
                key.SetValue("SoftwareSASGeneration", 1, RegistryValueKind.DWord);
                return "SoftwareSASGeneration = 1";
            });
        if (options.StartMenu)
            Step("Eintrag im Startmenü", () => CreateShortcut(exe));
        if (options.Autostart)
            Step("Start bei der Anmeldung", () => CreateTask(exe, options.Service));
        else if (InstallInfo.TaskExists())
            Step("Start bei der Anmeldung entfernen", DeleteTask);
        if (options.MakeNetworksPrivate)
            Step("Netzwerke als privat einstufen", () => Checked(Execute(
                @"WindowsPowerShell\v1.0\powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"Get-NetConnectionProfile | " +
                "Where-Object NetworkCategory -eq 'Public' | Set-NetConnectionProfile -NetworkCategory Private\""),
                "PowerShell"));

        Log.Ok($"Welrovan {InstallInfo.Version} eingerichtet in {options.InstallDir}" +
               (warnings == 0 ? "." : $" – {warnings} Schritt(e) mit Warnung."));
        return new InstallResult(true, warnings, exe, tls);
    }

    private static void WriteConfig(string dataDir, InstallOptions options)
    {
        var store = new ConfigStore(dataDir);
        var config = store.Load();
        ApplyOptions(config, options);
        store.Save(config);
    }

    /// <summary>Übernimmt Port (der Standardport bleibt ungesetzt) und, wenn angegeben, das neue Passwort; alles
    /// andere in den Einstellungen bleibt.</summary>
    public static void ApplyOptions(AgentConfig config, InstallOptions options)
    {
        config.Port = options.Port == AgentConfig.DefaultPort ? null : options.Port;
        if (options.NewPassword is { } password)
            PasswordHasher.SetPassword(config, password);
    }

    /// <summary>
    /// Die Aufgabe für den Start bei der Anmeldung: für alle Benutzer, mit den höchsten Rechten, ohne Laufzeitgrenze
    /// und auch im Akkubetrieb (schtasks.exe kann Gruppe und diese Einstellungen nur über XML setzen).
    /// </summary>
    public static string TaskXml(string exe, bool service)
    {
        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var task = new XElement(ns + "Task", new XAttribute("version", "1.2"),
            new XElement(ns + "RegistrationInfo", new XElement(ns + "Description", "Startet Welrovan bei der Anmeldung.")),
            new XElement(ns + "Triggers", new XElement(ns + "LogonTrigger", new XElement(ns + "Enabled", "true"))),
            new XElement(ns + "Principals", new XElement(ns + "Principal", new XAttribute("id", "Benutzer"),
                new XElement(ns + "GroupId", "S-1-5-32-545"),
                new XElement(ns + "RunLevel", "HighestAvailable"))),
            new XElement(ns + "Settings",
                new XElement(ns + "MultipleInstancesPolicy", "Parallel"),
                new XElement(ns + "DisallowStartIfOnBatteries", "false"),
                new XElement(ns + "StopIfGoingOnBatteries", "false"),
                new XElement(ns + "ExecutionTimeLimit", "PT0S"),
                new XElement(ns + "Priority", "4")),
            new XElement(ns + "Actions", new XAttribute("Context", "Benutzer"),
                new XElement(ns + "Exec",
                    new XElement(ns + "Command", exe),
                    new XElement(ns + "Arguments", service ? CommandLineOptions.TrayArgument : "--autostart"))));
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" + Environment.NewLine + task;
    }

    /// <summary>
    /// Beendet laufende Exemplare: Programm und Symbole werden gebeten, der Dienst angehalten; was dann noch
    /// aus einer der Programmdateien läuft, wird nach zehn Sekunden beendet.
    /// </summary>
    public static string StopRunning(params string[] exePaths)
    {
        foreach (var dir in new[] { ConfigStore.UserDataDir, ConfigStore.MachineDataDir })
        {
            SingleInstance.RequestQuit(dir);
            TrayInstance.RequestQuitAll(dir);
        }
        var service = StopService();

        var deadline = DateTime.UtcNow.AddSeconds(10);
        var ended = 0;
        foreach (var process in Process.GetProcessesByName("Welrovan"))
        {
            using (process)
            {
                if (process.Id == Environment.ProcessId
                    || ControlPipe.ImagePath((uint)process.Id) is not { } path || !exePaths.Any(exe => InstallInfo.SamePath(exe, path)))
                    continue;
                var left = deadline - DateTime.UtcNow;
                if (!process.WaitForExit(left > TimeSpan.Zero ? left : TimeSpan.Zero))
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                ended++;
            }
        }
        return (service ? "Dienst angehalten. " : "") + (ended == 0 ? "Kein Programm lief mehr." : $"{ended} Programm(e) beendet.");
    }

    /// <summary>Hält den Dienst an und wartet darauf; false, wenn er nicht eingerichtet ist oder schon stand.</summary>
    public static bool StopService()
    {
        if (ServiceSetup.Status() is not { } status || status == ServiceControllerStatus.Stopped)
            return false;
        using var service = new ServiceController(ServiceSetup.ServiceName);
        if (service.Status != ServiceControllerStatus.StopPending)
            service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        return true;
    }

    /// <summary>
    /// Kopiert das Programm über eine vielleicht noch benutzte Datei: erst mit Wartezeit; bleibt sie gesperrt, wird sie
    /// beiseitegeschoben (das erlaubt Windows auch bei laufenden Programmen) und beim nächsten Mal gelöscht.
    /// </summary>
    public static void ReplaceFile(string source, string target)
    {
        var aside = target + ".alt";
        try { File.Delete(aside); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(source, target, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(500);
            }
            catch (IOException) when (File.Exists(target) && !File.Exists(aside))
            {
                File.Move(target, aside);
                File.Copy(source, target);
                return;
            }
        }
    }

    public static string AddFirewallRule(int port)
    {
        RemoveFirewallRule();
        Checked(Execute("netsh.exe", $"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow " +
                                     $"protocol=TCP localport={port} profile=private,domain"), "netsh.exe");
        return $"TCP-Port {port}, private Netzwerke und Domäne";
    }

    public static void RemoveFirewallRule()
    {
        if (Execute("netsh.exe", $"advfirewall firewall show rule name=\"{FirewallRule}\"").Code == 0)
            Checked(Execute("netsh.exe", $"advfirewall firewall delete rule name=\"{FirewallRule}\""), "netsh.exe");
    }

    public static string DeleteTask()
    {
        var code = InstallInfo.Schtasks($"/Delete /TN \"{InstallInfo.TaskName}\" /F");
        return code == 0 ? InstallInfo.TaskName : throw new InvalidOperationException($"schtasks.exe meldet Fehler {code}.");
    }

    /// <summary>
    /// Startet dieses Programm mit Administratorrechten neu (Abfrage der Benutzerkontensteuerung) und gibt den
    /// Rückgabewert für diesen Lauf zurück; null, wenn er die Rechte schon hat.
    /// </summary>
    public static int? RestartElevated(IEnumerable<string> args)
    {
        if (Elevation.IsElevated)
            return null;
        // Ohne Benutzerkontensteuerung käme der Neustart wieder ohne Rechte an – dann nicht im Kreis starten.
        if (Environment.GetEnvironmentVariable(ElevatedMarker) == "1")
        {
            Dialogs.Error("Zum Einrichten und Entfernen braucht Welrovan Administratorrechte. " +
                          "Bitte mit „Als Administrator ausführen“ starten.");
            return 1;
        }
        Environment.SetEnvironmentVariable(ElevatedMarker, "1");
        var start = new ProcessStartInfo(InstallInfo.ExePath) { UseShellExecute = true, Verb = "runas" };
        foreach (var argument in args)
            start.ArgumentList.Add(argument);
        try
        {
            Process.Start(start)?.Dispose();
            return 0;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // ERROR_CANCELLED: Abfrage abgelehnt
        {
            return 1;
        }
    }

    /// <summary>Startet ein Programm aus dem Systemordner und gibt Rückgabewert und Ausgabe zurück.</summary>
    public static (int Code, string Output) Execute(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, program), arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = ConsoleEncoding.Value,
            StandardErrorEncoding = ConsoleEncoding.Value,
        })!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, (output + error.Result).Trim());
    }

    /// <summary>Bei Erfolg leer (für die Zeile des Schritts), sonst eine Ausnahme mit Fehlercode und Ausgabe.</summary>
    public static string Checked((int Code, string Output) result, string tool) =>
        result.Code == 0 ? "" : throw new InvalidOperationException($"{tool} meldet Fehler {result.Code}: {result.Output}");

    // Konsolenprogramme schreiben in der OEM-Codepage (Umlaute in Fehlermeldungen).
    private static readonly Lazy<Encoding> ConsoleEncoding = new(() =>
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
    });

    private static string CopyProgram(string dir, string exe)
    {
        Directory.CreateDirectory(dir);
        if (InstallInfo.SamePath(InstallInfo.ExePath, exe))
            return "Läuft schon aus " + dir;
        ReplaceFile(InstallInfo.ExePath, exe);
        return exe;
    }

    private static string InstallService(string exe)
    {
        var name = ServiceSetup.ServiceName;
        var verb = ServiceSetup.IsInstalled() ? "config" : "create";
        Checked(Execute("sc.exe", $"{verb} {name} binPath= \"\\\"{exe}\\\" --dienst\" start= auto obj= LocalSystem " +
                                  $"DisplayName= \"Welrovan\""), "sc.exe");
        Checked(Execute("sc.exe", $"description {name} \"Fernsteuerung dieses PCs aus dem Browser im lokalen Netz.\""), "sc.exe");
        Checked(Execute("sc.exe", $"failure {name} reset= 86400 actions= restart/5000/restart/10000/restart/30000"), "sc.exe");
        ServiceSetup.Start(TimeSpan.FromSeconds(30));
        return "Eingerichtet und gestartet";
    }

    private static string CreateShortcut(string exe)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell")
                   ?? throw new InvalidOperationException("Der Windows Script Host fehlt.");
        dynamic shell = Activator.CreateInstance(type)!;
        try
        {
            dynamic link = shell.CreateShortcut(ShortcutPath);
            try
            {
                link.TargetPath = exe;
                link.WorkingDirectory = Path.GetDirectoryName(exe);
                link.IconLocation = exe + ",0";
                link.Description = "Diesen PC aus dem Browser fernsteuern";
                link.Save();
            }
            finally { Marshal.FinalReleaseComObject((object)link); }
        }
        finally { Marshal.FinalReleaseComObject((object)shell); }
        return ShortcutPath;
    }

    private static string CreateTask(string exe, bool service)
    {
        var file = Path.Combine(Path.GetTempPath(), $"Welrovan-Aufgabe-{Guid.NewGuid():N}.xml");
        File.WriteAllText(file, TaskXml(exe, service), Encoding.Unicode);
        try
        {
            var code = InstallInfo.Schtasks($"/Create /TN \"{InstallInfo.TaskName}\" /XML \"{file}\" /F");
            if (code != 0)
                throw new InvalidOperationException($"schtasks.exe meldet Fehler {code}.");
        }
        finally { File.Delete(file); }
        return service ? "Symbol bei jeder Anmeldung" : "Fernsteuerung bei jeder Anmeldung";
    }
}
