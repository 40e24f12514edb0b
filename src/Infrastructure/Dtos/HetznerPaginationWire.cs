using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner pagination block —
/// internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerPaginationWire(
    [property: JsonPropertyName("next_page")] int? NextPage,
    [property: JsonPropertyName("total_entries")] int? TotalEntries);
