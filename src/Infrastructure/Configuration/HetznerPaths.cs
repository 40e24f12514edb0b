/*
 * Builds relative paths for servers, images, metrics and actions, which HetznerEndpoint.Resolve
 * places under "/v1/". Ids are formatted with the invariant culture so the text does not depend on
 * the current culture.
 */
using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

public static class HetznerPaths
{
    public const string Version = "v1";
    public const string Servers = "servers";
    public const string ServerTypes = "server_types";
    public const string Images = "images";
    public const string Metrics = "metrics";

    /// <summary>
    /// Action names passed to ServerAction, where each becomes the last path segment.
    /// </summary>
    public const string PowerOn = "poweron";
    public const string PowerOff = "poweroff";
    public const string Reboot = "reboot";
    public const string Rebuild = "rebuild";
    public const string ChangeType = "change_type";
    public const string ResetPassword = "reset_password";
    public const string RequestConsole = "request_console";
    public const string CreateImage = "create_image";
    public const string EnableBackup = "enable_backup";
    private const string Actions = "actions";

    public static string Server(long id) => $"{Servers}/{id.ToString(CultureInfo.InvariantCulture)}";

    public static string Image(long id) => $"{Images}/{id.ToString(CultureInfo.InvariantCulture)}";

    public static string ServerMetrics(long id) => $"{Server(id)}/{Metrics}";

    /// <summary>
    /// Example: ServerAction(42, Reboot) gives "servers/42/actions/reboot", while Action(42) gives
    /// the top-level path "actions/42".
    /// </summary>
    public static string ServerAction(long id, string action) => $"{Server(id)}/{Actions}/{action}";

    public static string Action(long id) => $"{Actions}/{id.ToString(CultureInfo.InvariantCulture)}";
}
