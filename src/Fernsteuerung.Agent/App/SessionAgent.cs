/*
 * Runs the service. It claims the single-instance signals, loads settings, starts the agent host
 * and its control server, then blocks until the quit signal is set. The exit code is 0 after a
 * normal quit, 1 when start fails, and 3 when another instance already owns the data folder.
 */
using System.Security.Principal;
using Fernsteuerung.Agent.Config;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Der Dienst-Einsatz: lädt die Einstellungen, startet den Agenten samt Steuerkanal und
/// läuft, bis das Beenden-Signal kommt.
/// </summary>
internal static class SessionAgent
{
    public static int Run(CommandLineOptions options)
    {
        var asSystem = WindowsIdentity.GetCurrent().IsSystem;
        if (options.DataDir is null && asSystem)
            ConfigStore.EnsureMachineDataDir();   // als System zuerst die Computer-Einstellungen
        var store = new ConfigStore(options.DataDir ?? ConfigStore.MachineDataDir);
        Log.OpenFile(store.DataDir, "agent.log");
        // As a service, only System and administrators may set the quit signal.
        var single = SingleInstance.TryAcquire(store.DataDir, out _, forService: asSystem);
        try
        {
            if (single is null)
            {
                Log.Warn("Die Fernsteuerung läuft auf diesem PC bereits (z. B. als Tray-Programm ohne Dienst) – Dienst-Start übersprungen.");
                return 3;
            }
            AgentHost? host = null;
            try
            {
                var config = store.Load();
                host = new AgentHost(store, config, options, asSystem);
                host.StartWithRetry();
            }
            catch (Exception ex)
            {
                Log.Error(ex is IOException or UnauthorizedAccessException
                    ? "Einstellungen/Zertifikat nicht lesbar: " + ex.Message
                    : AgentHost.DescribeStartError(ex, host?.Port ?? AgentConfig.DefaultPort));
                return 1;
            }
            using (var control = new ControlServer(host))
            {
                control.Start();
                // Blocks until the quit signal. The control server is disposed before the host
                // stops.
                single.Quit.WaitOne();
                Log.Info("Beenden angefordert.");
            }
            host.Stop();
            return 0;
        }
        finally
        {
            // Closing the signals lets a later start claim the instance again.
            single?.Dispose();
        }
    }
}
