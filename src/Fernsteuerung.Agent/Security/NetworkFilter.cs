using System.Net;
using Fernsteuerung.Agent.Config;

namespace Fernsteuerung.Agent.Security;

/// <summary>
/// Lässt nur Gegenstellen aus dem lokalen Netz zu: Loopback, Link-Local, private IPv4-Bereiche,
/// IPv6-ULA sowie die Netze aus <see cref="AgentConfig.AllowedNetworks"/>.
/// </summary>
internal sealed class NetworkFilter
{
    private static readonly IPNetwork[] LocalNetworks =
    [
        IPNetwork.Parse("10.0.0.0/8"),
        IPNetwork.Parse("172.16.0.0/12"),
        IPNetwork.Parse("192.168.0.0/16"),
        IPNetwork.Parse("169.254.0.0/16"),
        IPNetwork.Parse("fc00::/7"),
        IPNetwork.Parse("fe80::/10"),
    ];

    private readonly List<IPNetwork> _extra = new();

    public NetworkFilter(AgentConfig config)
    {
        foreach (var entry in config.AllowedNetworks)
        {
            if (IPNetwork.TryParse(entry.Trim(), out var network))
                _extra.Add(network);
            else
                Log.Warn($"Freigegebenes Netz „{entry}“ ist keine gültige CIDR-Angabe (z. B. 10.8.0.0/16) – ignoriert.");
        }
    }

    public bool IsAllowed(IPAddress? address)
    {
        if (address is null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address))
            return true;
        return LocalNetworks.Any(n => n.Contains(address)) || _extra.Any(n => n.Contains(address));
    }
}
