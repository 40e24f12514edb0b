using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;

/// <summary>
/// What this plugin remembers about each service:
/// a suspension, and which way round a plan change was ordered.
/// </summary>
public interface IHetznerServiceState
{
    Task<bool> IsSuspendedAsync(int serviceId, CancellationToken ct);

    Task SetSuspendedAsync(int serviceId, bool suspended, CancellationToken ct);

    /// <summary>
    /// Tells what a finished resize owes: WasRunning means power on again, WasOff means leave it
    /// off, and None means nothing.
    /// </summary>
    Task<HetznerPlanChangeMark> PlanChangeOfAsync(int serviceId, CancellationToken ct);

    Task SetPlanChangeAsync(int serviceId, HetznerPlanChangeMark mark, CancellationToken ct);

    /// <summary>
    /// Drops everything kept for this service.
    /// </summary>
    Task ClearAsync(int serviceId, CancellationToken ct);
}
