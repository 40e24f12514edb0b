using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for the Hetzner error envelope <c>{ "error": {...} }</c> —
/// internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerErrorEnvelopeWire(
    [property: JsonPropertyName("error")] HetznerErrorWire? Error);
