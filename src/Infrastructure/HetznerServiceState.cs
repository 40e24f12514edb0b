using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;

/// <summary>
/// The room the plugin keeps for one service, in the plugin's own store.
/// This class knows the storage's keys and values; nothing above
/// it knows where the bytes come from.
/// </summary>
internal sealed class HetznerServiceState : IHetznerServiceState
{
    private readonly IPluginStore _store;

    public HetznerServiceState(IPluginStore store)
    {
        _store = store;
    }

    public async Task<bool> IsSuspendedAsync(int serviceId, CancellationToken ct) =>
        await _store.GetAsync(HetznerStoreKeys.Suspended(serviceId), ct) is not null;

    public async Task SetSuspendedAsync(int serviceId, bool suspended, CancellationToken ct)
    {
        if (suspended)
        {
            await _store.SetAsync(HetznerStoreKeys.Suspended(serviceId), HetznerStoreKeys.Marked, ct);
        }
        else
        {
            await _store.RemoveAsync(HetznerStoreKeys.Suspended(serviceId), ct);
        }
    }

    public async Task<HetznerPlanChangeMark> PlanChangeOfAsync(int serviceId, CancellationToken ct) =>
        await _store.GetAsync(HetznerStoreKeys.PlanChange(serviceId), ct) switch
        {
            HetznerStoreKeys.PlanChangeWasRunning => HetznerPlanChangeMark.WasRunning,
            HetznerStoreKeys.PlanChangeWasOff => HetznerPlanChangeMark.WasOff,
            _ => HetznerPlanChangeMark.None,
        };

    public async Task SetPlanChangeAsync(int serviceId, HetznerPlanChangeMark mark, CancellationToken ct)
    {
        // None is stored as an absent key, matching the read side's default.
        if (mark == HetznerPlanChangeMark.None)
        {
            await _store.RemoveAsync(HetznerStoreKeys.PlanChange(serviceId), ct);
        }
        else
        {
            await _store.SetAsync(HetznerStoreKeys.PlanChange(serviceId), HetznerStoreKeys.ValueOf(mark), ct);
        }
    }

    // Suspension and the pending plan mark are this plugin's own; nothing
    // else writes them.
    public async Task ClearAsync(int serviceId, CancellationToken ct)
    {
        // The two removals are separate. If the second fails, the suspension is already gone while
        // the plan mark remains.
        await _store.RemoveAsync(HetznerStoreKeys.Suspended(serviceId), ct);
        await _store.RemoveAsync(HetznerStoreKeys.PlanChange(serviceId), ct);
    }
}
