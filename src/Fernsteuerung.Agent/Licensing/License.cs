using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fernsteuerung.Agent.Licensing;

/// <summary>Eine gelesene Freischaltung, deren Unterschrift aufgeht (nur <see cref="LicenseToken.TryRead"/> legt sie an).</summary>
internal sealed record License(
    string Product,
    string Key,
    string Machine,
    string MachineHost,
    string Holder,
    int Seats,
    bool Site,
    DateTimeOffset Issued,
    DateTimeOffset? Expires)
{
    public bool IsPro => Product == "pro";
}

/// <summary>Der bewertete Stand der Freischaltung auf diesem PC.</summary>
internal sealed record LicenseState(bool Pro, string Holder, string Key, int Seats, bool Site,
                                    DateTimeOffset? Issued, DateTimeOffset? Expires, string Status)
{
    public static LicenseState Standard { get; } =
        new(false, "", "", 0, false, null, null, "Standard-Ausgabe – PRO ist auf diesem PC nicht freigeschaltet.");
}

/// <summary>
/// Der Text der Freischaltung: <c>WELROVAN1.&lt;Inhalt&gt;.&lt;Unterschrift&gt;</c>, beide Teile base64url. Der Inhalt ist
/// JSON, die Unterschrift ECDSA P-256 über SHA-256 im DER-Format – geprüft mit dem eingebauten öffentlichen Schlüssel.
/// </summary>
internal static class LicenseToken
{
    /// <summary>Der öffentliche Schlüssel des Herausgebers (SubjectPublicKeyInfo, base64).</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQZdddpXyU1mLpUgw6PbID7ngzZFAltEndZTPs8pwV0+A4V7dS58WdKFn4hdzFkcsoKUIwZYrrIcwlv/PmHUiFg==";

    private const string Prefix = "WELROVAN1";
    private const string App = "Welrovan";

    public static byte[] Payload(string product, string key, string machine, string holder, int seats, bool site,
                                 DateTimeOffset issued, DateTimeOffset? expires, string machineHost)
    {
        using var buffer = new MemoryStream();
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            json.WriteString("app", App);
            json.WriteString("product", product);
            json.WriteString("key", key);
            json.WriteString("machine", machine);
            json.WriteString("host", machineHost);
            json.WriteString("holder", holder);
            json.WriteNumber("seats", seats);
            json.WriteBoolean("site", site);
            json.WriteString("issued", issued);
            if (expires is { } e)
                json.WriteString("expires", e);
            else
                json.WriteNull("expires");
            json.WriteEndObject();
        }
        return buffer.ToArray();
    }

    public static string Build(byte[] payload, byte[] signature) =>
        $"{Prefix}.{Base64Url(payload)}.{Base64Url(signature)}";

    public static bool TryRead(string? token, out License? license, out string? reason)
    {
        license = null;
        var text = new string((token ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (text.Length == 0)
        {
            reason = "Es wurde keine Freischaltung eingefügt.";
            return false;
        }

        var parts = text.Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            reason = "Das ist keine Welrovan-Freischaltung – bitte den ganzen Text ab „WELROVAN1.“ einfügen.";
            return false;
        }

        byte[] payload, signature;
        try
        {
            payload = FromBase64Url(parts[1]);
            signature = FromBase64Url(parts[2]);
        }
        catch (FormatException)
        {
            reason = "Die Freischaltung ist unvollständig oder beschädigt – bitte den Text noch einmal vollständig kopieren.";
            return false;
        }

        bool valid;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            valid = ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            valid = false;
        }
        if (!valid)
        {
            reason = "Die Unterschrift der Freischaltung stimmt nicht – sie stammt nicht vom Herausgeber oder wurde verändert.";
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.GetProperty("app").GetString() != App)
            {
                reason = "Die Freischaltung gehört zu einem anderen Produkt.";
                return false;
            }
            var key = LicenseKey.Normalize(root.GetProperty("key").GetString());
            if (key is null)
            {
                reason = "Der Lizenzschlüssel in der Freischaltung ist ungültig.";
                return false;
            }
            var expires = root.GetProperty("expires");
            license = new License(
                Product: root.GetProperty("product").GetString() ?? "",
                Key: key,
                Machine: root.GetProperty("machine").GetString() ?? "",
                MachineHost: root.GetProperty("host").GetString() ?? "",
                Holder: root.GetProperty("holder").GetString() ?? "",
                Seats: root.GetProperty("seats").GetInt32(),
                Site: root.GetProperty("site").GetBoolean(),
                Issued: root.GetProperty("issued").GetDateTimeOffset(),
                Expires: expires.ValueKind == JsonValueKind.Null ? null : expires.GetDateTimeOffset());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            reason = "Der Inhalt der Freischaltung ist nicht lesbar.";
            return false;
        }

        reason = null;
        return true;
    }

    public static string Describe(License license)
    {
        var text = new StringBuilder();
        text.AppendLine($"Ausgabe:      {(license.IsPro ? "Welrovan PRO" : $"Welrovan ({license.Product})")}");
        text.AppendLine($"Schlüssel:    {LicenseKey.Format(license.Key)}");
        text.AppendLine($"Inhaber:      {(license.Holder.Length > 0 ? license.Holder : "–")}");
        text.AppendLine($"Umfang:       {(license.Site ? "Standortlizenz" : $"{license.Seats} {(license.Seats == 1 ? "Arbeitsplatz" : "Arbeitsplätze")}")}");
        text.AppendLine($"PC-Kennung:   {license.Machine}");
        if (license.MachineHost.Length > 0)
            text.AppendLine($"Rechner:      {license.MachineHost}");
        text.AppendLine($"Ausgestellt:  {license.Issued.LocalDateTime:dd.MM.yyyy}");
        text.Append($"Gültig bis:   {(license.Expires is { } e ? e.LocalDateTime.ToString("dd.MM.yyyy") : "unbefristet")}");
        return text.ToString();
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string text)
    {
        var b64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}

