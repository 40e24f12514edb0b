using System.Net.Http;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;

/// <summary>
/// One request to the Hetzner Cloud API. It names the
/// operation for fault naming; the plugin's secret and account are omitted
/// from logging decisions by not being part of this record — everything
/// this carries may be logged.
/// </summary>
internal sealed record HetznerCall(
    HttpMethod Method,
    string Operation,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    object? Body)
{
    /// <summary>A read.</summary>
    public static HetznerCall Get(
        string operation, string path, IReadOnlyList<KeyValuePair<string, string>>? query = null) =>
        new(HttpMethod.Get, operation, path, query ?? [], null);

    /// <summary>A request that changes something and carries a body.</summary>
    public static HetznerCall Post(string operation, string path, object? body = null) =>
        new(HttpMethod.Post, operation, path, [], body);

    /// <summary>A request that removes something.</summary>
    public static HetznerCall Delete(string operation, string path) =>
        new(HttpMethod.Delete, operation, path, [], null);
}
