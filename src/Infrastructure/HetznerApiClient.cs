/*
 * Implements the Hetzner Cloud operations by building HetznerCall requests, sending them through
 * one HetznerSender and mapping the wire replies into domain types. Failures reported by the
 * sender come back as HetznerResult failures instead of exceptions. A few malformed answers still
 * throw HetznerApiException: a reply with no action, or a list that never ends. Commands that
 * start server actions wait through HetznerActionWaiter before returning. List reads page through
 * ReadAllAsync until the reply has no next page.
 */
using System.Globalization;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;

/// <summary>
/// Spricht die Hetzner-Cloud-API an, wartet auf die ausgeloesten Aktionen und gibt Fehler als Ergebnis zurueck.
/// </summary>
internal sealed class HetznerApiClient : IHetznerApi
{
    /// <summary>
    /// The same sender instance is handed to the waiter, so action polling uses the same
    /// HttpClient, endpoint and logger as the calls themselves.
    /// </summary>
    private readonly HetznerSender _sender;
    private readonly HetznerActionWaiter _waiter;
    /// <summary>
    /// Only used to anchor the metrics time window; polling timing belongs to the waiter.
    /// </summary>
    private readonly TimeProvider _time;

    public HetznerApiClient(HttpClient http, HetznerEndpoint endpoint, TimeProvider time, ILogger logger)
    {
        _time = time;
        _sender = new HetznerSender(http, endpoint, time, logger);
        // Must come after the sender is created, because the waiter is built on it.
        _waiter = new HetznerActionWaiter(_sender, time);
    }

    public async Task<HetznerResult<HetznerServer>> GetServerAsync(long id, CancellationToken ct)
    {
        var call = HetznerCall.Get(HetznerOperations.GetServer, HetznerPaths.Server(id));
        var result = await _sender.SendAsync<HetznerServerEnvelopeWire>(call, ct);
        if (result.Failure is { } failure)
            return failure;
        return result.Value.Server.ToServer();
    }

    public async Task<HetznerResult<HetznerServer>> FindServerByNameAsync(string name, CancellationToken ct)
    {
        // No page parameters are sent, so only the first reply page is searched.
        var filter = new List<KeyValuePair<string, string>> { Pair(HetznerQuery.Name, name) };
        var call = HetznerCall.Get(HetznerOperations.FindServer, HetznerPaths.Servers, filter);
        var result = await _sender.SendAsync<HetznerServersWire>(call, ct);
        if (result.Failure is { } failure)
            return failure;
        // Only an exact, case-sensitive name match counts; anything else on the page gives
        // NotFound.
        var server = result.Value.ToServerPage().Items.FirstOrDefault(server => server.Name == name);
        return server is not null ? server : HetznerFailure.NotFound;
    }

    /// <summary>
    /// Liest eine Seite der Serverliste, nach Id aufsteigend sortiert.
    /// <c>NextPage</c> zeigt auf die naechste.
    /// </summary>
    public async Task<HetznerResult<HetznerPage<HetznerServer>>> ListServersAsync(int page, CancellationToken ct)
    {
        // Page number and page size come from PageQuery, and results are sorted by id ascending so
        // page order follows ids.
        var call = HetznerCall.Get(HetznerOperations.ListServers, HetznerPaths.Servers,
            [.. PageQuery(page), Pair(HetznerQuery.Sort, HetznerQuery.SortByIdAscending)]);
        var result = await _sender.SendAsync<HetznerServersWire>(call, ct);
        if (result.Failure is { } failure)
            return failure;
        return result.Value.ToServerPage();
    }

    /// <summary>
    /// Reads every page of server types; each page is mapped with the given location.
    /// </summary>
    public Task<HetznerResult<IReadOnlyList<VirtualServerPlan>>> ListPlansAsync(
        string location, CancellationToken ct) =>
        ReadAllAsync<HetznerServerTypesWire, VirtualServerPlan>(
            HetznerOperations.ListPlans, HetznerPaths.ServerTypes, [],
            wire => wire.ToPlanPage(location), ct);

    /// <summary>
    /// The name is filtered by the API and then checked again for an exact match by PickOne, which
    /// returns NotFound when nothing matches.
    /// </summary>
    public async Task<HetznerResult<VirtualServerPlan>> FindPlanAsync(
        string name, string location, CancellationToken ct) =>
        PickOne(
            await ReadAllAsync<HetznerServerTypesWire, VirtualServerPlan>(
                HetznerOperations.ListPlans, HetznerPaths.ServerTypes, [Pair(HetznerQuery.Name, name)],
                wire => wire.ToPlanPage(location), ct),
            plan => plan.Name == name);

