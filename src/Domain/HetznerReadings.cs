using System;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The load readings Hetzner returns per server for a time window, with
/// the same gaps it leaves in them.
/// </summary>
/// <remarks>
/// A reading that is not a finite, non-negative number carries no
/// utilisation.
/// </remarks>
public sealed record HetznerReadings
{
    private readonly double? cpuPercent;

    /// <summary>
    /// Creates a reading.
    /// </summary>
    public HetznerReadings(double? CpuPercent)
    {
        // The constructor stores the value as given; only FromCpu caps, rounds and rejects. So new
        // HetznerReadings(150) keeps 150, while FromCpu gives 123.456 → 100, 12.3456 → 12.35, and
        // NaN, infinity or -0.1 → null.
        cpuPercent = CpuPercent;
    }

    /// <summary>
    /// CPU utilisation, a percentage in 0..100, or nothing when the
    /// interval had no sample.
    /// </summary>
    public double? CpuPercent
    {
        get => cpuPercent;
        init => cpuPercent = value;
    }

    /// <summary>
    /// Full load, the cap on a reading.
    /// </summary>
    public const double FullLoad = 100d;

    /// <summary>
    /// The decimals a reading is rounded to.
    /// </summary>
    private const int LoadDecimals = 2;

    /// <summary>
    /// A reading of CPU utilisation: nothing when Hetzner kept no sample
    /// for the interval or the value is not a finite, non-negative number.
    /// </summary>
    public static HetznerReadings FromCpu(double? percent) => new(
        CpuPercent: percent is { } value && double.IsFinite(value) && value >= 0
            // Capped at full load and rounded.
            ? Math.Round(Math.Min(value, FullLoad), LoadDecimals)
            : null);
}
