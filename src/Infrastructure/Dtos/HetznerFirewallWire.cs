using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for a firewall attached at creation, <c>{ "firewall": id }</c>.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerFirewallWire(
    [property: JsonPropertyName("firewall")] long Firewall);