    // Nur verfuegbare System-Images, jedes einmal.
    public async Task<HetznerResult<IReadOnlyList<VirtualServerImage>>> ListImagesAsync(CancellationToken ct)
    {
        var result = await ReadAllAsync<HetznerImagesWire, VirtualServerImage>(
            HetznerOperations.ListImages, HetznerPaths.Images, SystemImages(), wire => wire.ToImagePage(), ct);
        if (result.Failure is { } failure)
            return failure;
        // DistinctBy keeps the first image for each Id, so a repeat across pages appears only
        // once.
        return result.Value.DistinctBy(image => image.Id).ToList();
    }

    public async Task<HetznerResult<VirtualServerImage>> FindImageAsync(string name, CancellationToken ct)
    {
        // Copies the system-image filter and adds the name; the match below compares the image Id
        // with the requested name.
        var filter = new List<KeyValuePair<string, string>>(SystemImages()) { Pair(HetznerQuery.Name, name) };
        return PickOne(
            await ReadAllAsync<HetznerImagesWire, VirtualServerImage>(
                HetznerOperations.ListImages, HetznerPaths.Images, filter, wire => wire.ToImagePage(), ct),
            image => image.Id == name);
    }

    public async Task<HetznerResult<HetznerCreatedServer>> CreateServerAsync(HetznerNewServer server, CancellationToken ct)
    {
        // User data is only built when an SSH key is given; without one no user data is sent.
        var userData = server.SshPublicKey is null ? null : HetznerUserData.AuthorizeRootKey(server.SshPublicKey);
        // The service label lets servers be tied to their service; firewall and network are left
        // out (null) when the settings hold none.
        var wire = new HetznerCreateServerWire(
            server.Name, server.PlanName, server.ImageName, HetznerLabels.ForService(server.ServiceId),
            StartsAfterwards: true,
            UserData: userData,
            Location: server.Settings.Location,
            Firewalls: server.Settings.FirewallId is { } firewallId ? [new HetznerFirewallWire(firewallId)] : null,
            Networks: server.Settings.NetworkId is { } networkId ? [networkId] : null);

        var call = HetznerCall.Post(HetznerOperations.CreateServer, HetznerPaths.Servers, wire);
        var reply = await _sender.SendAsync<HetznerCommandReplyWire>(call, ct);
        if (reply.Failure is { } failure)
            return failure;

        // Mapped from the create reply before waiting, so the returned server reflects that reply,
        // not the state after start-up.
        var created = reply.Value.Server.ToServer();
        // Throws if the reply holds no action; next actions are then awaited one by one in reply
        // order.
        await WaitForAsync(HetznerOperations.CreateServer, reply.Value, ct); // legt den Server an
        foreach (var action in reply.Value.NextActions ?? []) // bis dahin faehrt Hetzner ihn noch hoch
            await _waiter.WaitAsync(action, ct);

        return new HetznerCreatedServer(created, new HetznerRootPassword(reply.Value.RootPassword));
    }

    public Task<HetznerResult> PowerOnAsync(long id, CancellationToken ct) =>
        RunAsync(HetznerCall.Post(HetznerOperations.PowerOn, HetznerPaths.ServerAction(id, HetznerPaths.PowerOn)), ct);

    public Task<HetznerResult> PowerOffAsync(long id, CancellationToken ct) =>
        RunAsync(HetznerCall.Post(HetznerOperations.PowerOff, HetznerPaths.ServerAction(id, HetznerPaths.PowerOff)), ct);

    public Task<HetznerResult> RebootAsync(long id, CancellationToken ct) =>
        RunAsync(HetznerCall.Post(HetznerOperations.Reboot, HetznerPaths.ServerAction(id, HetznerPaths.Reboot)), ct);

    public Task<HetznerResult> DeleteServerAsync(long id, CancellationToken ct) =>
        RunAsync(HetznerCall.Delete(HetznerOperations.DeleteServer, HetznerPaths.Server(id)), ct);

    public Task<HetznerResult> ChangePlanAsync(long id, string planName, CancellationToken ct)
    {
        var path = HetznerPaths.ServerAction(id, HetznerPaths.ChangeType);
        // UpgradeDisk is always true, so the disk grows with the new plan.
        var wire = new HetznerChangeTypeWire(planName, UpgradeDisk: true);
        return RunAsync(HetznerCall.Post(HetznerOperations.ChangePlan, path, wire), ct);
    }

