/*
 * Keeps the query-string parameter names and fixed values sent with Hetzner requests, pairing
 * names with the values they take, such as Sort with SortByIdAscending and Status with
 * StatusAvailable.
 */
namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

public static class HetznerQuery
{
    public const string Name = "name";

    public const string Page = "page";

    public const string PerPage = "per_page";

    public const string Sort = "sort";

    public const string SortByIdAscending = "id:asc";

    public const string Type = "type";

    public const string TypeSystem = "system";

    public const string TypeSnapshot = "snapshot";

    public const string LabelSelector = "label_selector";

    public const string TypeCpu = "cpu";

    public const string Start = "start";

    public const string End = "end";

    public const string Status = "status";

    public const string StatusAvailable = "available";
}
