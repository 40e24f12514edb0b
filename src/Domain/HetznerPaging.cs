namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>How listing is paged, so large accounts stay memory-bounded.</summary>
public static class HetznerPaging
{
    /// <summary>The first page Hetzner numbers.</summary>
    public const int FirstPage = 1;

    /// <summary>How many items a page holds.</summary>
    public const int PageSize = 50;

    /// <summary>
    /// A backstop against a misreading that keeps saying there is one more page.
    /// </summary>
    public const int MaxPages = 200;
}