    public Task<HetznerResult<HetznerRootPassword>> RebuildAsync(long id, string imageName, CancellationToken ct)
    {
        var path = HetznerPaths.ServerAction(id, HetznerPaths.Rebuild);
        var call = HetznerCall.Post(HetznerOperations.Rebuild, path, new HetznerRebuildWire(imageName));
        return RunForPasswordAsync(call, ct);
    }

    public Task<HetznerResult<HetznerRootPassword>> ResetPasswordAsync(long id, CancellationToken ct)
    {
        var path = HetznerPaths.ServerAction(id, HetznerPaths.ResetPassword);
        return RunForPasswordAsync(HetznerCall.Post(HetznerOperations.ResetPassword, path), ct);
    }

    // Nur Snapshots des Dienstes, ueber dessen Label.
    public Task<HetznerResult<IReadOnlyList<HetznerSnapshot>>> ListSnapshotsAsync(int serviceId, CancellationToken ct)
    {
        // For service 42 the selector is the service key followed by "=42"; the invariant culture
        // keeps digits free of separators.
        var selector = HetznerLabels.ServiceKey + "=" + serviceId.ToString(CultureInfo.InvariantCulture);
        return ReadAllAsync<HetznerImagesWire, HetznerSnapshot>(
            HetznerOperations.ListSnapshots, HetznerPaths.Images,
            [Pair(HetznerQuery.Type, HetznerQuery.TypeSnapshot), Pair(HetznerQuery.LabelSelector, selector)],
            wire => wire.ToSnapshotPage(), ct);
    }

    public async Task<HetznerResult> CreateSnapshotAsync(
        long serverId, string name, int serviceId, CancellationToken ct)
    {
        var path = HetznerPaths.ServerAction(serverId, HetznerPaths.CreateImage);
        // Labelled with the service so ListSnapshotsAsync can find it by label selector.
        var wire = new HetznerCreateImageWire("snapshot", name, HetznerLabels.ForService(serviceId));
        var reply = await _sender.SendAsync<HetznerCommandReplyWire>(
            HetznerCall.Post(HetznerOperations.CreateSnapshot, path, wire), ct);
        // Unlike RunAsync this does not wait for the action, so success means the request was
        // accepted, not that the snapshot exists.
        return reply.Failure is { } failure ? failure : HetznerResult.Accept();
    }

    /// <summary>
    /// No body is expected and nothing is awaited after the delete.
    /// </summary>
    public Task<HetznerResult> DeleteSnapshotAsync(long imageId, CancellationToken ct) =>
        _sender.SendWithoutAnswerAsync(HetznerCall.Delete(HetznerOperations.DeleteSnapshot, HetznerPaths.Image(imageId)), ct);

    public Task<HetznerResult> EnableBackupAsync(long id, CancellationToken ct) =>
        RunAsync(HetznerCall.Post(HetznerOperations.EnableBackup, HetznerPaths.ServerAction(id, HetznerPaths.EnableBackup)), ct);

    public async Task<HetznerResult<HetznerConsole>> RequestConsoleAsync(long id, CancellationToken ct)
    {
        var path = HetznerPaths.ServerAction(id, HetznerPaths.RequestConsole);
        var result = await _sender.SendAsync<HetznerCommandReplyWire>(HetznerCall.Post(HetznerOperations.RequestConsole, path), ct);
        // Returns directly from the reply without waiting on any action.
        return result.Failure is { } failure
            ? failure
            : result.Value.ToConsole();
    }

    // Ein Ausfall macht den Verbrauch leer, nicht zur Stoerung.
    public async Task<HetznerResult<HetznerReadings>> ReadReadingsAsync(long id, CancellationToken ct)
    {
        // The window runs from now minus MetricsWindow up to now, both sent as CPU metric bounds.
        var now = _time.GetUtcNow();
        var window = new[]
        {
            Pair(HetznerQuery.Type, HetznerQuery.TypeCpu),
            Pair(HetznerQuery.Start, IsoTime(now - HetznerPolling.MetricsWindow)),
            Pair(HetznerQuery.End, IsoTime(now)),
        };
        var call = HetznerCall.Get(HetznerOperations.ReadMetrics, HetznerPaths.ServerMetrics(id), window);
        try
        {
            var result = await _sender.SendAsync<HetznerMetricsReplyWire>(call, ct);
            // Any failure result turns into empty CPU readings rather than being passed on.
            return result.Failure is null ? result.Value.ToReadings() : HetznerReadings.FromCpu(null);
        }
        catch (HetznerApiException error) when (error.Problem == HetznerApiProblem.Unexpected)
        {
            return HetznerReadings.FromCpu(null);
        }
    }

