using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// Rules about how Hetzner identifies things, which have to agree
/// wherever they are applied.
/// </summary>
public static class HetznerReferences
{
    /// <summary>Whether a reference parses as Hetzner's numeric id.</summary>
    /// <remarks>
    /// A purely numeric reference is always given its meaning as an id.
    /// Invariant culture: the digits of another script are not Hetzner's.
    ///
    /// Refuses a reference of only digits that does not fit a 64-bit
    /// value, and zero always: an id is at least 1.
    /// </remarks>
    public static bool TryParse(string reference, out long id) =>
        long.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out id)
        && id > 0;
}
