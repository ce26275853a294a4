/*
 * Turns the argument array into a set of flags and values in one pass from left to right. Option
 * names are compared without regard to case, and options that take a value read the next argument.
 * Parsing stops at the first invalid or unknown argument, and Error then holds the message. If an
 * option is repeated, its last value wins. Callers check Error first and only then read the other
 * properties.
 */
using System.Net;
using Fernsteuerung.Agent.Web;

namespace Fernsteuerung.Agent;

/// <summary>
/// A minimal argument parser for the agent's command line. Anything unrecognised is returned as an
/// error, so a typo is reported instead of silently ignored.
/// </summary>
internal sealed class CommandLineOptions
{
    /// <summary>Ohne andere Option: nur das Tray-Symbol zum bereits laufenden Dienst anzeigen.</summary>
    public const string TrayArgument = "--symbol";

    /// <summary>The help text, one place only.</summary>
    public const string HelpText = """
        Welrovan – Software KVM

        Ohne Optionen: startet die Installation – bzw. nach der Installation das Programm
        (Symbol im Infobereich der Taskleiste).

          --agent              Fernsteuerung direkt in diesem Programm starten
                               (ohne Installation bzw. ohne Dienst)
          --setup              Installations-Assistent starten
          --deinstallieren     Programm entfernen
          --passwort           Passwort festlegen oder ändern
          --port <nummer>      Port festlegen (Standard 47443, wird gespeichert)
          --adresse <ip>       Nur auf dieser Adresse lauschen (z. B. 127.0.0.1)
          --nur-ansicht        Nur Bildübertragung, keine Maus-/Tastatureingaben
          --neues-zertifikat   TLS-Zertifikat neu erzeugen (danach auf dem
                               steuernden PC neu importieren)
          --daten <ordner>     Datenordner (Standard: %ProgramData%\Dexpermatos mit
                               Dienst, sonst %LOCALAPPDATA%\Dexpermatos)
          --diagnose           Rechte, Bildschirme, Vordergrundfenster usw. anzeigen
          --leistungstest      Aufnahme, Vergleich und JPEG-Kodierung messen
          --hilfe              Diese Hilfe

        Intern (vom Setup bzw. Dienst verwendet):
          --dienst             Windows-Dienst (nur über die Diensteverwaltung)
          --sitzung            Fernsteuerung ohne Oberfläche (startet der Dienst)
          --vermittlung <pipe> Mit --sitzung: Verbindungen kommen über den Dienst
          --aktualisieren      Update aus dem Browser einspielen (startet die Fernsteuerung)
          --symbol             Nur das Tray-Symbol zum laufenden Dienst
        """;

    /// <summary>
    /// Set by any of the four help spellings. Parsing still continues, so a later bad option still
    /// sets Error.
    /// </summary>
    public bool ShowHelp { get; private set; }
    public bool SetPassword { get; private set; }
    public bool ViewOnly { get; private set; }
    public bool NewCertificate { get; private set; }
    public bool Diagnose { get; private set; }
    public bool Benchmark { get; private set; }

    /// <summary>Run the screen-controlling agent in this process, without any service.</summary>
    public bool ForceAgent { get; private set; }

    /// <summary>Ausdrücklich mit --agent gestartet.</summary>
    public bool ExplicitAgent { get; private set; }

    /// <summary>Windows-Dienst (interne Option, nur durch die Diensteverwaltung)</summary>
    public bool Service { get; private set; }

    /// <summary>Fernsteuerungsprozess ohne Oberfläche, von einem Dienst gestartet</summary>
    public bool SessionAgent { get; private set; }

    /// <summary>
    /// Pipe name from --vermittlung. Its format is checked by RelayFront.IsValidPipeName.
    /// </summary>
    public string? RelayPipe { get; private set; }

    /// <summary>--aktualisieren: Update aus dem Browser einspielen</summary>
    public bool Update { get; private set; }

    /// <summary>--probelauf: Probelauf, zusammen mit <see cref="Update"/></summary>
    public bool DryRun { get; private set; }

    /// <summary>--symbol: nur das Tray-Symbol zum laufenden Dienst</summary>
    public bool Tray { get; private set; }

    /// <summary>--starter: Name des Starter-Ereignisses ("Local\Welrovan-...")</summary>
    public string? StarterEvent { get; private set; }

    /// <summary>--autostart: Fernsteuerung im Autostart starten</summary>
    public bool Autostart { get; private set; }

    /// <summary>--nach-installation: Fernsteuerung nach der Installation starten</summary>
    public bool Announce { get; private set; }

    /// <summary>--setup: explizit den Assistenten erzwingen, auch wenn schon installiert ist</summary>
    public bool Setup { get; private set; }

