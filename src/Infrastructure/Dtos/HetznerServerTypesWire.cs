/*
 * JSON shape of a server type list response: the server_types array plus a meta object.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

internal sealed record HetznerServerTypesWire(
    [property: JsonPropertyName("server_types")] List<HetznerServerTypeWire> ServerTypes,
    [property: JsonPropertyName("meta")] HetznerMetaWire Meta);
