namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

/// <summary>What a failed Hetzner request went wrong with.</summary>
public enum HetznerFailure
{
    /// <summary>Nothing exists here.</summary>
    NotFound = 1,

    /// <summary>Hetzner refused because the request is not allowed.</summary>
    AccessDenied = 2,

    /// <summary>A Hetzner limit stopped it (e.g. server limit reached).</summary>
    LimitReached = 3,

    /// <summary>A server with that name already exists.</summary>
    NameTaken = 4,

    /// <summary>Hetzner protects that item from being changed.</summary>
    Protected = 5
}
