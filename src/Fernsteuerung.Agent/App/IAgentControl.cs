using Fernsteuerung.Agent.Licensing;
using Fernsteuerung.Agent.Web;

namespace Fernsteuerung.Agent.App;

/// <summary>
/// Schnittstelle von der Bedienoberfläche zum laufenden Dienst.
/// </summary>
internal interface IAgentControl
{
    int RightsLevel { get; }
    bool CanChange { get; }
    bool IsService { get; }
    bool Available { get; }
    /// <summary>Name des Rechners.</summary>
    string HostName { get; }
    System.Collections.Generic.IReadOnlyList<string> Urls { get; }
    string CaFingerprint { get; }
    /// <summary>Den Rechner nur ansehen lassen, ohne Tastatur und Maus freizugeben.</summary>
    bool ViewOnly { get; }
    bool LockOnDisconnect { get; }
    /// <summary>
    /// A whole number of minutes; nothing in this interface limits its range.
    /// </summary>
    int IdleMinutes { get; }
    /// <summary>Ob ein Kennwort gesetzt ist.</summary>
    bool PasswordSet { get; }
    /// <summary>Aktuelle Freischaltung.</summary>
    LicenseInfo License { get; }
    /// <summary>Aktuelle Verbindungen.</summary>
    System.Collections.Generic.IReadOnlyList<SessionInfo> Sessions { get; }
    /// <summary>Zurückliegende Verbindungen.</summary>
    System.Collections.Generic.IReadOnlyList<HistoryEntry> History { get; }
    /// <summary>Datei des ausführlichen Protokolls.</summary>
    string LogFilePath { get; }
    /// <summary>Die letzten Zeilen des Protokolls.</summary>
    string[] RecentLog();

    /// <summary>Meldung an die Bedienoberfläche, dass sich etwas geändert hat.</summary>
    event System.Action? Changed;
    /// <summary>
    /// Declared nullable like the other events, so raising it must allow for no subscribers; the
    /// string is its only payload.
    /// </summary>
    event System.Action<string>? Connected;
    /// <summary>Rückfrage oder Meldung an die Bedienoberfläche.</summary>
    event System.Action<string, string>? Notice;
    /// <summary>Neue Zeile des Protokolls.</summary>
    event System.Action<string>? LogLine;
    /// <summary>
    /// Carries no text, unlike LogLine; RecentLog gives the current lines when a view has to be
    /// rebuilt.
    /// </summary>
    event System.Action? LogReset;

    /// <summary>
    /// Returns a plain Task with no result, so failures only surface by awaiting it; the properties
    /// have no setters, which makes these methods the only way to change ViewOnly, LockOnDisconnect
    /// and IdleMinutes.
    /// </summary>
    System.Threading.Tasks.Task SetViewOnlyAsync(bool value);
    System.Threading.Tasks.Task SetLockOnDisconnectAsync(bool value);
    System.Threading.Tasks.Task SetIdleMinutesAsync(int minutes);
    /// <summary>Prüft und übernimmt den Schlüssel.</summary>
    System.Threading.Tasks.Task ActivateLicenseAsync(string key);
    /// <summary>Übernimmt das Freischaltzertifikat des Anbieters.</summary>
    System.Threading.Tasks.Task ApplyLicenseAsync(string token);
    /// <summary>Gibt die Freischaltung frei.</summary>
    System.Threading.Tasks.Task<string> ReleaseLicenseAsync();
    /// <summary>Bittext für den Anbieter: Schlüssel und dieser Rechner.</summary>
    System.Threading.Tasks.Task<string> LicenseRequestAsync(string key);
    /// <summary>Trennt alle Leitstellen.</summary>
    System.Threading.Tasks.Task DisconnectAllAsync();
    /// <summary>Vergibt das Kennwort für Verbindungen.</summary>
    System.Threading.Tasks.Task ChangePasswordAsync(string password);
    /// <summary>CA-Zertifikat im PEM-Format.</summary>
    System.Threading.Tasks.Task<string> GetCaPemAsync();
    /// <summary>Verbindungsprüfung gegen den Dienst.</summary>
    System.Threading.Tasks.Task<string> DiagnoseAsync();
    /// <summary>Bildschirm-Messung gegen den Dienst.</summary>
    System.Threading.Tasks.Task<string> BenchmarkAsync();
}
