using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Service;
using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Ui;

namespace Fernsteuerung.Agent;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0].Equals(LicenseTool.Argument, StringComparison.OrdinalIgnoreCase))
            return LicenseTool.Run(args);
        // Interne Prüfläufe, nicht in der Hilfe.
        if (args.Length > 1 && args[0].Equals("--h264-test", StringComparison.OrdinalIgnoreCase))
            return Capture.H264Test.Run(args[1], args.ElementAtOrDefault(2));

        var options = CommandLineOptions.Parse(args);
        if (options.Error != null)
        {
            StartUi();
            Dialogs.ShowText("Welrovan", options.Error + Environment.NewLine + Environment.NewLine + CommandLineOptions.HelpText);
            return 2;
        }
        if (options.ShowHelp)
        {
            StartUi();
            Dialogs.ShowText("Welrovan – Hilfe", CommandLineOptions.HelpText);
            return 0;
        }

        if (options.SessionAgent)
            return SessionAgent.Run(options);

        var store = new ConfigStore(options.DataDir);
        if (options.SetPassword)
        {
            StartUi();
            return SetPassword(store, store.Load(), ServiceSetup.IsInstalled());
        }

        if (options.Diagnose)
        {
            StartUi();
            Dialogs.ShowResult("Diagnose", () => Diagnostics.Run(store, store.Load(), serviceMode: false));
            return 0;
        }
        if (options.Benchmark)
        {
            StartUi();
            Dialogs.ShowResult("Leistungstest", () => Benchmark.RunText(), "\uEC4A");
            return 0;
        }

        Dialogs.Info("Diese Betriebsart ist in dieser Fassung noch nicht verfügbar.");
        return 1;
    }

    /// <summary>Das WPF-Anwendungsobjekt mit den gemeinsamen Farben – die Fenster brauchen es.</summary>
    private static DexApp StartUi()
    {
        if (System.Windows.Application.Current is DexApp running)
            return running;
        var app = new DexApp();
        app.InitializeComponent();
        return app;
    }

    private static int SetPassword(ConfigStore store, AgentConfig config, bool serviceInstalled)
    {
        if (Console.IsInputRedirected)
        {
            if (!Security.PasswordSetup.Run(config)) return 1;
        }
        else
        {
            var password = PasswordWindow.Ask(null, firstRun: config.PasswordHash == null);
            if (password == null) return 1;
            Security.PasswordHasher.SetPassword(config, password);
        }
        store.Save(config);
        Dialogs.Info(serviceInstalled
            ? "Passwort gespeichert. Es gilt nach einem Neustart des Dexpermatos-Dienstes – oder sofort, wenn du es über das Tray-Symbol → „Passwort ändern“ setzt."
            : "Passwort gespeichert. Läuft Dexpermatos bereits, gilt es nach einem Neustart des Programms (oder sofort über das Tray-Menü → „Passwort ändern“).",
            "Passwort gespeichert");
        return 0;
    }
}
