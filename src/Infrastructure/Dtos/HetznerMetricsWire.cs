using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner metrics inner object.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerMetricsWire(
    [property: JsonPropertyName("time_series")] Dictionary<string, HetznerSeriesWire> TimeSeries);
