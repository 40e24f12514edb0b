/*
 * Runs the lifecycle actions for a service's Hetzner Cloud server through IHetznerApi and turns
 * provider failures into panel refusals or results. Create checks its input locally, then looks
 * the server up by name, so a retry adopts a server that an earlier attempt left behind for this
 * service; otherwise it checks the plan and image, orders the server and switches on backups. The
 * rebuild, plan and password actions load the server through HetznerServerAccess, deny suspended
 * services and require a settled server before changing anything. Plan changes keep a mark in the
 * shared IHetznerServiceState that records whether the server ran, so a later call can finish an
 * interrupted move. Terminate clears that stored state.
 */
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

/// <summary>
/// The create, terminate, rebuild, change-plan and reset-password actions of the module.
/// </summary>
internal sealed class HetznerLifecycleOperations
{
    private readonly ILogger _logger;
    /// <summary>
    /// Per-service state shared with other code: the suspension flag read before changes and the
    /// plan-change mark, cleared on terminate and at the end of each move.
    /// </summary>
    private readonly IHetznerServiceState _state;

    public HetznerLifecycleOperations(ILogger logger, IHetznerServiceState state)
    {
        _logger = logger;
        _state = state;
    }

    /// <summary>Creates a server, or returns the one an earlier attempt left behind.</summary>
    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        IHetznerApi api, VirtualServerCreateContext context, HetznerSettings? settings, CancellationToken ct)
    {
        // The checks up to the SSH key need no API call, so a bad request costs no provider
        // traffic.
        if (settings is null)
        {
            return Refused(PanelRefusalReason.ConfigurationInvalid);
        }

        if (!HetznerNames.IsValid(context.Name))
        {
            return Refused(PanelRefusalReason.HostnameInvalid);
        }

        if (string.IsNullOrWhiteSpace(context.Plan.Name))
        {
            return Refused(PanelRefusalReason.InvalidPackage);
        }

        if (string.IsNullOrWhiteSpace(context.ImageId))
        {
            return Refused(PanelRefusalReason.OsTemplateMissing);
        }

        // The key is optional; it is validated only when one is given.
        if (context.SshPublicKey is not null && !HetznerUserData.IsValidKey(context.SshPublicKey))
        {
            return Refused(PanelRefusalReason.ConfigurationInvalid);
        }

        // Looking up the name first makes create repeatable: if an earlier attempt created the
        // server but its result was lost, the retry finds it instead of ordering a second one.
        HetznerResult<HetznerServer> found = await api.FindServerByNameAsync(context.Name, ct);
        // A null Failure means a server with this name exists, and it is checked as the leftover
        // of an earlier attempt.
        if (found.Failure is not { } failure)
        {
            return await EarlierAttemptAsync(api, found.Value, context.Service.ServiceId, settings, ct);
        }

        // Only NotFound lets creation go on; any other lookup failure is refused with the reason
        // mapped by ToRefusal.
        if (failure is not HetznerFailure.NotFound)
        {
            return Refused(HetznerServerAccess.ToRefusal(failure));
        }

        // The plan is looked up in the configured location. NotFound here means the package is
        // unknown, while other failures keep their general mapping.
        if ((await api.FindPlanAsync(context.Plan.Name, settings.Location, ct)).Failure is { } planFailure)
        {
            return Refused(ReasonForLookup(planFailure, PanelRefusalReason.InvalidPackage));
        }

        if ((await api.FindImageAsync(context.ImageId, ct)).Failure is { } imageFailure)
        {
            return Refused(ReasonForLookup(imageFailure, PanelRefusalReason.OsTemplateMissing));
        }

        HetznerNewServer request = new(
            context.Name, context.Plan.Name, context.ImageId, context.Service.ServiceId,
            context.SshPublicKey, settings);
        HetznerResult<HetznerCreatedServer> created = await api.CreateServerAsync(request, ct);
        if (created.Failure is { } creationFailure)
        {
            // An order failure goes to RefusedCreateAsync, which treats NameTaken as a possible
            // race with another attempt.
            return await RefusedCreateAsync(api, context, settings, creationFailure, ct);
        }

        _logger.LogInformation(
            "Hetzner Cloud server created for service {ServiceId}.", context.Service.ServiceId);
        HetznerServer server = created.Value.Server;
        // If backups cannot be switched on, EnsureBackupsAsync throws although the server already
        // exists. A retry then finds it by name and goes through EarlierAttemptAsync, which
        // ensures backups again.
        await EnsureBackupsAsync(api, server, settings, ct);
        // Only this path can report the root password, because it comes from the create response.
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(new VirtualServerInstance(
            server.Reference, server.Ipv4Address, server.Ipv6Address, created.Value.RootPassword.Value));
    }

    /// <summary>Deletes the server of the service; gone already counts as done.</summary>
    public async Task<PanelActionResult> TerminateAsync(
        IHetznerApi api, PanelService service, CancellationToken ct)
    {
        // A reference that does not parse as a server id leaves nothing to delete, so it reports
        // AlreadyDone.
        if (!HetznerReferences.TryParse(service.ProvisioningRef, out long serverId))
        {
            return PanelActionResult.AlreadyDone();
        }

        // NotFound means the server is already gone. The state is still cleared, so no suspension
        // flag or plan mark outlives it. Other failures leave the state untouched.
        if ((await api.DeleteServerAsync(serverId, ct)).Failure is { } failure)
        {
            if (failure != HetznerFailure.NotFound)
            {
                return PanelActionResult.Refused(HetznerServerAccess.ToRefusal(failure));
            }

            await _state.ClearAsync(service.ServiceId, ct);
            return PanelActionResult.AlreadyDone();
        }

        await _state.ClearAsync(service.ServiceId, ct);
        _logger.LogInformation("Hetzner Cloud server of service {ServiceId} deleted.", service.ServiceId);
        return PanelActionResult.Done();
    }

    /// <summary>Rebuilds the server under the chosen image and returns the fresh root password.</summary>
    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        IHetznerApi api, VirtualServerRebuildContext context, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ValueFor<VirtualServerRootPassword>(failure);
        }

        HetznerServer server = loaded.Value;
        // Suspension is checked after the load, so a missing server is reported as a load failure,
        // not as access denied.
        if (await _state.IsSuspendedAsync(context.Service.ServiceId, ct))
        {
            return HetznerServerAccess.AccessDenied<VirtualServerRootPassword>();
        }

        HetznerServerAccess.RequireSettled(server);
        // Checking the image first turns an unknown image into OsTemplateMissing before anything
        // is rebuilt.
        if ((await api.FindImageAsync(context.ImageId, ct)).Failure is { } imageFailure)
        {
            return imageFailure is HetznerFailure.NotFound
                ? ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(
                    PanelRefusalReason.OsTemplateMissing)
                : HetznerServerAccess.ValueFor<VirtualServerRootPassword>(imageFailure);
        }

        // The rebuild response carries the new root password, which is passed on unchanged.
        HetznerResult<HetznerRootPassword> rebuilt = await api.RebuildAsync(server.Id, context.ImageId, ct);
        if (rebuilt.Failure is { } rebuildFailure)
        {
            return HetznerServerAccess.ValueFor<VirtualServerRootPassword>(rebuildFailure);
        }

        _logger.LogInformation("Hetzner Cloud server of service {ServiceId} rebuilt.", context.Service.ServiceId);
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(
            new VirtualServerRootPassword(rebuilt.Value.Value));
    }

    /// <summary>
    /// Moves the server to another plan, switching it off first when it runs — shrinking
    /// is refused — and remembering whether it ran so an interrupted move can be finished.
    /// </summary>
    public async Task<PanelActionResult> ChangePlanAsync(
        IHetznerApi api, PanelChangePackageContext context, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        HetznerServer server = loaded.Value;
        if (await _state.IsSuspendedAsync(context.Service.ServiceId, ct))
        {
            return HetznerServerAccess.AccessDenied();
        }

        // The mark is read before the plans are compared, because a matching plan can still mean a
        // move stopped before the server was restarted.
        HetznerPlanChangeMark mark = await _state.PlanChangeOfAsync(context.Service.ServiceId, ct);
        // If the server already has the target plan, no mark means there is nothing to do. With a
        // mark, the move is finished instead of repeated.
        if (server.PlanName == context.Package.Name)
        {
            return mark == HetznerPlanChangeMark.None
                ? PanelActionResult.AlreadyDone()
                : await ResumePlanChangeAsync(api, server, mark, context.Service, ct);
        }

        // Unlike creation, the plan is looked up without a location.
        HetznerResult<VirtualServerPlan> plan = await api.FindPlanAsync(context.Package.Name, null, ct);
        if (plan.Failure is { } planFailure)
        {
            return planFailure is HetznerFailure.NotFound
                ? PanelActionResult.Refused(PanelRefusalReason.InvalidPackage)
                : HetznerServerAccess.ActionFor(planFailure);
        }

        // Shrinking is refused only when both disk sizes are known. A new 40 GB disk against a
        // current 80 GB one is refused; if either size is null, the move goes on.
        if (plan.Value.DiskBytes is { } newDisk
            && server.DiskBytes is { } currentDisk
            && newDisk < currentDisk)
        {
            return PanelActionResult.Refused(PanelRefusalReason.ConfigurationInvalid);
        }

        HetznerServerAccess.RequireSettled(server);
        // The mark is written when none is stored or the server runs. A retry after an interrupted
        // power-off finds the server off, and that must not overwrite an earlier WasRunning with WasOff.
        if (mark == HetznerPlanChangeMark.None || server.Status is HetznerServerStatus.Running)
        {
            // The mark is stored before the power-off, so an interruption after the server was
            // switched off still leaves a record that it must be started again.
            mark = server.Status is HetznerServerStatus.Running
                ? HetznerPlanChangeMark.WasRunning
                : HetznerPlanChangeMark.WasOff;
            await _state.SetPlanChangeAsync(context.Service.ServiceId, mark, ct);
        }

        // The server is powered off only when it runs. If that fails, the stored mark stays, and a
        // retry keeps it as WasRunning.
        if (server.Status is HetznerServerStatus.Running
            && (await api.PowerOffAsync(server.Id, ct)).Failure is { } offFailure)
        {
            return HetznerServerAccess.ActionFor(offFailure);
        }

        if ((await api.ChangePlanAsync(server.Id, context.Package.Name, ct)).Failure is { } refusal)
        {
            return await RefusedMoveAsync(api, server, context.Service, mark, refusal, ct);
        }

        // The mark is used instead of server.Status because, on a retry, the server may now be off
        // only because of the first attempt's power-off.
        bool wasRunning = mark is HetznerPlanChangeMark.WasRunning;
        return await FinishPlanChangeAsync(api, server, wasRunning, context.Service, ct);
    }

    private static ValueResult<VirtualServerInstance, PanelRefusalReason> Refused(PanelRefusalReason reason) =>
        ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(reason);

    /// <summary>
    /// A server holding the name but not labelled for this service belongs to something else, so
    /// the name counts as invalid. An adopted server is returned as AlreadyDone with
    /// PasswordUnknown, since its password was only in the lost create response.
    /// </summary>
    private static async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> EarlierAttemptAsync(
        IHetznerApi api, HetznerServer server, int serviceId, HetznerSettings settings, CancellationToken ct)
    {
        if (!HetznerLabels.IsOwnedBy(server.Labels, serviceId))
        {
            return Refused(PanelRefusalReason.HostnameInvalid);
        }

        HetznerServerAccess.RequireSettled(server);
        await EnsureBackupsAsync(api, server, settings, ct);
        VirtualServerInstance instance = new(server.Reference, server.Ipv4Address, server.Ipv6Address, null)
        {
            PasswordUnknown = true,
        };
        return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(instance);
    }

    /// <summary>
    /// NotFound maps to the caller's specific reason, such as InvalidPackage; every other failure
    /// goes through ToRefusal.
    /// </summary>
    private static PanelRefusalReason ReasonForLookup(HetznerFailure failure, PanelRefusalReason unknown) =>
        failure is HetznerFailure.NotFound ? unknown : HetznerServerAccess.ToRefusal(failure);

    /// <summary>
    /// Refuses a failed order, unless the name is taken; then the server holding the name
    /// is checked as the leftover of an earlier attempt.
    /// </summary>
    private static async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> RefusedCreateAsync(
        IHetznerApi api, VirtualServerCreateContext context, HetznerSettings settings,
        HetznerFailure failure, CancellationToken ct)
    {
        // Only NameTaken gets a second look: the name may have been taken between the first lookup
        // and the order. If the second lookup then fails in any way, including NotFound, the name
        // is refused.
        if (failure is not HetznerFailure.NameTaken)
        {
            return Refused(HetznerServerAccess.ToRefusal(failure));
        }

        HetznerResult<HetznerServer> earlier = await api.FindServerByNameAsync(context.Name, ct);
        return earlier.Failure is not null
            ? Refused(PanelRefusalReason.HostnameInvalid)
            : await EarlierAttemptAsync(api, earlier.Value, context.Service.ServiceId, settings, ct);
    }

    private static async Task EnsureBackupsAsync(
        IHetznerApi api, HetznerServer server, HetznerSettings settings, CancellationToken ct)
    {
        // Nothing is done when backups are not wanted or are already on, so both create paths can
        // call this safely on a retry.
        if (!settings.Backups || server.BackupsEnabled)
        {
            return;
        }

        if ((await api.EnableBackupAsync(server.Id, ct)).Failure is not null)
        {
            throw new HetznerApiException(
                HetznerApiProblem.ActionFailed, "the backup could not be switched on");
        }
    }

    /// <summary>
    /// Starts the server again when the refused move had found it running, and abandons
    /// the change.
    /// </summary>
    private async Task<PanelActionResult> RefusedMoveAsync(
        IHetznerApi api, HetznerServer server, PanelService service,
        HetznerPlanChangeMark mark, HetznerFailure refusal, CancellationToken ct)
    {
        // If the restart fails, the mark is not cleared. A retry then finds the old plan and the
        // server off, keeps WasRunning, and tries the move again.
        if (mark is HetznerPlanChangeMark.WasRunning
            && (await api.PowerOnAsync(server.Id, ct)).Failure is { } onFailure)
        {
            return HetznerServerAccess.ActionFor(onFailure);
        }

        // The mark is cleared before the original refusal is reported, so the next request starts
        // a fresh move.
        await _state.SetPlanChangeAsync(service.ServiceId, HetznerPlanChangeMark.None, ct);
        return HetznerServerAccess.ActionFor(refusal);
    }

    /// <summary>
    /// Continues a move that ended before the server was started again; it is started only
    /// when it ran before the move and is still off.
    /// </summary>
    private async Task<PanelActionResult> ResumePlanChangeAsync(
        IHetznerApi api, HetznerServer server, HetznerPlanChangeMark mark,
        PanelService service, CancellationToken ct)
    {
        HetznerServerAccess.RequireSettled(server);
        // The server is started only if it ran before the move and is still off. With WasOff, or
        // if it was started in the meantime, no power-on is sent.
        bool wasRunning = mark is HetznerPlanChangeMark.WasRunning
            && server.Status is HetznerServerStatus.Off;
        return await FinishPlanChangeAsync(api, server, wasRunning, service, ct);
    }

    /// <summary>Starts the server again when asked to, and clears the remembered mark.</summary>
    private async Task<PanelActionResult> FinishPlanChangeAsync(
        IHetznerApi api, HetznerServer server, bool startServer, PanelService service, CancellationToken ct)
    {
        // A failed power-on returns before the mark is cleared, so the next call with the same
        // package resumes here.
        if (startServer && (await api.PowerOnAsync(server.Id, ct)).Failure is { } onFailure)
        {
            return HetznerServerAccess.ActionFor(onFailure);
        }

        await _state.SetPlanChangeAsync(service.ServiceId, HetznerPlanChangeMark.None, ct);
        _logger.LogInformation(
            "Hetzner Cloud server of service {ServiceId} moved to another plan.", service.ServiceId);
        return PanelActionResult.Done();
    }

    /// <summary>Gives the root password a new value; the new one is returned once.</summary>
    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        IHetznerApi api, PanelChangePasswordContext context, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, context.Service, ct);
        if (loaded.Failure is { } loadFailure)
        {
            return HetznerServerAccess.ValueFor<VirtualServerRootPassword>(loadFailure);
        }

        HetznerServer server = loaded.Value;
        if (await _state.IsSuspendedAsync(context.Service.ServiceId, ct))
        {
            return HetznerServerAccess.AccessDenied<VirtualServerRootPassword>();
        }

        HetznerServerAccess.RequireSettled(server);
        // A powered-off server is refused with ServerMustBeRunning before the reset is sent to the
        // API.
        if (server.Status is HetznerServerStatus.Off)
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(
                PanelRefusalReason.ServerMustBeRunning);
        }

        HetznerResult<HetznerRootPassword> reset = await api.ResetPasswordAsync(server.Id, ct);
        if (reset.Failure is { } failure)
        {
            return HetznerServerAccess.ValueFor<VirtualServerRootPassword>(failure);
        }

        _logger.LogInformation(
            "Hetzner Cloud root password of service {ServiceId} reset.", context.Service.ServiceId);
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(
            new VirtualServerRootPassword(reset.Value.Value));
    }
}
