using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner Cloud rebuild request body —
/// internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerRebuildWire(
    [property: JsonPropertyName("image")] string Image);
