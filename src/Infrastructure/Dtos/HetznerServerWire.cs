/*
 * JSON shape of a Hetzner server as read from the API, mapping snake_case fields to record
 * properties.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>
/// Only Id is non-nullable, so a missing id reads as 0, while every other field, including the
/// nested server type and public network, may be null.
/// </summary>
internal sealed record HetznerServerWire(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("labels")] Dictionary<string, string>? Labels,
    [property: JsonPropertyName("server_type")] HetznerServerTypeWire? ServerType,
    [property: JsonPropertyName("public_net")] HetznerPublicNetWire? PublicNet,
    [property: JsonPropertyName("primary_disk_size")] double? PrimaryDiskSize,
    [property: JsonPropertyName("outgoing_traffic")] long? OutgoingTraffic,
    [property: JsonPropertyName("included_traffic")] long? IncludedTraffic,
    [property: JsonPropertyName("backup_window")] string? BackupWindow);
