using Fernsteuerung.Agent.App;
using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Service;
using Fernsteuerung.Agent.Setup;
using Fernsteuerung.Agent.Ui;

namespace Fernsteuerung.Agent;

internal static class Program
{
    private static int SetPassword(ConfigStore store, AgentConfig config, bool serviceInstalled)
    {
        if (Console.IsInputRedirected)
        {
            if (!Security.PasswordSetup.Run(config)) return 1;
        }
        else
        {
            var password = PasswordWindow.Ask(firstRun: config.PasswordHash == null);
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
