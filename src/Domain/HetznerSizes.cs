namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// Converting sizes in gigabytes into bytes.
/// </summary>
public static class HetznerSizes
{
    /// <summary>
    /// Bytes in one gigabyte.
    /// </summary>
    public const long BytesPerGigabyte = 1_073_741_824;

    /// <summary>
    /// <paramref name="gigabytes" /> in bytes, <see langword="null" /> when there is no value, it is
    /// not a number, negative, or too large for a <see cref="long" />.
    /// </summary>
    public static long? ToBytes(double? gigabytes) => gigabytes is { } amount
                                                      && !double.IsNaN(amount)
                                                      && amount is >= 0 and <= long.MaxValue / BytesPerGigabyte
        ? (long)System.Math.Round(amount * BytesPerGigabyte)
        : null;
}
