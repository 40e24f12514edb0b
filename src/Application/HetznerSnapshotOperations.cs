/*
 * Carries out the snapshot jobs for a service's server over an IHetznerApi that is passed in on
 * each call, with IHetznerServiceState saying whether the service is suspended. Taking a snapshot
 * and restoring one first go through LoadSettledAsync; deleting goes straight to the lookup, so it
 * runs whatever state the server is in and even when the service is suspended. A snapshot
 * reference from the panel is only ever matched against the list made for the service's id,
 * through FindAsync. Every HetznerFailure is turned into a panel result by HetznerServerAccess,
 * and success is logged only when there was no failure.
 */
namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Provisioning;
using global::Hostpanel.Sdk.Plugins.Results;
using global::Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Microsoft.Extensions.Logging;

/// <summary>
/// The snapshots of a service's server: list, take, restore and delete. Restore and delete act
/// only on a snapshot labelled for the service, as ListSnapshotsAsync finds them.
/// </summary>
internal sealed class HetznerSnapshotOperations(ILogger logger, IHetznerServiceState state)
{
    public async Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListAsync(
        IHetznerApi api, PanelService service, CancellationToken ct)
    {
        HetznerResult<IReadOnlyList<HetznerSnapshot>> listed = await api.ListSnapshotsAsync(service.ServiceId, ct);
        if (listed.Failure is { } failure)
        {
            return HetznerServerAccess.ValueFor<IReadOnlyList<VirtualServerRestorePoint>>(failure);
        }

        // The snapshot status enum is sent to the panel as its name, through ToString.
        return ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>.Done(listed.Value
            .Select(snapshot => new VirtualServerRestorePoint(
                snapshot.Reference, snapshot.Name, snapshot.Status.ToString(), snapshot.CreatedAt, snapshot.SizeBytes))
            .ToList());
    }

    public async Task<PanelActionResult> CreateAsync(
        IHetznerApi api, VirtualServerRestorePointCreateContext context, CancellationToken ct)
    {
        // The checks run before the API is asked to take anything, so a missing, suspended or busy
        // server never gets a snapshot call.
        HetznerResult<HetznerServer> loaded = await LoadSettledAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        // The loaded server's own Id is used here, not the panel's reference, along with the
        // service id.
        HetznerResult created = await api.CreateSnapshotAsync(loaded.Value.Id, context.Name, context.Service.ServiceId, ct);
        if (created.Failure is null)
        {
            logger.LogInformation("Hetzner Cloud snapshot of service {ServiceId} taken.", context.Service.ServiceId);
        }

        return HetznerServerAccess.ActionFor(created, PanelActionResult.Done());
    }

    /// <summary>
    /// Rebuilds the server from the snapshot's image, the one way the API restores a snapshot.
    /// </summary>
    public async Task<PanelActionResult> RestoreAsync(
        IHetznerApi api, VirtualServerRestorePointContext context, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await LoadSettledAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        // The lookup comes after the server checks, so for a suspended service even an unknown
        // reference gives AccessDenied and not NotFound.
        HetznerResult<HetznerSnapshot> snapshot = await FindAsync(api, context, ct);
        if (snapshot.Failure is { } snapshotFailure)
        {
            return HetznerServerAccess.ActionFor(snapshotFailure);
        }

        // The snapshot's Reference goes in as the rebuild image; the root password that comes back
        // is dropped, and the panel gets only Done.
        HetznerResult<HetznerRootPassword> rebuilt = await api.RebuildAsync(loaded.Value.Id, snapshot.Value.Reference, ct);
        if (rebuilt.Failure is { } rebuildFailure)
        {
            return HetznerServerAccess.ActionFor(rebuildFailure);
        }

        logger.LogInformation("Hetzner Cloud snapshot of service {ServiceId} restored.", context.Service.ServiceId);
        return PanelActionResult.Done();
    }

    public async Task<PanelActionResult> DeleteAsync(
        IHetznerApi api, VirtualServerRestorePointContext context, CancellationToken ct)
    {
        // The delete call takes the snapshot's Id, while the panel chose the snapshot by its
        // Reference.
        HetznerResult<HetznerSnapshot> snapshot = await FindAsync(api, context, ct);
        if (snapshot.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        HetznerResult deleted = await api.DeleteSnapshotAsync(snapshot.Value.Id, ct);
        if (deleted.Failure is null)
        {
            logger.LogInformation("Hetzner Cloud snapshot of service {ServiceId} deleted.", context.Service.ServiceId);
        }

        return HetznerServerAccess.ActionFor(deleted, PanelActionResult.Done());
    }

    /// <summary>
    /// The service's server, loaded first, so a missing server is reported before a suspension;
    /// a suspended service is denied, and a busy server throws.
    /// </summary>
    private async Task<HetznerResult<HetznerServer>> LoadSettledAsync(IHetznerApi api, PanelService service, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is not null)
        {
            return loaded;
        }

        if (await state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return HetznerFailure.AccessDenied;
        }

        // This runs only once the server exists and the service is not suspended.
        HetznerServerAccess.RequireSettled(loaded.Value);
        return loaded;
    }

    /// <summary>The service's snapshot with the reference the panel passed back, or NotFound.</summary>
    private static async Task<HetznerResult<HetznerSnapshot>> FindAsync(
        IHetznerApi api, VirtualServerRestorePointContext context, CancellationToken ct)
    {
        HetznerResult<IReadOnlyList<HetznerSnapshot>> listed = await api.ListSnapshotsAsync(context.Service.ServiceId, ct);
        if (listed.Failure is { } failure)
        {
            return failure;
        }

        // Only an exact match counts; a reference that belongs to another service's snapshots is
        // not in this list, so it gives NotFound.
        return listed.Value.FirstOrDefault(snapshot => snapshot.Reference == context.Reference) is { } found
            ? found
            : HetznerFailure.NotFound;
    }
}
