using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Fernsteuerung.Agent.Licensing;

/// <summary>
/// Die Freischaltung dieses Arbeitsplatzes – gelesen beim Start, neu eingespielt aus dem Statusfenster.
///
/// Nach außen wird nur berichtet, was im Statusfenster schon steht: ob PRO freigeschaltet ist, auf wen und für wie viele
/// Arbeitsplätze. Der Schlüssel selbst verlässt den PC nur auf dem Weg, den der Besitzer selbst wählt – zum Konto-Server
/// oder als Text, den er dort einfügt.
/// </summary>
internal sealed class LicenseService
{
    /// <summary>Wo die eingespielte Freischaltung liegt – im Datenordner.</summary>
    public const string FileName = "lizenz.txt";

    /// <summary>Der Konto-Server mit der JSON-API (POST /api/aktivieren.php).</summary>
    public const string DefaultServer = "https://konto.example";

    private readonly string _path;
    private readonly string _server;
    private readonly bool _sendHostName;

    /// <summary>Die zuletzt eingespielte Freischaltung – ihr Schlüssel wird bei der Freigabe mitgeschickt.</summary>
    private License? _license;

    /// <summary>
    /// Volatile, because State and IsPro are read from any thread; Reload, Apply and ReleaseAsync
    /// always swap in a whole new LicenseState.
    /// </summary>
    private volatile LicenseState _state = LicenseState.Standard;

    public LicenseService(string dataDir, string? server = null, bool sendHostName = true)
    {
        // The file is only ever read or replaced as a whole: Reload reads it, Apply overwrites it
        // and ReleaseAsync deletes it.
        _path = Path.Combine(dataDir, FileName);
        _server = (!string.IsNullOrEmpty(server) ? server : DefaultServer).TrimEnd('/');
        _sendHostName = sendHostName;
        Reload();
    }

    /// <summary>Meldung, wenn sich die Freischaltung ändert (wer hört darauf und holt sich den neuen Stand).</summary>
    public event Action? Changed;

    /// <summary>Der aktuelle Freischaltungs-Stand – von jedem Thread lesbar.</summary>
    public LicenseState State => _state;

    /// <summary>Ist PRO freigeschaltet? – die Kurzform, die die Funktionen am Agenten fragen.</summary>
    public bool IsPro => _state.Pro;

    /// <summary>Die Kennung dieses Rechners – sie steht im Statusfenster und im Lizenzfenster.</summary>
    public static string Machine => MachineId.Current;

    /// <summary>
    /// Was beim Freischalten in Klartext zum Server geschickt wird – wer Datenschutz will, sieht es vorher.
    /// </summary>
    public string Transmitted => _sendHostName
        ? $"Lizenzschlüssel, PC-Kennung {MachineId.Short(Machine)} und der Rechnername {Environment.MachineName}."
        : $"Lizenzschlüssel und PC-Kennung {MachineId.Short(Machine)}.";

    /// <summary>
    /// Der Text für die Offline-Freischaltung, wenn kein Konto-Server erreichbar ist – der Eigentümer trägt die
    /// Freischaltung im Konto ein.
    /// </summary>
    public string OfflineRequest(string key) =>
        $"Welrovan {Setup.InstallInfo.Version}\n" +
        $"Schlüssel: {LicenseKey.Format(key)}\n" +
        $"PC-Kennung: {Machine}\n" +
        (_sendHostName ? $"Rechner: {Environment.MachineName}\n" : "");

    /// <summary>
    /// Die Datei lesen und prüfen. Fehler zählen nie als Zugang, sondern als Standard – die Freischaltung
    /// gilt nur, wenn die Unterschrift zu diesem PC aufgeht.
    /// </summary>
    public void Reload()
    {
        // Changed fires only when Pro flips. A new status text on an unchanged Pro state, such as
        // one invalid token replacing another, stays silent.
        bool before = _state.Pro;
        // A missing or unreadable file gives null here, and Evaluate turns null into the Standard
        // state.
        _state = Evaluate(ReadFile(), out _license);
        if (_license is not null && _state.Pro)
            Log.Ok($"Welrovan PRO ist freigeschaltet – {_state.Status}");
        else if (_license is not null)
            Log.Warn($"Freischaltung nicht gültig: {_state.Status}");
        if (before != _state.Pro)
            Changed?.Invoke();
    }

