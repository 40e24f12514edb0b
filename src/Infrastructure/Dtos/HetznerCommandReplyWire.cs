using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

/// <summary>Hetzner answers a command with the server, the action it carried out and any secrets it hands out.</summary>
internal sealed record HetznerCommandReplyWire(
    [property: JsonPropertyName("server")] HetznerServerWire? Server,
    [property: JsonPropertyName("action")] HetznerActionWire? Action,
    [property: JsonPropertyName("next_actions")] List<HetznerActionWire>? NextActions,
    [property: JsonPropertyName("root_password")] string? RootPassword,
    [property: JsonPropertyName("wss_url")] string? WebSocketAddress,
    [property: JsonPropertyName("password")] string? Password)
{
    /// <summary>Keeps the secrets out of every trace.</summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Only Server and Action are written; NextActions and the three secrets never appear, so a
        // new member shows in ToString only if appended here.
        builder.Append("Server = ").Append(Server);
        builder.Append(", Action = ").Append(Action);
        builder.Append(", Secrets = ***");
        return true;
    }
}
