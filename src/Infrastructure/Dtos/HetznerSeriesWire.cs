using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for a Hetzner metrics time series.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerSeriesWire(
    [property: JsonPropertyName("values")] List<List<JsonElement>> Values);
