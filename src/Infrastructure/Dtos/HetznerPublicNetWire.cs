using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner server <c>public_net</c> block.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerPublicNetWire(
    [property: JsonPropertyName("ipv4")] HetznerIpWire? Ipv4,
    [property: JsonPropertyName("ipv6")] HetznerIpWire? Ipv6);
