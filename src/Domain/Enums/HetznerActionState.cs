namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

/// <summary>State of a server action Hetzner runs in the background.</summary>
public enum HetznerActionState
{
    /// <summary>Still in progress.</summary>
    Running = 1,

    /// <summary>Finished.</summary>
    Success = 2,

    /// <summary>Stopped with an error.</summary>
    Error = 3,

    /// <summary>A state we do not know.</summary>
    Unknown = 4
}
