using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;

/// <summary>
/// Talks to Hetzner Cloud. Every call can tell you it failed, so nothing here
/// throws for a Hetzner answer.
/// </summary>
public interface IHetznerApi
{
    /// <summary>
    /// Reads one server by its Hetzner id. A missing server comes back as a failed result, not an
    /// exception.
    /// </summary>
    Task<HetznerResult<HetznerServer>> GetServerAsync(long id, CancellationToken ct);

    /// <summary>Finds a server by exact name, or not found once none matches.</summary>
    Task<HetznerResult<HetznerServer>> FindServerByNameAsync(string name, CancellationToken ct);

    /// <summary>One page of servers, so large accounts stay memory-bounded.</summary>
    Task<HetznerResult<HetznerPage<HetznerServer>>> ListServersAsync(int page, CancellationToken ct);

    /// <summary>The plans a server can be in, at one location.</summary>
    Task<HetznerResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(string location, CancellationToken ct);

    /// <summary>The plan with this name at this location, or not found.</summary>
    Task<HetznerResult<VirtualServerPlan>> FindPlanAsync(string name, string location, CancellationToken ct);

    /// <summary>The operating system images.</summary>
    Task<HetznerResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct);

    /// <summary>The image with this name, or not found.</summary>
    Task<HetznerResult<VirtualServerImage>> FindImageAsync(string name, CancellationToken ct);

    /// <summary>Orders a server and waits until it is there.</summary>
    Task<HetznerResult<HetznerCreatedServer>> CreateServerAsync(HetznerNewServer server, CancellationToken ct);

    /// <summary>
    /// Takes the Hetzner server id, not the service id. The result carries only success or failure.
    /// </summary>
    Task<HetznerResult> PowerOnAsync(long id, CancellationToken ct);

    /// <summary>
    /// Same id and result rules as PowerOnAsync.
    /// </summary>
    Task<HetznerResult> PowerOffAsync(long id, CancellationToken ct);

    /// <summary>
    /// Same id and result rules as PowerOnAsync.
    /// </summary>
    Task<HetznerResult> RebootAsync(long id, CancellationToken ct);

    /// <summary>
    /// Removes the server itself by its Hetzner id.
    /// </summary>
    Task<HetznerResult> DeleteServerAsync(long id, CancellationToken ct);

    /// <summary>Changes the plan. The server must already be powered off.</summary>
    Task<HetznerResult> ChangePlanAsync(long id, string planName, CancellationToken ct);

    /// <summary>
    /// Reinstalls from the named image. The result carries the new root password.
    /// </summary>
    Task<HetznerResult<HetznerRootPassword>> RebuildAsync(long id, string imageName, CancellationToken ct);

    /// <summary>
    /// The result carries the new root password.
    /// </summary>
    Task<HetznerResult<HetznerRootPassword>> ResetPasswordAsync(long id, CancellationToken ct);

    /// <summary>This service's snapshots only.</summary>
    Task<HetznerResult<IReadOnlyList<HetznerSnapshot>>> ListSnapshotsAsync(int serviceId, CancellationToken ct);

    /// <summary>
    /// serviceId goes with the snapshot. ListSnapshotsAsync takes the same id to return only this
    /// service's snapshots.
    /// </summary>
    Task<HetznerResult> CreateSnapshotAsync(long serverId, string name, int serviceId, CancellationToken ct);

    /// <summary>
    /// Takes the snapshot's image id, not a server id.
    /// </summary>
    Task<HetznerResult> DeleteSnapshotAsync(long imageId, CancellationToken ct);

    /// <summary>
    /// Takes the Hetzner server id.
    /// </summary>
    Task<HetznerResult> EnableBackupAsync(long id, CancellationToken ct);

    /// <summary>A web console address, which belongs to that one request.</summary>
    Task<HetznerResult<HetznerConsole>> RequestConsoleAsync(long id, CancellationToken ct);

    /// <summary>
    /// The CPU readings for one server.
    /// </summary>
    Task<HetznerResult<HetznerReadings>> ReadReadingsAsync(long id, CancellationToken ct);
}