    /// <summary>
    /// Eine eingefügte Freischaltung annehmen: prüfen, speichern, neu bewerten. Ist sie gegen einen anderen
    /// Rechner ausgestellt, bleibt die alte unangetastet – wer den PC wechselt, hat einen vergeblichen Versuch, keine
    /// kaputte Anlage.
    /// </summary>
    /// <returns>null, wenn die Freischaltung gilt; sonst, warum nicht.</returns>
    public string? Apply(string? token)
    {
        if (!LicenseToken.TryRead(token, out var license, out var reason))
            return reason;
        // Evaluate returns Pro only for a non-empty token, so the token! below cannot be null.
        var checkedState = Evaluate(token, out var checkedLicense);
        // A rejected token returns before the file is written, so the previous activation and
        // state stay exactly as they were.
        if (!checkedState.Pro)
            return checkedState.Status;

        try
        {
            // Saved before the in-memory state changes, so the agent never reports PRO that a
            // restart would lose. The token is trimmed, gets one trailing newline and is written
            // as UTF-8 without a BOM.
            File.WriteAllText(_path, token!.Trim() + Environment.NewLine, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            return $"Die Freischaltung ließ sich nicht speichern: {ex.Message}";
        }

        // When Evaluate reports Pro it has always set checkedLicense; the fallback only covers the
        // nullable type.
        _license = checkedLicense ?? license;
        _state = checkedState;
        Log.Ok($"Welrovan PRO freigeschaltet – {checkedState.Status}");
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Den eingetragenen Schlüssel am Konto-Server gegen diesen PC freischalten und das Ergebnis annehmen.
    /// Der Aufrufer zeigt entweder die abgelehnte Anfrage oder den gültigen Schlüssel – nichts wird als freigeschaltet
    /// angezeigt, was nicht unterschrieben zurückkam.
    /// </summary>
    /// <returns>null, wenn die Freischaltung gilt; sonst, warum nicht.</returns>
    public async Task<string?> ActivateAsync(string? keyInput, CancellationToken ct = default)
    {
        var key = LicenseKey.Normalize(keyInput);
        if (key is null)
            return "Der Lizenzschlüssel stimmt nicht – bitte noch einmal prüfen " +
                   "(Form: DEXP-XXXXX-XXXXX-XXXXX-XXXXX).";

        Log.Info($"Freischaltung wird beim Konto-Server angefragt ({_server}).");
        try
        {
            using var http = CreateClient();
            // The host field is empty when _sendHostName is off, matching what Transmitted
            // announces to the user.
            using var response = await http.PostAsJsonAsync(_server + "/api/aktivieren.php", new
            {
                api = 1,
                key = LicenseKey.Format(key),
                machine = Machine,
                host = _sendHostName ? Environment.MachineName : "",
                product = "Welrovan",
                version = Setup.InstallInfo.Version,
            }, ct);

            var body = await ReadBodyAsync(response, ct);
            // A license from the server goes through Apply, so it gets the same signature, machine
            // and expiry checks as a pasted one.
            if (body.TryGetProperty("license", out var token) && token.ValueKind == JsonValueKind.String)
                return Apply(token.GetString());

            // The server's own "error" text is preferred; without it, only the HTTP status code is
            // reported.
            var error = body.TryGetProperty("error", out var message) && message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : $"Der Konto-Server hat die Anfrage abgelehnt ({(int)response.StatusCode}).";
            Log.Warn($"Freischaltung abgelehnt: {error}");
            return error;
        }
        catch (OperationCanceledException)
        {
            // This also catches the 20-second HttpClient timeout, because HttpClient reports it as
            // a TaskCanceledException.
            return "Die Anfrage wurde abgebrochen.";
        }
        catch (Exception ex) // Netz weg, Server aus, Antwort nicht lesbar – der Weg ohne Internet steht im Text
        {
            Log.Warn($"Konto-Server nicht erreichbar: {ex.Message}");
            return $"Der Konto-Server ist nicht erreichbar ({ex.Message}).\n\n" +
                   "Ohne Internet geht es auch: Im Konto auf konto.example die PC-Kennung eintragen und die Freischaltung " +
                   "als Text einfügen.";
        }
    }

    /// <summary>
    /// Den Arbeitsplatz im Konto freigeben (soweit ein Schlüssel bekannt ist) und die Freischaltung von diesem PC
    /// löschen.
    /// </summary>
    /// <returns>Ein Hinweis für das Statusfenster, wenn etwas nicht geklappt hat (z. B. der Konto-Server war nicht erreichbar).</returns>
    public async Task<string?> ReleaseAsync(CancellationToken ct = default)
    {
        // Without a loaded license there is no key, and the server call is skipped; only the local
        // file is removed.
        var key = _license?.Key ?? "";
        string? note = null;
        if (key.Length > 0)
        {
            try
            {
                using var http = CreateClient();
                using var response = await http.PostAsJsonAsync(_server + "/api/freigeben.php", new
                {
                    api = 1,
                    key = LicenseKey.Format(key),
                    machine = Machine,
                }, ct);
                if (!response.IsSuccessStatusCode)
                    note = "Der Arbeitsplatz ließ sich beim Konto-Server nicht freigeben – bitte dort von Hand entfernen.";
            }
            catch (Exception ex)
            {
                note = $"Der Konto-Server war nicht erreichbar ({ex.Message}) – bitte den Arbeitsplatz dort von Hand entfernen.";
            }
        }

        // The local deletion runs even when the server release failed. The server note is returned
        // only if this deletion succeeds.
        try
        {
            if (File.Exists(_path))
                File.Delete(_path);
        }
        catch (Exception ex)
        {
            // If the file cannot be deleted, the in-memory state keeps the old activation, so it
            // still matches what Reload would read.
            return $"Die Freischaltung ließ sich nicht löschen: {ex.Message}";
        }

        _license = null;
        _state = LicenseState.Standard;
        Log.Info("Freischaltung entfernt – dieser PC läuft wieder in der Standard-Ausgabe.");
        Changed?.Invoke();
        return note;
    }

    private HttpClient CreateClient()
    {
        // Each call gets its own client, which the caller disposes; the 20-second timeout limits
        // every request.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Welrovan/" + Setup.InstallInfo.Version);
        return http;
    }

    /// <summary>Die Antwort des Servers, unabhängig davon, ob sie in Ordnung oder abgelehnt kam (dort steht auch, warum).</summary>
    private static async Task<JsonElement> ReadBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Clone is needed because the document is disposed when this method returns, and an
            // element that is not cloned would point into its released buffer.
            return document.RootElement.Clone();
        }
        catch (Exception)
        {
            // An unreadable body gives a default element with ValueKind Undefined.
            return default;
        }
    }

