// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the plug-in calls, written from its callers.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>What a provisioning plug-in derives from: its settings and its logger.</summary>
public abstract class ProvisioningProviderBase
{
    private readonly IConfiguration _configuration;

    /// <param name="pluginId">The id the panel files the plug-in under; this stand-in has no use for it.</param>
    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>The plug-in's setting under this key, or null when it has none.</summary>
    protected string? GetConfig(string key) => _configuration[key];
}
