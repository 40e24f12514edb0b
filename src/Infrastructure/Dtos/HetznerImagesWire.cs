using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Listing response: the images sit under "images", next to a "meta" block.
/// </summary>
internal sealed record HetznerImagesWire(
    [property: JsonPropertyName("images")] List<HetznerImageWire> Images,
    [property: JsonPropertyName("meta")] HetznerMetaWire? Meta);
