using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner Cloud create-image request body —
/// internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerCreateImageWire(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("labels")] IReadOnlyDictionary<string, string> Labels);
