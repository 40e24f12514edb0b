using System;
using System.Globalization;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// A server's root-disk snapshot as the module sees it. Hetzner's image object carries a great deal
/// more; the module keeps only what the panel's snapshot table shows, so the wire model stays out of it.
/// </summary>
/// <param name="Id">The image ID — what appears in the panel's snapshot Reference column.</param>
/// <param name="Name">The description given at capture, or the name Hetzner generated.</param>
/// <param name="Status">The panel's presentation of the wire status.</param>
/// <param name="CreatedAt">Null on an image Hetzner has not finished registering.</param>
/// <param name="SizeBytes">The image size. Null on an image that has not finished creating.</param>
public sealed record HetznerSnapshot(long Id, string Name, HetznerImageStatus Status, DateTimeOffset? CreatedAt, long? SizeBytes)
{
    /// <summary>
    /// The opaque ID the panel stores as `snapshot_reference` and passes back on restore and delete.
    /// A string, not a number, so the panel's column works the same way for every plugin's reference.
    /// </summary>
    /// <remarks>
    /// `Invariant`, not `CurrentCulture`: the reference must never pick up culture-specific group
    /// separators, because that string is the restore's input.
    /// </remarks>
    public string Reference => Id.ToString(CultureInfo.InvariantCulture);
}
