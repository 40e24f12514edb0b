/*
 * Carries out the power and suspension actions for a panel service's server. Every action first
 * loads the server through HetznerServerAccess.LoadAsync and turns a load failure straight into an
 * action result. It then checks the suspension flag kept in IHetznerServiceState and the server's
 * status before making the matching IHetznerApi power call. Suspending sets that flag and powers
 * the server off, while unsuspending only clears the flag. Each change that goes through is logged
 * with the service id.
 */
namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Microsoft.Extensions.Logging;

/// <summary>
/// The power and suspension operations on a provisioned server:
/// start, stop, reboot, suspend, unsuspend. One place decides what
/// each of them may do, so the set of rules is visible whole.
/// </summary>
internal sealed class HetznerPowerOperations(ILogger logger, IHetznerServiceState state)
{
    public async Task<PanelActionResult> StartAsync(IHetznerApi api, PanelService service, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        HetznerServer server = loaded.Value;
        // Starting is denied while the service is suspended. This check runs after the load, so a
        // server that cannot be loaded is reported before any suspension.
        if (await state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return HetznerServerAccess.AccessDenied();
        }

        // A running server answers AlreadyDone without calling the API, so a repeated start
        // request makes no second power call.
        if (server.Status == HetznerServerStatus.Running)
        {
            return PanelActionResult.AlreadyDone();
        }

        // RequireSettled comes after the running check, so an already running server answers
        // AlreadyDone whatever RequireSettled would decide.
        HetznerServerAccess.RequireSettled(server);
        HetznerResult power = await api.PowerOnAsync(server.Id, ct);
        if (power.Failure is null)
        {
            logger.LogInformation("Hetzner Cloud server of service {ServiceId} powered on.", service.ServiceId);
        }

        // ActionFor is given both the power call's result and Done, and the same shape is used by
        // stop and reboot.
        return HetznerServerAccess.ActionFor(power, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> StopAsync(IHetznerApi api, PanelService service, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        HetznerServer server = loaded.Value;
        // Stopping has no suspension check, so a suspended server can still be powered off here.
        if (server.Status == HetznerServerStatus.Off)
        {
            return PanelActionResult.AlreadyDone();
        }

        HetznerServerAccess.RequireSettled(server);
        HetznerResult power = await api.PowerOffAsync(server.Id, ct);
        if (power.Failure is null)
        {
            logger.LogInformation("Hetzner Cloud server of service {ServiceId} powered off.", service.ServiceId);
        }

        return HetznerServerAccess.ActionFor(power, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> RebootAsync(IHetznerApi api, PanelService service, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        HetznerServer server = loaded.Value;
        if (await state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return HetznerServerAccess.AccessDenied();
        }

        HetznerServerAccess.RequireSettled(server);
        // The order here is suspension, then RequireSettled, then the Off check. Unlike start and
        // stop, an off server is refused with ServerMustBeRunning instead of answering
        // AlreadyDone.
        if (server.Status == HetznerServerStatus.Off)
        {
            return PanelActionResult.Refused(PanelRefusalReason.ServerMustBeRunning);
        }

        HetznerResult power = await api.RebootAsync(server.Id, ct);
        if (power.Failure is null)
        {
            logger.LogInformation("Hetzner Cloud server of service {ServiceId} rebooted.", service.ServiceId);
        }

        return HetznerServerAccess.ActionFor(power, PanelActionResult.Done());
    }

    public async Task<PanelActionResult> SuspendAsync(IHetznerApi api, PanelService service, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        HetznerServer server = loaded.Value;
        // RequireSettled runs before the suspension flag is written, so it applies before any
        // state changes.
        HetznerServerAccess.RequireSettled(server);
        // This tracks whether the flag or the power state moved. A service already flagged whose
        // server is Off gives AlreadyDone, while one already flagged but Running is powered off
        // and gives Done.
        bool changed = false;
        if (!await state.IsSuspendedAsync(service.ServiceId, ct))
        {
            // The flag is written before the power-off. If PowerOffAsync then fails, the service
            // stays marked suspended while its server still runs, and a retry only needs the
            // power-off.
            await state.SetSuspendedAsync(service.ServiceId, true, ct);
            changed = true;
        }

        if (server.Status == HetznerServerStatus.Running)
        {
            if ((await api.PowerOffAsync(server.Id, ct)).Failure is { } failed)
            {
                return HetznerServerAccess.ActionFor(failed);
            }

            changed = true;
        }

        if (changed)
        {
            logger.LogInformation("Hetzner Cloud server of service {ServiceId} suspended.", service.ServiceId);
        }

        return changed ? PanelActionResult.Done() : PanelActionResult.AlreadyDone();
    }

    public async Task<PanelActionResult> UnsuspendAsync(IHetznerApi api, PanelService service, CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ActionFor(failure);
        }

        // The server is loaded only so that a load failure is reported. Power is never touched
        // here, so the server stays off until StartAsync is called.
        if (!await state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        await state.SetSuspendedAsync(service.ServiceId, false, ct);
        logger.LogInformation("Hetzner Cloud server of service {ServiceId} unsuspended.", service.ServiceId);
        return PanelActionResult.Done();
    }
}
