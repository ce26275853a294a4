using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fernsteuerung.Agent.Security;

/// <summary>
/// Anmeldungen im Browser (Cookie <c>fs_sitzung</c>) und die Sperre nach Fehlversuchen je Herkunft.
/// Die Sitzungen stehen nur als SHA-256-Hash in <c>sessions.json</c> und überstehen so einen Neustart.
/// </summary>
internal sealed class AuthService
{
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    private const int FreeFailures = 5;
    private static readonly TimeSpan FirstLock = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxLock = TimeSpan.FromMinutes(15);

    private readonly Lock _sync = new();
    private readonly string _path;
    private readonly Dictionary<string, DateTime> _sessions;   // Hash des Tokens → Ablauf (UTC)
    private readonly Dictionary<string, (int Count, DateTime Until)> _failures = new();

    public AuthService(string dataDir)
    {
        _path = Path.Combine(dataDir, "sessions.json");
        _sessions = Load();
    }

    public bool IsValid(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return false;
        var key = Hash(token);
        lock (_sync)
            return _sessions.TryGetValue(key, out var expires) && expires > DateTime.UtcNow;
    }

    public string CreateSession()
    {
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        lock (_sync)
        {
            _sessions[Hash(token)] = DateTime.UtcNow + SessionLifetime;
            Save();
        }
        return token;
    }

    public void Revoke(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return;
        lock (_sync)
        {
            if (_sessions.Remove(Hash(token)))
                Save();
        }
    }

    /// <summary>Alle Browser-Anmeldungen beenden (nach einem Passwortwechsel).</summary>
    public void RevokeAll()
    {
        lock (_sync)
        {
            _sessions.Clear();
            Save();
        }
    }

    /// <summary>Restliche Sperrzeit dieser Herkunft, oder null, wenn sie es versuchen darf.</summary>
    public TimeSpan? LockedFor(string address)
    {
        lock (_sync)
        {
            if (!_failures.TryGetValue(address, out var entry))
                return null;
            var left = entry.Until - DateTime.UtcNow;
            return left > TimeSpan.Zero ? left : null;
        }
    }

    /// <summary>Einen Fehlversuch zählen; liefert die neue Sperrdauer, solange noch keine gilt null.</summary>
    public TimeSpan? RegisterFailure(string address)
    {
        lock (_sync)
        {
            _failures.TryGetValue(address, out var entry);
            var count = entry.Count + 1;
            if (count < FreeFailures)
            {
                _failures[address] = (count, DateTime.MinValue);
                return null;
            }

            // 30 s beim fünften Fehlversuch, danach jeweils doppelt so lang, höchstens 15 min
            var doublings = Math.Min(count - FreeFailures, 5);
            var wait = TimeSpan.FromTicks(Math.Min(FirstLock.Ticks << doublings, MaxLock.Ticks));
            _failures[address] = (count, DateTime.UtcNow + wait);
            return wait;
        }
    }

    public void RegisterSuccess(string address)
    {
        lock (_sync)
            _failures.Remove(address);
    }

    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private Dictionary<string, DateTime> Load()
    {
        try
        {
            if (!File.Exists(_path))
                return new();
            var stored = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(_path)) ?? new();
            var now = DateTime.UtcNow;
            return stored.Where(s => s.Value > now).ToDictionary(s => s.Key, s => s.Value);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"Gespeicherte Anmeldungen nicht lesbar ({e.Message}) – alle Browser melden sich neu an.");
            return new();
        }
    }

    // Aufruf nur unter _sync
    private void Save()
    {
        var now = DateTime.UtcNow;
        foreach (var expired in _sessions.Where(s => s.Value <= now).Select(s => s.Key).ToList())
            _sessions.Remove(expired);
        try
        {
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_sessions));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"Anmeldungen nicht gespeichert: {e.Message}");
        }
    }
}
