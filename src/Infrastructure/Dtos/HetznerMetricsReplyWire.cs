using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner metrics-response envelope.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerMetricsReplyWire(
    [property: JsonPropertyName("metrics")] HetznerMetricsWire Metrics);