    /// <summary>
    /// Second precision in UTC with a literal Z; fractions of a second are dropped.
    /// </summary>
    private static string IsoTime(DateTimeOffset time) =>
        time.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>
    /// Builds a new list on every call, so callers may extend it freely.
    /// </summary>
    private static List<KeyValuePair<string, string>> PageQuery(int page) =>
    [
        Pair(HetznerQuery.Page, page.ToString(CultureInfo.InvariantCulture)),
        Pair(HetznerQuery.PerPage, HetznerPaging.PageSize.ToString(CultureInfo.InvariantCulture)),
    ];

    /// <summary>
    /// Limits image queries to available system images; callers copy or spread it before adding
    /// filters.
    /// </summary>
    private static List<KeyValuePair<string, string>> SystemImages() =>
    [
        Pair(HetznerQuery.Type, HetznerQuery.TypeSystem),
        Pair(HetznerQuery.Status, HetznerQuery.StatusAvailable),
    ];

    /// <summary>
    /// A failure in the list is passed through unchanged; otherwise the first match wins, or
    /// NotFound.
    /// </summary>
    private static HetznerResult<T> PickOne<T>(
        HetznerResult<IReadOnlyList<T>> list, Func<T, bool> match) where T : class
    {
        if (list.Failure is { } failure)
            return failure;
        return list.Value.FirstOrDefault(match) is { } hit ? hit : HetznerFailure.NotFound;
    }

    /// <summary>
    /// Jede Seite ans Ende legen und die folgende abrufen; nach
    /// 200 Seiten ohne Ende ist es ein Fehler.
    /// </summary>
    private async Task<HetznerResult<IReadOnlyList<TItem>>> ReadAllAsync<TWire, TItem>(
        string operation, string path,
        IReadOnlyList<KeyValuePair<string, string>> filter, Func<TWire, HetznerPage<TItem>> read,
        CancellationToken ct) where TWire : class where TItem : class
    {
        // Collects items across all pages in the order received.
        var items = new List<TItem>();
        for (var page = HetznerPaging.FirstPage; ;)
        {
            // The caller's filter comes first, then page and page size for the current page.
            var call = HetznerCall.Get(operation, path, [.. filter, .. PageQuery(page)]);
            var result = await _sender.SendAsync<TWire>(call, ct);
            // A failure on any page discards the items gathered so far.
            if (result.Failure is { } failure)
                return failure;
            var received = read(result.Value);
            items.AddRange(received.Items);
            // A missing NextPage ends the loop and returns everything read.
            if (received.NextPage is not { } next)
                return HetznerResult<IReadOnlyList<TItem>>.Accept(items);
            // A next page that does not move forward, such as page 3 pointing back to 2, or
            // reaching MaxPages, throws instead of looping forever.
            if (next <= page || page >= HetznerPaging.MaxPages)
                throw new HetznerApiException(HetznerApiProblem.InvalidAnswer, operation, "the list does not end");
            page = next;
        }
    }

    /// <summary>
    /// Sends the command, returns a failure without waiting, otherwise waits for the reply's action
    /// before reporting success.
    /// </summary>
    private async Task<HetznerResult> RunAsync(HetznerCall call, CancellationToken ct)
    {
        var reply = await _sender.SendAsync<HetznerCommandReplyWire>(call, ct);
        if (reply.Failure is { } failure)
            return failure;
        await WaitForAsync(call.Operation, reply.Value, ct);
        return HetznerResult.Accept();
    }

    /// <summary>
    /// Same flow as RunAsync, but returns the root password from the command reply once the action
    /// has finished.
    /// </summary>
    private async Task<HetznerResult<HetznerRootPassword>> RunForPasswordAsync(HetznerCall call, CancellationToken ct)
    {
        var reply = await _sender.SendAsync<HetznerCommandReplyWire>(call, ct);
        if (reply.Failure is { } failure)
            return failure;
        await WaitForAsync(call.Operation, reply.Value, ct);
        return new HetznerRootPassword(reply.Value.RootPassword);
    }

    /// <summary>
    /// Every command reply sent here must hold an action; without one the answer counts as invalid
    /// and throws.
    /// </summary>
    private async Task WaitForAsync(string operation, HetznerCommandReplyWire reply, CancellationToken ct)
    {
        var action = reply.Action
                     ?? throw new HetznerApiException(HetznerApiProblem.InvalidAnswer, operation, "the answer holds no action");
        await _waiter.WaitAsync(action, ct);
    }
}
