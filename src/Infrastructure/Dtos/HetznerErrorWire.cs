using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Internal transport record for a Hetzner error object; only its code is read.
/// Internal to the HetznerCloud plugin.
/// </summary>
internal sealed record HetznerErrorWire(
    [property: JsonPropertyName("code")] string? Code);
