/*
 * Dispatches the command line to one mode and returns its exit code. The first matching check
 * wins, in this order: license tool, test and preview runs, parse errors, help, service, session
 * agent, uninstall, update, password, diagnosis, benchmark, setup wizard, tray, and finally the
 * full agent. StartUi creates or reuses the single WPF application object that dialogs and windows
 * depend on. Each mode that shows UI calls it first. RunAgent starts the agent host in the
 * background once the application starts up, and after app.Run returns it releases the tray,
 * control, host and single-instance lock.
 */
using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Service;
using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Ui;

namespace Fernsteuerung.Agent;

internal static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Vor allem anderen an die Konsole hängen, aus der gestartet wurde: auch die Werkzeuge unten schreiben dorthin.
        _ = ConsoleOutput.Available;
        // The license tool and the internal runs are matched on the raw arguments before
        // CommandLineOptions.Parse. This lets them skip its validation.
        if (args.Length > 0 && args[0].Equals(LicenseTool.Argument, StringComparison.OrdinalIgnoreCase))
            return LicenseTool.Run(args);
        // Interne Prüfläufe, nicht in der Hilfe.
        if (args.Length > 1 && args[0].Equals("--h264-test", StringComparison.OrdinalIgnoreCase))
            return Capture.H264Test.Run(args[1], args.ElementAtOrDefault(2));
        if (args.Length > 1 && args[0].Equals("--vorschau", StringComparison.OrdinalIgnoreCase))
            return UiPreview.Render(StartUi(), args[1]);

        var options = CommandLineOptions.Parse(args);
        // An unparsable command line shows the error together with the help text and exits with
        // code 2.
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

        // Service and session-agent modes return before any WPF application object is created.
        if (options.Service)
            return AgentService.Run();
        if (options.SessionAgent)
            return SessionAgent.Run(options);
        if (options.Uninstall)
        {
            StartUi();
            return Uninstaller.Run();
        }

        // The store is built from the optional DataDir. Update receives the store's resolved
        // directory, not the raw option.
        var store = new ConfigStore(options.DataDir);
        if (options.Update)
            return Updater.Run(store.DataDir, options.DryRun);
        if (options.SetPassword)
        {
            StartUi();
            return SetPassword(store, store.Load(), ServiceSetup.IsInstalled());
        }
        if (options.Diagnose)
        {
            StartUi();
            // Uses the same text report as the IPC query, always with serviceMode false.
            Dialogs.ShowResult("Diagnose", () => Diagnostics.Run(store, store.Load(), serviceMode: false));
            return 0;
        }
        if (options.Benchmark)
        {
            StartUi();
            Dialogs.ShowResult("Leistungstest", () => Benchmark.RunText(), "\uEC4A");
            return 0;
        }

        // Ohne Optionen: vor der Installation der Assistent, danach das Programm.
        var plain = !options.ForceAgent && !options.Tray && !options.HasAgentOptions;
        if (options.Setup || (plain && !InstallInfo.IsInstalled()))
            return SetupWindow.Run(StartUi(), args);
        if (options.Tray || (plain && ServiceSetup.IsInstalled()))
            return RunTray(options.DataDir ?? ConfigStore.MachineDataDir);
        return RunAgent(store, options);
    }

    /// <summary>Die Fernsteuerung in diesem Programm: Startbildschirm, Agent, Symbol im Infobereich.</summary>
    private static int RunAgent(ConfigStore store, CommandLineOptions options)
    {
        // The log file is opened before the UI, so start-up errors are also written to it.
        Log.OpenFile(store.DataDir);
        var app = StartUi();
        // A null result means another instance holds the lock. Exit code is 0, and a dialog
        // appears only if that instance is in another session.
        var single = SingleInstance.TryAcquire(store.DataDir, out var otherSession);
        if (single is null)
        {
            if (otherSession)
                Dialogs.Info("Welrovan läuft auf diesem PC bereits in einer anderen Sitzung.");
            return 0;
        }

        if (options.StarterEvent is { } starter)
            StarterHandshake.Arm(starter);
        AgentHost? host = null;
        LocalAgentControl? control = null;
        TrayController? tray = null;
        // The host is created inside the Startup handler so the message loop is already running.
        // Task.Run builds and starts it off the UI thread, keeping the splash responsive.
        app.Startup += async (_, _) =>
        {
            // Autostart runs without a splash window.
            var splash = options.Autostart ? null : SplashWindow.Open("Fernsteuerung wird gestartet …");
            var config = store.Load();
            try
            {
                host = await Task.Run(() =>
                {
                    var started = new AgentHost(store, config, options, serviceMode: false);
                    started.StartWithRetry();
                    return started;
                });
            }
            catch (Exception ex)
            {
                splash?.Close();
                // The error message names options.Port if it was given, otherwise the configured
                // effective port.
                Dialogs.Error(AgentHost.DescribeStartError(ex, options.Port ?? config.EffectivePort));
                app.Shutdown(1);
                return;
            }
            if (splash is not null)
                await splash.FinishAsync();
            // Control and tray exist only after a successful start. On failure they stay null,
            // which is why the teardown below uses ?.
            control = new LocalAgentControl(host);
            tray = new TrayController(app, control, single);
            if (options.Announce)
                tray.ShowStatus();
        };
        // Teardown runs in reverse order of creation. The single-instance lock is released last.
        var code = app.Run();
        tray?.Dispose();
        control?.Dispose();
        host?.Stop();
        single.Dispose();
        return code;
    }

    /// <summary>Nur das Symbol zum laufenden Dienst (in jeder Benutzersitzung).</summary>
    private static int RunTray(string dataDir)
    {
        // Without the tray lock, the method exits with 0 and opens no UI.
        using var instance = TrayInstance.TryAcquire(dataDir);
        if (instance is null)
            return 0;
        var app = StartUi();
        using var control = new PipeAgentControl(dataDir);
        // The pipe control is started before the tray controller receives it.
        control.Start();
        using var tray = new TrayController(app, control, instance);
        return app.Run();
    }

    /// <summary>Das WPF-Anwendungsobjekt mit den gemeinsamen Farben – die Fenster brauchen es.</summary>
    private static DexApp StartUi()
    {
        // WPF allows only one Application per AppDomain, so a running DexApp is returned instead
        // of creating a new one.
        if (System.Windows.Application.Current is DexApp running)
            return running;
        var app = new DexApp();
        app.InitializeComponent();
        return app;
    }

    private static int SetPassword(ConfigStore store, AgentConfig config, bool serviceInstalled)
    {
        // A console asks for the password as text, otherwise a window is shown. A failed or
        // cancelled prompt returns 1 and nothing is saved.
        if (ConsoleOutput.Available)
        {
            if (!Security.PasswordSetup.Run(config)) return 1;
        }
        else
        {
            var password = PasswordWindow.Ask(null, firstRun: config.PasswordHash == null);
            if (password == null) return 1;
            Security.PasswordHasher.SetPassword(config, password);
        }
        // Saved only after a successful prompt. The confirmation text depends on whether the
        // service is installed.
        store.Save(config);
        Dialogs.Info(serviceInstalled
            ? "Passwort gespeichert. Es gilt nach einem Neustart des Dexpermatos-Dienstes – oder sofort, wenn du es über das Tray-Symbol → „Passwort ändern“ setzt."
            : "Passwort gespeichert. Läuft Dexpermatos bereits, gilt es nach einem Neustart des Programms (oder sofort über das Tray-Menü → „Passwort ändern“).",
            "Passwort gespeichert");
        return 0;
    }
}