/// <summary>
/// Lizenzschlüssel der Form <c>DEXP-XXXXX-XXXXX-XXXXX-XXXXX</c>: 16 Zufallszeichen und 4 Prüfzeichen aus einem Alphabet
/// ohne verwechselbare Zeichen. Die Prüfsumme (Polynom über einer Primzahl) erkennt jedes vertippte und jedes
/// vertauschte Nachbarzeichen. Die kompakte Form (20 Zeichen ohne „DEXP“ und Striche) steht in Freischaltungen.
/// </summary>
internal static class LicenseKey
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // ohne I, L, O, U
    private const string Prefix = "DEXP";
    private const int Body = 16, Check = 4;
    private const int Modulus = 1_048_573; // größte Primzahl unter 32^4

    public static string Create()
    {
        var body = new char[Body];
        for (var i = 0; i < Body; i++)
            body[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return Format(new string(body) + Checksum(body));
    }

    /// <summary>Die kompakte Form (20 Zeichen) oder null, wenn Form oder Prüfsumme nicht stimmen.</summary>
    public static string? Normalize(string? input)
    {
        var text = Compact(input ?? "");
        if (text.Length != Body + Check || text.Any(c => Alphabet.IndexOf(c) < 0))
            return null;
        return Checksum(text.AsSpan(0, Body)) == text[Body..] ? text : null;
    }

    public static string Format(string key)
    {
        var text = Compact(key);
        return text.Length == Body + Check
            ? $"{Prefix}-{text[..5]}-{text[5..10]}-{text[10..15]}-{text[15..]}"
            : key;
    }

    private static string Compact(string input)
    {
        var text = new string(input.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return text.Length == Prefix.Length + Body + Check && text.StartsWith(Prefix, StringComparison.Ordinal)
            ? text[Prefix.Length..]
            : text;
    }

    private static string Checksum(ReadOnlySpan<char> body)
    {
        long sum = 0;
        foreach (var c in body)
            sum = (sum * 37 + Alphabet.IndexOf(c) + 1) % Modulus;
        var check = new char[Check];
        for (var i = Check - 1; i >= 0; i--, sum /= Alphabet.Length)
            check[i] = Alphabet[(int)(sum % Alphabet.Length)];
        return new string(check);
    }
}
