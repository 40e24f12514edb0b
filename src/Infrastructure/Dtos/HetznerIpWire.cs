using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for a Hetzner public network IP entry —
/// internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerIpWire(
    [property: JsonPropertyName("ip")] string Ip);
