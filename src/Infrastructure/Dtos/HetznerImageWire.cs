using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for a Hetzner image, a system image or a snapshot.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerImageWire(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("created")] string? Created,
    [property: JsonPropertyName("image_size")] double? ImageSize,
    [property: JsonPropertyName("deprecated")] string? Deprecated);
