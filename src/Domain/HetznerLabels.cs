using System.Collections.Generic;
using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The labels a server is registered under, and the one that ties it to
/// the panel's service.
/// </summary>
/// <remarks>
/// The panel's service id is written on the server, so the server can be
/// looked up by that label.
/// </remarks>
public static class HetznerLabels
{
    /// <summary>The key the panel writes its service id under.</summary>
    public const string ServiceKey = "hostpanel-service";

    /// <summary>
    /// The labels a server is registered under.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ForService(int serviceId) =>
        new Dictionary<string, string>
        {
            [ServiceKey] = serviceId.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// Whether the given labels bind a server to the service.
    /// </summary>
    public static bool IsOwnedBy(IReadOnlyDictionary<string, string> labels, int serviceId)
    {
        // Matching is by exact string, so "042" or " 42" does not bind to service 42. A negative
        // id is written as "-5" and matches here.
        var key = serviceId.ToString(CultureInfo.InvariantCulture);

        // ServiceIdOf disagrees at the edges: it reads "042" as 42, and returns nothing for "-5"
        // because a sign is not allowed.
        return labels.TryGetValue(ServiceKey, out var value) && value == key;
    }

    /// <summary>
    /// The service id a server is labelled with, or nothing when it
    /// carries none the panel wrote.
    /// </summary>
    /// <remarks>
    /// Parsed without sign or surrounding whitespace.
    /// </remarks>
    public static int? ServiceIdOf(IReadOnlyDictionary<string, string> labels) =>
        labels.TryGetValue(ServiceKey, out var value)
        && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            ? id
            : null;
}
