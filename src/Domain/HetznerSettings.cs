using System.Globalization;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The settings a server is created with.
/// </summary>
/// <remarks>
/// <see cref="WithOptions" /> lets the options of a hosting plan override the settings read with
/// <see cref="Read" />.
/// </remarks>
/// <param name="Location">The location the server is created in, or nothing for Hetzner to choose.</param>
/// <param name="FirewallId">The Firewall attached to the server, or nothing.</param>
/// <param name="NetworkId">The private Network attached to the server, or nothing.</param>
/// <param name="Backups">Whether the server is created with automated backups, so being billed for them.</param>
public sealed record HetznerSettings(
    string? Location,
    long? FirewallId,
    long? NetworkId,
    bool Backups = false)
{
    /// <summary>
    /// The longest Location name that will be accepted.
    /// </summary>
    public const int MaxLocationLength = 32;

    /// <summary>
    /// The hyphen that may be in a Location name, besides lowercase letters and digits.
    /// </summary>
    private const char Hyphen = '-';

    /// <summary>Reads the settings, <see langword="null" /> when one of them is not valid.</summary>
    public static HetznerSettings? Read(string location, string firewallId, string networkId)
        => TryLocation(location, out var resolvedLocation)
           && TryId(firewallId, out var resolvedFirewallId)
           && TryId(networkId, out var resolvedNetworkId)
            ? new HetznerSettings(resolvedLocation, resolvedFirewallId, resolvedNetworkId)
            : null;

    /// <summary>
    /// These settings overridden by the options that are set in <paramref name="options" />.
    /// </summary>
    /// <remarks>
    /// An option left blank keeps the current value. When any option that is set is not valid,
    /// the result is <see langword="null" />.
    /// </remarks>
    public HetznerSettings? WithOptions(IReadOnlyDictionary<string, string>? options)
    {
        if (options is null)
        {
            // No options leaves these settings as they are, returning this same instance.
            return this;
        }

        // Start from the current values; a blank option leaves its value untouched because the
        // parse to its right never runs.
        var location = Location;
        var firewallId = FirewallId;
        var networkId = NetworkId;
        var backups = Backups;

        // Each parse runs only for a non-blank option, and && stops at the first invalid one.
        // Backups takes true or false in any case, so "1" or "yes" is refused.
        var valid = (!IsSet(options, HetznerOptionKeys.Location, out var locationText) || TryLocation(locationText, out location))
                    && (!IsSet(options, HetznerOptionKeys.FirewallId, out var firewallText) || TryId(firewallText, out firewallId))
                    && (!IsSet(options, HetznerOptionKeys.NetworkId, out var networkText) || TryId(networkText, out networkId))
                    && (!IsSet(options, HetznerOptionKeys.Backups, out var backupsText) || bool.TryParse(backupsText.Trim(), out backups));

        return valid
            ? new HetznerSettings(location, firewallId, networkId, backups)
            : null;
    }

    /// <summary>
    /// Whether the option <paramref name="key" /> holds something other than blanks.
    /// </summary>
    static bool IsSet(IReadOnlyDictionary<string, string> options, string key, out string text)
    {
        // A missing key reads as empty text, so it counts as unset, like a blank value.
        text = options.TryGetValue(key, out var value) ? value : string.Empty;

        return !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>
    /// Whether <paramref name="text" /> is blank or, once trimmed, a Location name of lowercase
    /// letters, digits and hyphens.
    /// </summary>
    static bool TryLocation(string text, out string location)
    {
        location = null!;

        // Blank text is valid and yields no value, so Hetzner chooses the location.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var candidate = text.Trim();

        // Checked after trimming, without lowercasing: " ab-1 " gives "ab-1", while "AB-1" is
        // refused.
        var valid = candidate.Length <= MaxLocationLength
                    && candidate.All(static character =>
                        character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or Hyphen);

        location = valid ? candidate : null!;

        return valid;
    }

    /// <summary>
    /// Whether <paramref name="text" /> is blank or a Hetzner id, a positive whole number.
    /// </summary>
    /// <remarks>
    /// A decimal point is accepted only when nothing but zeros follows it.
    /// </remarks>
    static bool TryId(string text, out long? id)
    {
        id = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Trimmed first because the style allows no surrounding white, nor sign, grouping or
        // exponent. "42.00" gives 42; "42.5", "0", "-5" and "1,000" are refused.
        var valid = decimal.TryParse(
                        text.Trim(),
                        NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture,
                        out var number)
                    && number > 0
                    && number <= long.MaxValue
                    && number == decimal.Truncate(number);

        // The checks above keep number whole and within long, so the cast loses nothing.
        id = valid ? (long)number : null;

        return valid;
    }
}
