namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The configurable options this plugin offers.
/// </summary>
public static class HetznerOptionKeys
{
    public const string Location = "location";

    public const string FirewallId = "firewallId";

    public const string NetworkId = "networkId";

    /// <summary>
    /// HetznerConfigKeys has no entry for this one. The other three keys use the same strings
    /// there.
    /// </summary>
    public const string Backups = "backups";
}
