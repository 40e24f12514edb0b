/*
 * Polling settings: a 2-second interval, a cap of 45 attempts and a 5-minute metrics window, the
 * interval and window also as TimeSpans.
 */
using System;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

public static class HetznerPolling
{
    public const int IntervalSeconds = 2;
    public const int MaxAttempts = 45;
    public const int MetricsWindowMinutes = 5;

    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(IntervalSeconds);
    public static readonly TimeSpan MetricsWindow = TimeSpan.FromMinutes(MetricsWindowMinutes);
}
