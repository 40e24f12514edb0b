using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner Cloud server-response envelope
/// <c>{ "server": {...} }</c> — internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerServerEnvelopeWire(
    [property: JsonPropertyName("server")] HetznerServerWire Server);
