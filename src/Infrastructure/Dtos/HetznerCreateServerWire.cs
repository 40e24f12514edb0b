using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner Cloud create-server request body —
/// internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerCreateServerWire(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("server_type")] string ServerType,
    [property: JsonPropertyName("image")] string Image,
    [property: JsonPropertyName("labels")] IReadOnlyDictionary<string, string> Labels,
    [property: JsonPropertyName("start_after_create")] bool StartsAfterwards,
    [property: JsonPropertyName("user_data")] string? UserData,
    [property: JsonPropertyName("location")] string? Location,
    [property: JsonPropertyName("firewalls")] List<HetznerFirewallWire>? Firewalls,
    [property: JsonPropertyName("networks")] List<long>? Networks);
