using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner Cloud list-response envelope's
/// <c>meta</c> block — internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerMetaWire(
    [property: JsonPropertyName("pagination")] HetznerPaginationWire? Pagination);
