/*
 * Runs the publisher's license tool, choosing a subcommand from the program arguments. Each
 * subcommand writes its results to the console and returns an exit code: 0 on success and 2 for
 * missing or malformed input. An invalid token in the check command, or any exception, gives 1.
 * Signing normalizes the key and machine ID, turns the options into a payload through
 * LicenseToken.Payload, signs it with the PEM's private key and wraps it with LicenseToken.Build.
 * Both signing and checking then read the result back through LicenseToken.TryRead, the same
 * reader the agent uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Fernsteuerung.Agent.Licensing;

/// <summary>
/// Das Lizenzwerkzeug für den Herausgeber: neue Schlüsselpaare anlegen, Schlüssel erzeugen und eine Freischaltung für
/// genau einen PC unterschreiben. Ohne die Signatur mit dem privaten Schlüssel nützen die Schlüssel nichts.
///
///   Welrovan.exe --lizenz paar &lt;ordner&gt;
///       Neues Schlüsselpaar: privater Schlüssel als PEM in den Ordner, öffentlicher Schlüssel als Zeile zum Eintragen
///       in LicenseToken.PublicKey. Den privaten Schlüssel nie mit der Software verteilen.
///
///   Welrovan.exe --lizenz schluessel [anzahl]
///       Neue Lizenzschlüssel ausgeben (Standard: 1).
///
///   Welrovan.exe --lizenz unterschreiben &lt;privat.pem&gt; &lt;schluessel&gt; &lt;pc-kennung&gt;
///           [--inhaber "Name"] [--plaetze 5] [--standort] [--tage 365] [--rechner NAME]
///       Freischaltung für genau diesen PC erzeugen. Die PC-Kennung steht im Statusfenster des Ziel-PCs
///       (Feld „PC-Kennung“). --standort stellt eine Standortlizenz aus. --tage 0 heißt unbefristet.
///
///   Welrovan.exe --lizenz pruefen &lt;freischaltung|datei&gt;
///       Eine Freischaltung anzeigen und die Unterschrift prüfen.
/// </summary>
internal static class LicenseTool
{
    /// <summary>Das Programmargument, das dieses Werkzeug auslöst.</summary>
    public const string Argument = "--lizenz";

    /// <summary>Die Unterbefehle ausführen.</summary>
    public static int Run(string[] args)
    {
        // The first program argument is skipped, so rest[0] is the subcommand and its operands
        // start at rest[1]; with no arguments, command is null and falls through to Usage.
        var rest = args.Skip(1).ToArray();
        var command = rest.FirstOrDefault()?.ToLowerInvariant();
        try
        {
            // ElementAtOrDefault yields null for a missing operand, and each handler checks for
            // that case.
            return command switch
            {
                "paar" => CreateKeyPair(rest.ElementAtOrDefault(1)),
                "schluessel" => CreateKeys(rest.ElementAtOrDefault(1)),
                "unterschreiben" => Sign(rest),
                "pruefen" => Check(rest.ElementAtOrDefault(1)),
                _ => Usage(),
            };
        }
        catch (Exception ex)
        {
            // Exceptions such as an unreadable PEM or a failed file write end up here with exit
            // code 1. Detected input errors return 2 earlier.
            Console.WriteLine($"Fehlgeschlagen: {ex.Message}");
            return 1;
        }
    }

    private static int Usage()
    {
        Console.WriteLine($"""
            Lizenzwerkzeug (nur für den Herausgeber)

              {Argument} paar <ordner>
                  Neues Schlüsselpaar: privater Schlüssel als PEM in den Ordner,
                  öffentlicher Schlüssel zum Eintragen in LicenseToken.PublicKey.

              {Argument} schluessel [anzahl]
                  Neue Lizenzschlüssel ausgeben (Standard: 1).

              {Argument} unterschreiben <privat.pem> <schluessel> <pc-kennung>
                      [--inhaber "Name"] [--plaetze 5] [--standort] [--tage 365] [--rechner NAME]
                  Freischaltung für genau diesen PC erzeugen.

              {Argument} pruefen <freischaltung|datei>
                  Eine Freischaltung anzeigen und die Unterschrift prüfen.

            Diese PC-Kennung: {MachineId.Current}
            """);
        // Usage also serves unknown or missing subcommands and returns 0 for them as well.
        return 0;
    }

    private static int CreateKeyPair(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
        {
            Console.WriteLine("Bitte einen Ordner angeben.");
            return 2;
        }
        // The directory is created before the existence check, so a new folder gets made even if
        // nothing is written afterwards.
        Directory.CreateDirectory(dir);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var path = Path.Combine(dir, $"welrovan-lizenz-privat.pem");
        // An existing private key is never replaced; the freshly generated pair is discarded and
        // the exit code is 2.
        if (File.Exists(path))
        {
            Console.WriteLine($"{path} gibt es schon – nichts überschrieben.");
            return 2;
        }
        // PKCS#8 PEM written as UTF-8 without a byte order mark.
        File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem() + Environment.NewLine, new UTF8Encoding(false));
        Console.WriteLine($"Privater Schlüssel: {path}");
        Console.WriteLine("  Dieser Schlüssel gehört NICHT in das Programm und NICHT in den Webordner.");
        Console.WriteLine();
        Console.WriteLine("In License.cs bei LicenseToken.PublicKey eintragen:");
        // The public half is printed as Base64 SubjectPublicKeyInfo, one line ready to paste.
        Console.WriteLine(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        return 0;
    }

    private static int CreateKeys(string? countText)
    {
        // The count is clamped to 1..500: "1000" gives 500, "0" gives 1, and null or "abc" gives
        // 1.
        var count = int.TryParse(countText, out var n) ? Math.Clamp(n, 1, 500) : 1;
        for (var i = 0; i < count; i++)
            Console.WriteLine(LicenseKey.Create());
        return 0;
    }

    private static int Sign(string[] rest)
    {
        // Four elements are needed: the subcommand, the PEM path, the license key and the machine
        // ID.
        if (rest.Length < 4)
        {
            Console.WriteLine($"Erwartet: {Argument} unterschreiben <privat.pem> <schluessel> <pc-kennung> [Optionen]");
            return 2;
        }
        var keyFile = rest[1];
        var key = LicenseKey.Normalize(rest[2]);
        if (key is null)
        {
            Console.WriteLine($"„{rest[2]}“ ist kein gültiger Lizenzschlüssel (Prüfsumme stimmt nicht).");
            return 2;
        }
        // Only hex digits are kept and lowercased, so dashes and case do not matter. The result
        // must have 32 characters, the full MachineId.Current form. A shortened display form has
        // only 16 and is rejected.
        var machine = new string(rest[3].Where(char.IsAsciiHexDigit).ToArray()).ToLowerInvariant();
        if (machine.Length != 32)
        {
            Console.WriteLine("Die PC-Kennung besteht aus 32 Hex-Zeichen (sie steht im Statusfenster des Ziel-PCs).");
            return 2;
        }

        string holder = "", machineHost = "";
        int seats = 1;
        int days = 0; // 0 = unbefristet
        bool site = false;

        // Options start at rest[4]. Options with a value call Next, which moves i past the value
        // they consume.
        for (int i = 4; i < rest.Length; i++)
        {
            switch (rest[i].ToLowerInvariant())
            {
                case "--inhaber":
                    holder = Next(ref rest, ref i) ?? "";
                    break;
                case "--plaetze":
                    // A missing or non-numeric seat count falls back to 1. Values are clamped to
                    // 1..100000.
                    seats = int.TryParse(Next(ref rest, ref i), out var s) ? Math.Clamp(s, 1, 100_000) : 1;
                    break;
                case "--standort":
                    site = true;
                    break;
                case "--tage":
                    // "--tage 365" sets expiry to 365 days after issue. A negative value clamps to
                    // 0, and 0 means no expiry date.
                    days = int.TryParse(Next(ref rest, ref i), out var t) ? Math.Clamp(t, 0, 36_500) : 0;
                    break;
                case "--rechner":
                    machineHost = Next(ref rest, ref i) ?? "";
                    break;
                default:
                    Console.WriteLine($"Unbekannte Option: {rest[i]}");
                    return 2;
            }
        }

        using var ecdsa = ECDsa.Create();
        // ImportFromPem replaces the default key with the one from the file; the file must hold a
        // private key for signing to work.
        ecdsa.ImportFromPem(File.ReadAllText(keyFile));

        var issued = DateTimeOffset.Now;
        // A site license always carries 0 seats in the payload, whatever --plaetze said.
        var payload = LicenseToken.Payload(
            product: "pro",
            key: key,
            machine: machine,
            holder: holder,
            seats: site ? 0 : seats,
            site: site,
            issued: issued,
            expires: days > 0 ? issued.AddDays(days) : null,
            machineHost: machineHost);

        // The SHA-256 signature covers the exact payload bytes and is encoded as a DER sequence
        // (RFC 3279).
        var signature = ecdsa.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var token = LicenseToken.Build(payload, signature);

        // The token is printed before the self-check, so it appears even when the check below
        // reports a failure.
        Console.WriteLine(token);
        Console.WriteLine();
        // Die eigene Prüfung hinterher – so fällt ein falscher Schlüssel beim Ausstellen auf und nicht am Ziel-PC.
        if (LicenseToken.TryRead(token, out var license, out var reason))
            Console.WriteLine(LicenseToken.Describe(license!));
        else
            Console.WriteLine($"ACHTUNG – die eigene Prüfung schlägt fehl: {reason}");
        return 0;
    }

    private static int Check(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            Console.WriteLine("Bitte die Freischaltung oder eine Datei angeben.");
            return 2;
        }
        // If the argument names an existing file, its contents are read; otherwise the argument
        // itself is taken as the token.
        var text = File.Exists(input) ? File.ReadAllText(input) : input;
        if (!LicenseToken.TryRead(text, out var license, out var reason))
        {
            Console.WriteLine($"Ungültig: {reason}");
            return 1;
        }
        Console.WriteLine(LicenseToken.Describe(license!));
        // Machine IDs are compared case-insensitively, the same way LicenseService.Evaluate does.
        Console.WriteLine(string.Equals(license!.Machine, MachineId.Current, StringComparison.OrdinalIgnoreCase)
            ? "Sie gilt für diesen PC."
            : $"Sie gilt NICHT für diesen PC (hier: {MachineId.Current}).");
        return 0;
    }

    /// <summary>
    /// Next returns the following argument and advances i. If the option is last, it returns null
    /// and leaves i unchanged, so "--inhaber" at the end leaves the holder empty.
    /// </summary>
    private static string? Next(ref string[] rest, ref int i) => i + 1 < rest.Length ? rest[++i] : null;
}
