using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for a Hetzner per-location price entry.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerPriceWire(
    [property: JsonPropertyName("location")] string Location);
