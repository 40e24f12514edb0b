// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the plug-in calls, written from its callers.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>What a provisioning plug-in derives from: its id, its settings and its logger.</summary>
public abstract class ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    public string Id { get; } = pluginId;

    protected ILogger Logger { get; } = logger;

    /// <summary>The plug-in's setting under this key, or null when it has none.</summary>
    protected string? GetConfig(string key) => configuration[key];
}
