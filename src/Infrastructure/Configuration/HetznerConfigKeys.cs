namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

/// <summary>
/// Holds the same strings as the first three HetznerOptionKeys, but as separate constants.
/// </summary>
public static class HetznerConfigKeys
{
    /// <summary>Where new servers are placed.</summary>
    public const string Location = "location";

    /// <summary>A firewall attached to every new server.</summary>
    public const string FirewallId = "firewallId";

    /// <summary>A network attached to every new server.</summary>
    public const string NetworkId = "networkId";
}
