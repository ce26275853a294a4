using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Bilder auf der Zwischenablage des PCs (ein zuletzt kopierter Screenshot), die der Browser per Tastenkürzel holen kann.
/// </summary>
internal sealed class ClipboardImages
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private const int MaxEntries = 4;
    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    private sealed record Entry(byte[] Png, DateTime Expires);

    /// <summary>Legt ein Bild ab und liefert das Geheimnis, über das es abgeholt wird.</summary>
    public string Put(byte[] png)
    {
        Prune();
        // 16 random bytes give 32 lowercase hex characters. This token is the only key to the
        // image.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Every entry gets the same 5-minute lifetime. Keeping the 4 latest expiries therefore
        // keeps the 4 newest images.
        _entries[token] = new Entry(png, DateTime.UtcNow + Lifetime);
        // Ältere fallen weg – die Zwischenablage des Rechners ist ohnehin nur der zuletzt kopierte Eintrag.
        foreach (var e in _entries.OrderByDescending(e => e.Value.Expires).Skip(MaxEntries))
            _entries.TryRemove(e.Key, out _);
        return token;
    }

    /// <summary>
    /// Get leaves the entry in place. Take removes it even when expired, and then returns null.
    /// </summary>
    public byte[]? Get(string token) =>
        _entries.TryGetValue(token, out var e) && e.Expires > DateTime.UtcNow ? e.Png : null;

    /// <summary>Holt das Bild ab und gibt es frei.</summary>
    public byte[]? Take(string token) =>
        _entries.TryRemove(token, out var e) && e.Expires > DateTime.UtcNow ? e.Png : null;

    private void Prune()
    {
        var now = DateTime.UtcNow;
        // ConcurrentDictionary allows removing entries while it is being enumerated.
        foreach (var (token, e) in _entries)
            if (e.Expires <= now) _entries.TryRemove(token, out _);
    }
}
