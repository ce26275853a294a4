using Fernsteuerung.Agent.Config;
using Fernsteuerung.Agent.Ui;

namespace Fernsteuerung.Agent.Security;

/// <summary>
/// Passwort über die Standardeingabe setzen (<c>--passwort</c> mit umgeleiteter Eingabe, z. B. aus Skripten).
/// </summary>
internal static class PasswordSetup
{
    public static bool Run(AgentConfig config)
    {
        Console.WriteLine("Neues Passwort für den Fernzugriff eingeben:");
        var first = Console.ReadLine();
        Console.WriteLine("Passwort wiederholen:");
        var second = Console.ReadLine();

        if (first is null || second is null)
        {
            Console.Error.WriteLine("Eingabe zu Ende – das Passwort wurde nicht geändert.");
            return false;
        }

        var (allowed, hint, _) = PasswordRules.Check(first, second);
        if (!allowed)
        {
            Console.Error.WriteLine(hint + " Das Passwort wurde nicht geändert.");
            return false;
        }

        PasswordHasher.SetPassword(config, first);
        return true;
    }
}
