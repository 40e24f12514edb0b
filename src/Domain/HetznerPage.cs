using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// One page of a listing, with the next page's number and the total, when
/// Hetzner reports them.
/// </summary>
public sealed record HetznerPage<T>
{
    private readonly IReadOnlyList<T> items;

    private readonly int? nextPage;

    /// <summary>
    /// Can be null even when Items has entries. When present it counts the whole listing, not
    /// Items.Count.
    /// </summary>
    private readonly int? totalEntries;

    /// <summary>
    /// Creates a page.
    /// </summary>
    public HetznerPage(IReadOnlyList<T> Items, int? NextPage, int? TotalEntries)
    {
        // The list is kept by reference, not copied, so later changes to a mutable list a caller
        // passed in show through Items.
        items = Items;
        nextPage = NextPage;
        totalEntries = TotalEntries;
    }

    /// <summary>The entries on this page.</summary>
    public IReadOnlyList<T> Items
    {
        get => items;
        init => items = value;
    }

    /// <summary>The next page's number, or nothing on the last page.</summary>
    public int? NextPage
    {
        get => nextPage;
        init => nextPage = value;
    }

    /// <summary>The number of entries in all, when reported.</summary>
    public int? TotalEntries
    {
        get => totalEntries;
        init => totalEntries = value;
    }
}
