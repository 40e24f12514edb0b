/*
 * Derives a host IPv6 address from a network string ending in "::/64", or returns null.
 */
using System;
using System.Net;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

public static class HetznerAddresses
{
    public const string NetworkSuffix = "::/64";
    public const string HostSuffix = "::1";

    public static string? Ipv6From(string? network)
    {
        if (string.IsNullOrWhiteSpace(network) || !network.EndsWith(NetworkSuffix, StringComparison.Ordinal))
        {
            return null;
        }

        // Example: "2001:db8:1::/64" leaves "2001:db8:1", which becomes "2001:db8:1::1"; text
        // failing IPAddress.TryParse yields null.
        var prefix = network[..^NetworkSuffix.Length];
        if (prefix.Length == 0)
        {
            return null;
        }

        var address = prefix + HostSuffix;

        return IPAddress.TryParse(address, out _) ? address : null;
    }
}
