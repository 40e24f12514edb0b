using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner Cloud list-response envelope
/// <c>{ "servers": [...], "meta": { "pagination": { ... } } }</c> —
/// internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerServersWire(
    [property: JsonPropertyName("servers")] List<HetznerServerWire> Servers,
    [property: JsonPropertyName("meta")] HetznerMetaWire? Meta);
