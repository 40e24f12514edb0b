using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The statuses Hetzner reports on an image, translated once.
/// </summary>
/// <remarks>
/// A status this does not know is <see cref="Enums.HetznerImageStatus.Unknown" />.
/// </remarks>
public static class HetznerImageStatuses
{
    /// <summary>The image is being captured and cannot be used yet.</summary>
    public const string Creating = "creating";

    /// <summary>The image can be used.</summary>
    public const string Available = "available";

    /// <summary>The image exists but cannot be used.</summary>
    public const string Unavailable = "unavailable";

    /// <summary>
    /// Translates a status Hetzner reports.
    /// </summary>
    public static HetznerImageStatus Parse(string status) => status switch
    {
        Creating => HetznerImageStatus.Creating,
        Available => HetznerImageStatus.Available,
        Unavailable => HetznerImageStatus.Unavailable,

        _ => HetznerImageStatus.Unknown,
    };
}
