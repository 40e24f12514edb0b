/*
 * Fixed HTTP limits: a 30-second timeout, also given as a TimeSpan, and a 4 MiB response size.
 */
using System;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

public static class HetznerLimits
{
    public const int TimeoutSeconds = 30;
    public const int MaxResponseBytes = 4 * 1024 * 1024;

    public static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(TimeoutSeconds);
}
