using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The values of <c>server.status</c> as Hetzner sends them.
/// </summary>
/// <remarks>
/// Parsing never fails: a value not listed here gives <see cref="HetznerServerStatus.Unknown" />.
/// </remarks>
public static class HetznerServerStatuses
{
    /// <summary>Hetzner's words, in lowercase, as it sends them.</summary>
    public const string Running = "running";
    /// <summary>
    /// Parse matches these exactly, case and spacing included, so "Off" or " off" give Unknown. A
    /// new status needs both a constant here and an arm in Parse.
    /// </summary>
    public const string Off = "off";
    public const string Initializing = "initializing";
    public const string Starting = "starting";
    public const string Stopping = "stopping";
    public const string Migrating = "migrating";
    public const string Rebuilding = "rebuilding";
    /// <summary>
    /// Unknown has no word; null or any other text parses to it.
    /// </summary>
    public const string Deleting = "deleting";

    /// <summary>
    /// The lifecycle state named by <c>server.status</c>, <see cref="HetznerServerStatus.Unknown" />
    /// when it gives a value not known here.
    /// </summary>
    public static HetznerServerStatus Parse(string status) => status switch
    {
        Running => HetznerServerStatus.Running,
        Off => HetznerServerStatus.Off,
        Initializing => HetznerServerStatus.Initializing,
        Starting => HetznerServerStatus.Starting,
        Stopping => HetznerServerStatus.Stopping,
        Migrating => HetznerServerStatus.Migrating,
        Rebuilding => HetznerServerStatus.Rebuilding,
        Deleting => HetznerServerStatus.Deleting,
        _ => HetznerServerStatus.Unknown
    };
}
