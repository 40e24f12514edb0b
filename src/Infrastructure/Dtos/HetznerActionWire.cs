using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>One Hetzner action; Its error spells out a failure.</summary>
internal sealed record HetznerActionWire(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("error")] HetznerErrorWire? Error);
