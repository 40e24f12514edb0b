// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the plug-in calls, written from its callers.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

public sealed record VirtualServerCreateContext(
    PanelServerConnection Server, PanelService Service, string Name, VirtualServerPlan Plan, string ImageId,
    string? SshPublicKey, IReadOnlyDictionary<string, string>? ProductOptions);

public sealed record VirtualServerRebuildContext(PanelServerConnection Server, PanelService Service, string ImageId);

public sealed record VirtualServerCatalogContext(PanelServerConnection Server);

public sealed record VirtualServerRestorePointCreateContext(PanelServerConnection Server, PanelService Service, string Name);

public sealed record VirtualServerRestorePointContext(PanelServerConnection Server, PanelService Service, string Reference);

public sealed record VirtualServerInstance(string Reference, string? Ipv4Address, string? Ipv6Address, string? RootPassword)
{
    public bool PasswordUnknown { get; init; }
}

public sealed record VirtualServerRootPassword(string Value);

public sealed record VirtualServerConsole(string Url, DateTimeOffset ExpiresAt);

public sealed record VirtualServerUsage(
    VirtualServerPowerState? PowerState, double? CpuPercent, long? MemoryUsedBytes, long? MemoryTotalBytes,
    long? DiskUsedBytes, long? DiskTotalBytes, long? TrafficUsedBytes, long? TrafficIncludedBytes, DateTimeOffset ReadAt);

public sealed record VirtualServerImage(string Id, string Name);

public sealed record VirtualServerPlan(string Name, int? Cores, long? MemoryBytes, long? DiskBytes);

public sealed record VirtualServerRestorePoint(string Reference, string Name, string Status, DateTimeOffset? CreatedAt, long? SizeBytes);

public interface IVirtualServerPlugin
{
    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(VirtualServerCreateContext context, CancellationToken ct);
    Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct);
    Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct);
    Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct);
    Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct);
    Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct);
    Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct);
    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(VirtualServerRebuildContext context, CancellationToken ct);
    Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct);
    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(PanelChangePasswordContext context, CancellationToken ct);
    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(PanelAccountContext context, CancellationToken ct);
    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(PanelAccountContext context, CancellationToken ct);
    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(VirtualServerCatalogContext context, CancellationToken ct);
    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(VirtualServerCatalogContext context, CancellationToken ct);
    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);
}

public interface IVirtualServerListPlugin
{
    Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct);
}

public interface IVirtualServerSnapshotPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerRestorePoint>, PanelRefusalReason>> ListSnapshotsAsync(PanelAccountContext context, CancellationToken ct);
    Task<PanelActionResult> CreateSnapshotAsync(VirtualServerRestorePointCreateContext context, CancellationToken ct);
    Task<PanelActionResult> RestoreSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct);
    Task<PanelActionResult> DeleteSnapshotAsync(VirtualServerRestorePointContext context, CancellationToken ct);
}
