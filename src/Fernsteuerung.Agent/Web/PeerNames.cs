using System.Collections.Concurrent;
using System.Net;

namespace Fernsteuerung.Agent.Web;

/// <summary>
/// Wie eine Gegenstelle heißt: ihre Adresse (IPv4 statt IPv4-in-IPv6), ihr Rechnername aus dem DNS, sobald er bekannt
/// ist, und die Form für das Protokoll.
/// </summary>
internal static class PeerNames
{
    private static readonly ConcurrentDictionary<string, string?> Names = new();

    /// <summary>Die Adresse in lesbarer Form („::ffff:192.168.1.5“ → „192.168.1.5“).</summary>
    public static string Address(string peer) =>
        IPAddress.TryParse(peer, out var ip) && ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4().ToString() : peer;

    /// <summary>Der Name für Anzeigen: der Rechnername, wenn schon bekannt, sonst die Adresse.</summary>
    public static string Label(string peer) =>
        Names.TryGetValue(Address(peer), out var name) && name is not null ? name : Address(peer);

    /// <summary>Für das Protokoll: „Name (Adresse)“ oder nur die Adresse.</summary>
    public static string Describe(string peer)
    {
        var address = Address(peer);
        var label = Label(peer);
        return label == address ? address : $"{label} ({address})";
    }

    /// <summary>Fragt den Rechnernamen im DNS nach (höchstens zwei Sekunden); null, wenn es keinen gibt.</summary>
    public static async Task<string?> ResolveAsync(string peer)
    {
        var address = Address(peer);
        if (Names.TryGetValue(address, out var known))
            return known;
        if (!IPAddress.TryParse(address, out var ip))
            return null;
        string? name = null;
        try
        {
            var lookup = Dns.GetHostEntryAsync(ip);
            if (await Task.WhenAny(lookup, Task.Delay(2000)) == lookup)
            {
                var host = lookup.Result.HostName;
                if (!string.IsNullOrEmpty(host) && host != address)
                    name = host.Split('.')[0];
            }
        }
        catch (Exception) { }
        Names[address] = name;
        return name;
    }
}
