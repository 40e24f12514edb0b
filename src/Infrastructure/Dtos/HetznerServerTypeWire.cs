/*
 * JSON shape of a Hetzner server type, with name, cores, memory, disk, prices and an optional
 * deprecation object.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

internal sealed record HetznerServerTypeWire(
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("cores")] int? Cores,
    [property: JsonPropertyName("memory")] double? Memory,
    [property: JsonPropertyName("disk")] double? Disk,
    [property: JsonPropertyName("prices")] List<HetznerPriceWire> Prices,
    [property: JsonPropertyName("deprecation")] JsonElement? Deprecation)
{
    /// <summary>
    /// A missing field or JSON null gives false; any other value, even an empty object, counts as
    /// deprecated.
    /// </summary>
    public bool IsDeprecated => Deprecation is not null
        && Deprecation.Value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
}
