using System.Text.Json;

namespace Fernsteuerung.Agent.Setup;

/// <summary>
/// Das Ergebnis eines Updates aus dem Browser: der Lauf mit <c>--aktualisieren</c> hinterlässt es im Datenordner,
/// die neu gestartete Fernsteuerung zeigt es dem Browser an, solange es frisch ist.
/// </summary>
internal static class RemoteUpdate
{
    public sealed record Result(bool Ok, string Version, string? Message);

    private const string FileName = "update-ergebnis.json";
    private static readonly TimeSpan ShownFor = TimeSpan.FromDays(1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Stored(bool Ok, string Version, string? Message, DateTime Time);

    /// <summary>Hält das Ergebnis des Update-Laufs fest.</summary>
    public static void Write(string dataDir, Result result)
    {
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, FileName);
        var temporary = path + ".neu";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
            new Stored(result.Ok, result.Version, result.Message, DateTime.UtcNow), Json));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Das Ergebnis des letzten Updates, wenn es höchstens einen Tag alt ist; sonst null.</summary>
    public static Result? Recent(string dataDir)
    {
        try
        {
            var path = Path.Combine(dataDir, FileName);
            if (!File.Exists(path))
                return null;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), Json);
            if (stored is null || stored.Version is null)
                return null;
            var age = DateTime.UtcNow - stored.Time.ToUniversalTime();
            return age > ShownFor ? null : new Result(stored.Ok, stored.Version, stored.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