    private string? ReadFile()
    {
        try
        {
            return File.Exists(_path) ? File.ReadAllText(_path) : null;
        }
        catch (Exception ex)
        {
            Log.Warn($"Freischaltung nicht lesbar: {ex.Message}");
            return null;
        }
    }

    /// <summary>Aus dem gelesenen Inhalt den Stand machen – der einzige Ort, an dem ein Schlüssel Zugang schaltet.</summary>
    private static LicenseState Evaluate(string? token, out License? license)
    {
        license = null;
        if (string.IsNullOrEmpty(token))
            return LicenseState.Standard;
        // From here on, every rejection still reports a reason in Status while Pro stays false.
        if (!LicenseToken.TryRead(token, out var read, out var reason))
            return LicenseState.Standard with { Status = reason! };
        license = read;

        if (!read!.IsPro)
            return LicenseState.Standard with { Status = "Die Freischaltung gilt nicht für PRO." };
        // Case-insensitive, because MachineId and the signing tool both produce lowercase hex and
        // a pasted ID may be uppercase.
        if (!string.Equals(read.Machine, MachineId.Current, StringComparison.OrdinalIgnoreCase))
            return LicenseState.Standard with { Status = "Die Freischaltung gehört zu einem anderen PC – " +
                                                         "bitte im Konto einen Arbeitsplatz für diesen PC anlegen." };
        // Measured against the local clock; a license without an expiry date never runs out.
        if (read.Expires is { } expires && expires < DateTimeOffset.Now)
            return LicenseState.Standard with { Status = $"Die Freischaltung ist am {expires.LocalDateTime:dd.MM.yyyy} abgelaufen." };

        // The empty-holder fallback only affects the status text; LicenseState still receives the
        // raw, possibly empty Holder.
        var holder = read.Holder.Length > 0 ? read.Holder : "diesen PC";
        // For example, a site license gives "Standortlizenz", Seats 1 gives "1 Arbeitsplatz" and
        // Seats 5 gives "5 Arbeitsplätze".
        var size = read.Site ? "Standortlizenz" : $"{read.Seats} {(read.Seats == 1 ? "Arbeitsplatz" : "Arbeitsplätze")}";
        return new LicenseState(true, read.Holder, read.Key, read.Seats, read.Site, read.Issued, read.Expires,
                                $"Freigeschaltet für {holder} ({size}).");
    }
}
