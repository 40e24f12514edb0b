/*
 * Builds the keys and values used to store per-service markers: a suspension key and a plan-change
 * key, each a fixed prefix ending with the service id in invariant culture.
 */
using System;
using System.Globalization;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

public static class HetznerStoreKeys
{
    public const string Marked = "1";
    public const string PlanChangeWasRunning = "was-running";
    public const string PlanChangeWasOff = "was-off";

    private const string SuspendedPrefix = "suspended:";
    private const string PlanChangePrefix = "plan-change:";

    /// <summary>
    /// Example: service 12 gives "suspended:12" and, from PlanChange, "plan-change:12".
    /// </summary>
    public static string Suspended(int serviceId) => $"{SuspendedPrefix}{serviceId.ToString(CultureInfo.InvariantCulture)}";

    public static string PlanChange(int serviceId) => $"{PlanChangePrefix}{serviceId.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Only WasRunning and WasOff have stored text; any other enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static string ValueOf(HetznerPlanChangeMark mark) => mark switch
    {
        HetznerPlanChangeMark.WasRunning => PlanChangeWasRunning,
        HetznerPlanChangeMark.WasOff => PlanChangeWasOff,
        var unsupported => throw new ArgumentOutOfRangeException(nameof(mark), unsupported, "The marker has no stored text."),
    };
}
