/*
 * Holds an API token for the fixed Hetzner Cloud HTTPS host and builds request URIs and bearer
 * headers from it. TryCreate returns an instance only when the connection uses SSL, names that
 * host in any letter case, has no port or port 443, and carries a token with no whitespace or
 * control characters; otherwise it returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

public sealed class HetznerEndpoint
{
    public const string ApiHost = "api.hetzner.cloud";
    private const string BearerScheme = "Bearer";
    /// <summary>
    /// Built from scheme and host only, so its port is the HTTPS default, 443, which IsApiServer
    /// compares against.
    /// </summary>
    private static readonly Uri ApiAddress = new UriBuilder(Uri.UriSchemeHttps, ApiHost).Uri;

    private readonly string _token;

    private HetznerEndpoint(string token) => _token = token;

    public Uri BaseAddress => ApiAddress;

    public static HetznerEndpoint? TryCreate(PanelServerConnection server)
    {
        if (!server.UseSsl || !IsUsableToken(server.ApiToken) || !IsApiServer(server))
        {
            return null;
        }

        return new HetznerEndpoint(server.ApiToken!);
    }

    private static bool IsUsableToken([NotNullWhen(true)] string? token) =>
        !string.IsNullOrWhiteSpace(token)
        && !token.Any(character => char.IsWhiteSpace(character) || char.IsControl(character));

    private static bool IsApiServer(PanelServerConnection server)
    {
        if (!IsApiHost(server.Hostname))
        {
            return false;
        }

        return server.Port is null || server.Port == ApiAddress.Port;
    }

    private static bool IsApiHost(string hostname) =>
        string.Equals(hostname, ApiHost, StringComparison.OrdinalIgnoreCase);

    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        var encoded = string.Join(
            "&",
            query.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));

        // The path always starts with /v1/, so path "servers/7" with query page=2 yields
        // "/v1/servers/7?page=2"; keys and values are escaped and pairs joined with &.
        var builder = new UriBuilder(BaseAddress) { Path = $"/{HetznerPaths.Version}/{path}", Query = encoded };

        return builder.Uri;
    }

    public AuthenticationHeaderValue Authorization() => new(BearerScheme, _token);

    /// <summary>
    /// The token is masked in this text.
    /// </summary>
    public override string ToString() => $"HetznerEndpoint {{ BaseAddress = {BaseAddress}, Token = *** }}";
}
