using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>Asks Hetzner to move a server to another type; The disk is kept unless asked otherwise.</summary>
internal sealed record HetznerChangeTypeWire(
    [property: JsonPropertyName("server_type")] string ServerType,
    [property: JsonPropertyName("upgrade_disk")] bool UpgradeDisk);
