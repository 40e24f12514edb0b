/*
 * Answers the panel's questions that change nothing at Hetzner. Per-service reads, usage and
 * console, load the server through HetznerServerAccess and consult IHetznerServiceState for the
 * suspension flag. Image and plan lists pass the API result through, with failures mapped by
 * HetznerServerAccess.ToRefusal. ListServersAsync pages through the account with a page-number
 * cursor, and TestConnectionAsync probes by fetching the first page. The injected TimeProvider
 * stamps readings and console expiry times.
 */
namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

using System.Globalization;
using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Provisioning;
using global::Hostpanel.Sdk.Plugins.Results;
using global::Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;

/// <summary>
/// The things the panel asks which change nothing at Hetzner:
/// usage, console, the images and plans on offer, and the account
/// and connection checks.
/// </summary>
internal sealed class HetznerReadOperations(TimeProvider time, IHetznerServiceState state)
{
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        IHetznerApi api,
        PanelService service,
        CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } failure)
        {
            return HetznerServerAccess.ValueFor<VirtualServerUsage>(failure);
        }

        HetznerServer server = loaded.Value;
        // Suspension overrides the reported power state. Live readings are fetched only for a
        // running, unsuspended server; otherwise readings stay as the HetznerReadings(null) built
        // here.
        bool suspended = await state.IsSuspendedAsync(service.ServiceId, ct);
        HetznerReadings readings = new HetznerReadings(null);
        if (!suspended && server.Status == HetznerServerStatus.Running)
        {
            HetznerResult<HetznerReadings> fresh = await api.ReadReadingsAsync(server.Id, ct);
            // A failed readings fetch is dropped rather than failing the usage answer, and the
            // other figures still come from the loaded server.
            readings = fresh.Failure is null ? fresh.Value : readings;
        }

        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            suspended ? VirtualServerPowerState.Suspended : server.PowerState,
            readings.CpuPercent,
            null,
            server.MemoryBytes,
            null,
            server.DiskBytes,
            server.OutgoingTrafficBytes,
            server.IncludedTrafficBytes,
            time.GetUtcNow()));
    }

    public async Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> ConsoleAsync(
        IHetznerApi api,
        PanelService service,
        CancellationToken ct)
    {
        HetznerResult<HetznerServer> loaded = await HetznerServerAccess.LoadAsync(api, service, ct);
        if (loaded.Failure is { } loadFailure)
        {
            return HetznerServerAccess.ValueFor<VirtualServerConsole>(loadFailure);
        }

        HetznerServer server = loaded.Value;
        // Console access is denied while suspended, and the check comes before
        // RequestConsoleAsync, so no console is requested for a suspended service.
        if (await state.IsSuspendedAsync(service.ServiceId, ct))
        {
            return HetznerServerAccess.AccessDenied<VirtualServerConsole>();
        }

        HetznerResult<HetznerConsole> console = await api.RequestConsoleAsync(server.Id, ct);
        if (console.Failure is { } failure)
        {
            return HetznerServerAccess.ValueFor<VirtualServerConsole>(failure);
        }

        // Expiry is computed locally as now plus HetznerConsole.Lifetime. For example, a Lifetime
        // of 60 seconds and a request at 12:00:00 report expiry at 12:01:00.
        return ValueResult<VirtualServerConsole, PanelRefusalReason>.Done(new VirtualServerConsole(
            console.Value.Url,
            time.GetUtcNow() + HetznerConsole.Lifetime));
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        IHetznerApi api,
        CancellationToken ct)
    {
        HetznerResult<IReadOnlyList<VirtualServerImage>> result = await api.ListImagesAsync(ct);
        return result.Failure is { } failure
            ? ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused(HetznerServerAccess.ToRefusal(failure))
            : ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(result.Value);
    }

    public async Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        IHetznerApi api,
        string? location,
        CancellationToken ct)
    {
        HetznerResult<IReadOnlyList<VirtualServerPlan>> result = await api.ListPlansAsync(location, ct);
        return result.Failure is { } failure
            ? ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(HetznerServerAccess.ToRefusal(failure))
            : ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(result.Value);
    }

    public async Task<PanelAccountListResult> ListServersAsync(IHetznerApi api, string? cursor, CancellationToken ct)
    {
        // A cursor that fails to parse throws instead of returning a refusal, whereas API failures
        // further down become refusals.
        if (!TryReadPage(cursor, out int page))
        {
            throw new ArgumentException("The cursor is not one this plugin issued.", nameof(cursor));
        }

        HetznerResult<HetznerPage<HetznerServer>> listed = await api.ListServersAsync(page, ct);
        if (listed.Failure is { } failure)
        {
            return PanelAccountListResult.Refused(HetznerServerAccess.ToRefusal(failure));
        }

        List<PanelAccount> accounts = [];
        // Each server's status comes from the suspension flag found through its labels. The state
        // lookups are awaited one server at a time.
        foreach (HetznerServer server in listed.Value.Items)
        {
            accounts.Add(new PanelAccount(
                server.Reference,
                server.Name,
                await IsSuspendedAsync(server, ct) ? PanelAccountStatus.Suspended : PanelAccountStatus.Active,
                server.PlanName,
                null));
        }

        // NextPage is written as invariant-culture digits, so TryReadPage can read it back on the
        // next call. A null NextPage gives a null cursor.
        return PanelAccountListResult.Page(
            accounts,
            listed.Value.NextPage?.ToString(CultureInfo.InvariantCulture));
    }

    public async Task<PanelConnectionTestResult> TestConnectionAsync(IHetznerApi api, CancellationToken ct)
    {
        // A HetznerApiException from the probe becomes CannotBeReached, but only while ct is not
        // cancelled; after cancellation the exception propagates.
        try
        {
            // The first page serves as the probe, and its TotalEntries becomes the reported count.
            // Only AccessDenied is told apart; every other failure is reported as CannotBeReached.
            HetznerResult<HetznerPage<HetznerServer>> listed = await api.ListServersAsync(HetznerPaging.FirstPage, ct);
            return listed.Failure is null
                ? PanelConnectionTestResult.Connected(null, listed.Value.TotalEntries)
                : PanelConnectionTestResult.Failed(listed.Failure == HetznerFailure.AccessDenied
                    ? PanelConnectionOutcome.AccessDenied
                    : PanelConnectionOutcome.CannotBeReached);
        }
        catch (Exception exception) when (CannotBeReached(exception, ct))
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.CannotBeReached);
        }
    }

    /// <summary>
    /// A page number marks the place to start from. Nothing sent is
    /// the first page; anything that is not a positive whole number
    /// is refused rather than defaulted.
    /// </summary>
    private static bool TryReadPage(string? cursor, out int page)
    {
        // Presetting page makes a null cursor mean FirstPage. NumberStyles.None refuses signs and
        // spaces, so "3" gives 3 while "-1", "+2" and " 3" fail. A value below FirstPage parses
        // but is still refused.
        page = HetznerPaging.FirstPage;
        return cursor is null
            || (int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out page) && page >= HetznerPaging.FirstPage);
    }

    private async Task<bool> IsSuspendedAsync(HetznerServer server, CancellationToken ct)
    {
        // A server whose labels yield no service id counts as not suspended, with no state lookup,
        // and is listed as Active.
        int? serviceId = HetznerLabels.ServiceIdOf(server.Labels);
        return serviceId is int id && await state.IsSuspendedAsync(id, ct);
    }

    /// <summary>
    /// When ct is cancelled the filter is false, so a cancellation is not reported as an
    /// unreachable connection.
    /// </summary>
    private static bool CannotBeReached(Exception exception, CancellationToken ct)
        => exception is HetznerApiException && !ct.IsCancellationRequested;
}
