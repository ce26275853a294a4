namespace Fernsteuerung.Agent.Licensing;

/// <summary>
/// Die Funktionen, die hinter der PRO-Freischaltung liegen.
/// </summary>
internal static class ProFeatures
{
    /// <summary>
    /// A new feature needs its constant here, an entry in All and a case in Name. Name falls back
    /// to a generic phrase, so Hint stays a complete sentence even for unknown IDs.
    /// </summary>
    public const string FileManager = "fm";
    public const string MultiWindow = "window";
    public const string AutoLock = "lock";
    public const string Update = "update";
    public const string History = "history";

    /// <summary>Alle Funktionen der PRO-Ausgabe – ohne Freischaltung ist jede gesperrt.</summary>
    public static readonly string[] All = [FileManager, MultiWindow, AutoLock, Update, History];

    /// <summary>Der Anzeigename der Funktion – die Meldung „in der PRO-Version“ benennt sie.</summary>
    public static string Name(string feature) => feature switch
    {
        FileManager => "Der Dateimanager",
        MultiWindow => "Das Arbeiten mit mehreren Fenstern",
        AutoLock => "Das automatische Sperren",
        Update => "Das Update aus dem Browser",
        History => "Der Verbindungsverlauf",
        _ => "Diese Funktion",
    };

    /// <summary>
    /// Der Hinweis für die Meldung der Anrufstelle: wer die Funktion vom Browser her öffnet, sieht den Weg zur
    /// Freischaltung – am Ziel-PC, mit dem Lizenzschlüssel aus dem Konto.
    /// </summary>
    public static string Hint(string feature) =>
        $"{Name(feature)} gehört zu Welrovan PRO. Den Lizenzschlüssel gibt es im Konto auf konto.example; " +
        "freigeschaltet wird er am Ziel-PC im Statusfenster unter „Lizenz“.";
}