    /// <summary>--deinstallieren: den installierten Dienst, die Programmdateien und die Maschinen-Daten entfernen</summary>
    public bool Uninstall { get; private set; }

    /// <summary>
    /// Null unless --port was given with a valid number between 1 and 65535.
    /// </summary>
    public int? Port { get; private set; }
    public string? DataDir { get; private set; }

    public IPAddress? BindAddress { get; private set; }

    /// <summary>
    /// Null means parsing succeeded. Otherwise it holds one German message for the first problem
    /// found.
    /// </summary>
    public string? Error { get; private set; }

    /// <summary>Whether any option that only makes sense for the agent was given.</summary>
    public bool HasAgentOptions => ViewOnly || NewCertificate || Port != null || DataDir != null || BindAddress != null;

    /// <summary>
    /// Never throws for bad input; every problem ends up in Error.
    /// </summary>
    public static CommandLineOptions Parse(string[] args)
    {
        var options = new CommandLineOptions();
        int i = 0;
        // Consumes the following argument by advancing i, so the i++ at the end of the loop skips
        // it. If there is none, it returns null, which the checks below turn into an error.
        string? Next()
        {
            if (i + 1 < args.Length) return args[++i];
            return null;
        }

        // Checking Error here stops parsing at the first problem, so only that message is
        // reported.
        while (i < args.Length && options.Error == null)
        {
            // Only the option name is lowercased; values read through Next keep their original
            // case.
            switch (args[i].ToLowerInvariant())
            {
                case "-h" or "/?" or "--hilfe" or "--help":
                    options.ShowHelp = true;
                    break;
                // Unlike --autostart and --nach-installation, only --agent also sets
                // ExplicitAgent, so callers can tell a manual start from these two.
                case "--agent":
                    options.ForceAgent = true;
                    options.ExplicitAgent = true;
                    break;
                case "--dienst":
                    options.Service = true;
                    break;
                case "--sitzung":
                    options.SessionAgent = true;
                    break;
                case "--aktualisieren":
                    options.Update = true;
                    break;
                case "--probelauf":
                    options.DryRun = true;
                    break;
                case "--vermittlung":
                    // A missing value passes null to the validator.
                    options.RelayPipe = Next();
                    if (!RelayFront.IsValidPipeName(options.RelayPipe))
                        options.Error = "--vermittlung erwartet den Pipe-Namen vom Dienst.";
                    break;
                // Matches because the constant is already lowercase.
                case TrayArgument:
                    options.Tray = true;
                    break;
                case "--starter":
                    options.StarterEvent = Next();
                    // The prefix check is ordinal and case-sensitive, unlike the option names.
                    if (string.IsNullOrWhiteSpace(options.StarterEvent) || !options.StarterEvent.StartsWith("Local\\Welrovan-", StringComparison.Ordinal))
                        options.Error = "--starter erwartet den Namen des Starter-Ereignisses.";
                    break;
                case "--autostart":
                    options.ForceAgent = true;
                    options.Autostart = true;
                    break;
                case "--nach-installation":
                    options.ForceAgent = true;
                    options.Announce = true;
                    break;
                case "--setup":
                    options.Setup = true;
                    break;
                case "--deinstallieren":
                    options.Uninstall = true;
                    break;
                case "--passwort":
                    options.SetPassword = true;
                    break;
                case "--nur-ansicht":
                    options.ViewOnly = true;
                    break;
                case "--neues-zertifikat":
                    options.NewCertificate = true;
                    break;
                case "--diagnose":
                    options.Diagnose = true;
                    break;
                case "--leistungstest":
                    options.Benchmark = true;
                    break;
                case "--port":
                    // A missing value makes TryParse fail, which gives the same error as a value
                    // out of range.
                    if (int.TryParse(Next(), out int port) && port > 0 && port < 65536) options.Port = port;
                    else options.Error = "--port erwartet eine Zahl zwischen 1 und 65535.";
                    break;
                case "--daten":
                    options.DataDir = Next();
                    // Whitespace only counts as missing. The path itself is not checked here.
                    if (string.IsNullOrWhiteSpace(options.DataDir)) options.Error = "--daten erwartet einen Ordnerpfad.";
                    break;
                case "--adresse":
                    // Accepts both IPv4 and IPv6 literals; a missing value fails to parse.
                    if (IPAddress.TryParse(Next(), out var address)) options.BindAddress = address;
                    else options.Error = "--adresse erwartet eine IP-Adresse, z. B. 192.168.1.20 oder 127.0.0.1.";
                    break;
                default:
                    // Quotes the argument as typed, not the lowercased form.
                    options.Error = "Unbekannte Option: " + args[i];
                    break;
            }
            i++;
        }
        return options;
    }
}
