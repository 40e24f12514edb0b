using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// One Cloud server, read from the <c>server</c> object of the Cloud API.
/// </summary>
/// <remarks>
/// Sizes are held in bytes; <see cref="HetznerSizes" /> converts gigabytes into bytes.
/// </remarks>
/// <param name="Id">Hetzner's identification of the server.</param>
/// <param name="Name">The name the server was given when it was created.</param>
/// <param name="Status">Where the server is in Hetzner's lifecycle.</param>
/// <param name="PlanName">The Server type's name, e.g. <c>cx23</c>, or nothing when the response did not name one.</param>
/// <param name="Labels">The labels attached to the server.</param>
/// <param name="Ipv4Address">The server's public IPv4 address, or nothing for a server with no IPv4 address.</param>
/// <param name="Ipv6Address">The block the server was given on the public network, e.g. <c>2001:db8::/64</c>, or nothing.</param>
/// <param name="MemoryBytes">The server type's RAM in bytes, or nothing when the response did not give it.</param>
/// <param name="DiskBytes">The server type's disk in bytes, or nothing when the response did not give it.</param>
/// <param name="OutgoingTrafficBytes">The outgoing traffic so far in the current billing month, in bytes, or nothing.</param>
/// <param name="IncludedTrafficBytes">The traffic the server type includes, in bytes, or nothing.</param>
/// <param name="BackupsEnabled">Whether Hetzner's automated backups of the server are enabled.</param>
public sealed record HetznerServer(
    long Id,
    string Name,
    HetznerServerStatus Status,
    string? PlanName,
    IReadOnlyDictionary<string, string> Labels,
    string? Ipv4Address,
    string? Ipv6Address,
    long? MemoryBytes,
    long? DiskBytes,
    long? OutgoingTrafficBytes,
    long? IncludedTrafficBytes,
    bool BackupsEnabled = false)
{
    /// <summary>
    /// The server's identifier as text, in the invariant culture.
    /// </summary>
    public string Reference => Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Where the server is, in the panel's terms, or nothing while it is stopping, being deleted or
    /// in an unknown state.
    /// </summary>
    public VirtualServerPowerState? PowerState => Status switch
    {
        HetznerServerStatus.Running => VirtualServerPowerState.On,
        HetznerServerStatus.Off => VirtualServerPowerState.Off,
        HetznerServerStatus.Stopping => null,
        HetznerServerStatus.Initializing => VirtualServerPowerState.Working,
        HetznerServerStatus.Starting => VirtualServerPowerState.Working,
        HetznerServerStatus.Migrating => VirtualServerPowerState.Working,
        HetznerServerStatus.Rebuilding => VirtualServerPowerState.Working,
        HetznerServerStatus.Deleting => null,
        HetznerServerStatus.Unknown => null,
        _ => throw new System.InvalidOperationException("The server status is not a known value.")
    };
}
