/*
 * Maps the panel's virtual-server plugin interfaces onto Hetzner Cloud by sending each call to one
 * of four operation objects: power, lifecycle, reads or snapshots. Each public method passes its
 * context's server connection to OnProjectAsync. That method builds an endpoint from the
 * connection, returns a fixed access-denied result if none can be built, and otherwise creates a
 * fresh API client for the chosen operation. The four operation objects are built once in the
 * constructor and share one HetznerServiceState over the plugin store. Location, firewall and
 * network settings are read from configuration on each call that needs them.
 */
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

/// <summary>
/// Hetzner Cloud provisioning provider for virtual cloud servers. Every call
/// runs against the project endpoint taken from the server connection.
/// </summary>
public sealed class HetznerCloudProvisioningProvider : ProvisioningProviderBase,
    IVirtualServerListPlugin, IVirtualServerPlugin, IVirtualServerSnapshotPlugin
{
    /// <summary>
    /// Passed to the base constructor as this plugin's identifier, so changing it changes the
    /// identity the base class is built with.
    /// </summary>
    public const string PluginId = "hetzner-cloud";

    /// <summary>
    /// Held only as a factory: OnProjectAsync asks it for a new client on every call instead of
    /// keeping one client.
    /// </summary>
    private readonly IPanelTransport _transport;
    /// <summary>
    /// The same clock goes to the read operations and to every API client, so a test clock reaches
    /// both.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly HetznerPowerOperations _power;
    private readonly HetznerLifecycleOperations _lifecycle;
    private readonly HetznerReadOperations _reads;
    private readonly HetznerSnapshotOperations _snapshots;

    /// <summary>
    /// Used outside tests; it forwards to the internal constructor with the system clock.
    /// </summary>
    public HetznerCloudProvisioningProvider(
        IConfiguration configuration, ILogger<HetznerCloudProvisioningProvider> logger,
        IPanelTransport transport, IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System)
    {
    }

    /// <summary>
    /// Lets tests inject a TimeProvider; all wiring of the operation objects happens here, once per
    /// provider instance.
    /// </summary>
    internal HetznerCloudProvisioningProvider(
        IConfiguration configuration, ILogger<HetznerCloudProvisioningProvider> logger,
        IPanelTransport transport, IPluginStore store, TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
        // A single state object is shared by all four operation groups, so they all work over the
        // same store wrapper.
        var state = new HetznerServiceState(store);
        _power = new HetznerPowerOperations(logger, state);
        _lifecycle = new HetznerLifecycleOperations(logger, state);
        // Read operations take the clock instead of a logger, unlike the other three groups.
        _reads = new HetznerReadOperations(time, state);
        _snapshots = new HetznerSnapshotOperations(logger, state);
    }

    /// <summary>
    /// Can return null, and callers use null-conditional access, so a missing or invalid
    /// configuration passes on as null settings or a null location rather than throwing here.
    /// </summary>
    private HetznerSettings? ReadSettings()
        => HetznerSettings.Read(GetConfig(HetznerConfigKeys.Location), GetConfig(HetznerConfigKeys.FirewallId), GetConfig(HetznerConfigKeys.NetworkId));

    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(VirtualServerCreateContext context, CancellationToken ct)
    {
        // Product options from the order are layered over the configured settings. If ReadSettings
        // gave null, WithOptions is skipped and CreateAsync receives null settings.
        var settings = ReadSettings()?.WithOptions(context.ProductOptions);
        // The generic AccessDenied is typed to match the create result, so the early return in
        // OnProjectAsync has the same shape as a real result.
        return OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<VirtualServerInstance>(), api => _lifecycle.CreateAsync(api, context, settings, ct));
    }

    public Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _power.StartAsync(api, context.Service, ct));

    public Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _power.StopAsync(api, context.Service, ct));

    public Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _power.RebootAsync(api, context.Service, ct));

    public Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _power.SuspendAsync(api, context.Service, ct));

    public Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _power.UnsuspendAsync(api, context.Service, ct));

    public Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _lifecycle.TerminateAsync(api, context.Service, ct));

    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(VirtualServerRebuildContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<VirtualServerRootPassword>(), api => _lifecycle.RebuildAsync(api, context, ct));

    public Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _lifecycle.ChangePlanAsync(api, context, ct));

    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(PanelChangePasswordContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<VirtualServerRootPassword>(), api => _lifecycle.ResetRootPasswordAsync(api, context, ct));

    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(PanelAccountContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<VirtualServerConsole>(), api => _reads.ConsoleAsync(api, context.Service, ct));

    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(PanelAccountContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<VirtualServerUsage>(), api => _reads.UsageAsync(api, context.Service, ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(VirtualServerCatalogContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<IReadOnlyList<VirtualServerImage>>(), api => _reads.ListImagesAsync(api, ct));

    /// <summary>
    /// The location is read at call time, so a configuration change applies to the next plan
    /// listing. With no usable settings, the operation gets a null location.
    /// </summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(VirtualServerCatalogContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<IReadOnlyList<VirtualServerPlan>>(), api => _reads.ListPlansAsync(api, ReadSettings()?.Location, ct));

    /// <summary>
    /// Connection tests report a failed outcome of AccessDenied, not a refusal, when no endpoint
    /// can be built from the connection.
    /// </summary>
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, PanelConnectionTestResult.Failed(PanelConnectionOutcome.AccessDenied), api => _reads.TestConnectionAsync(api, ct));

    /// <summary>
    /// Listing has its own refusal result type, so the access-denied failure is converted through
    /// ToRefusal. The cursor is passed through unchanged for paging.
    /// </summary>
    public Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, PanelAccountListResult.Refused(HetznerServerAccess.ToRefusal(HetznerFailure.AccessDenied)),
            api => _reads.ListServersAsync(api, context.Cursor, ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListSnapshotsAsync(PanelAccountContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied<IReadOnlyList<VirtualServerRestorePoint>>(), api => _snapshots.ListAsync(api, context.Service, ct));

    public Task<PanelActionResult> CreateSnapshotAsync(VirtualServerRestorePointCreateContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _snapshots.CreateAsync(api, context, ct));

    public Task<PanelActionResult> RestoreSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _snapshots.RestoreAsync(api, context, ct));

    public Task<PanelActionResult> DeleteSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct)
        => OnProjectAsync(context.Server, HetznerServerAccess.AccessDenied(), api => _snapshots.DeleteAsync(api, context, ct));

    /// <summary>
    /// The fallback value is built by each caller before this runs, even when the endpoint turns
    /// out to be valid.
    /// </summary>
    private Task<TResult> OnProjectAsync<TResult>(
        PanelServerConnection server, TResult unusable, Func<IHetznerApi, Task<TResult>> run)
    {
        var endpoint = HetznerEndpoint.TryCreate(server);
        // With no endpoint, no client is created and no request is sent; the caller's prebuilt
        // fallback is returned as a completed task.
        if (endpoint is null) return Task.FromResult(unusable);
        // Every call gets its own API client with a new transport client, so there is no client
        // state between calls.
        var api = new HetznerApiClient(_transport.CreateClient(), endpoint, _time, Logger);
        // The operation's task is returned without awaiting. Exceptions and cancellation from the
        // operation reach the caller unchanged.
        return run(api);
    }
}
