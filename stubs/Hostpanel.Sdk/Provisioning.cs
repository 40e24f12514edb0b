// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the plug-in calls, written from its callers.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The server entry the panel provisions through: host, port, SSL and API token.</summary>
public sealed record PanelServerConnection(string Hostname, int? Port, bool UseSsl, string? ApiToken);

/// <summary>A panel service and the reference its provisioning returned.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

/// <summary>A hosting package, by name.</summary>
public sealed record PanelPackage(string Name);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, string? Cursor);

public sealed record PanelActionResult(ResultOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(ResultOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(ResultOutcome.AlreadyDone, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(ResultOutcome.Refused, reason);
}

public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome, string? Version, int? AccountCount)
{
    public static PanelConnectionTestResult Connected(string? version, int? accountCount) =>
        new(PanelConnectionOutcome.Connected, version, accountCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, null);
}

/// <summary>One account as the panel lists it.</summary>
public sealed record PanelAccount(string Reference, string Name, PanelAccountStatus Status, string? Package, string? Domain);

/// <summary>One page of accounts and the cursor of the next, or the reason the listing was refused.</summary>
public sealed record PanelAccountListResult(IReadOnlyList<PanelAccount> Accounts, string? NextCursor, PanelRefusalReason? Reason)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) => new(accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new([], null, reason);
}
