namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

/// <summary>What a server is doing right now, as Hetzner reports it.</summary>
public enum HetznerServerStatus
{
    /// <summary>Running normally.</summary>
    Running = 1,

    /// <summary>Stopped.</summary>
    Off = 2,

    /// <summary>Still being made.</summary>
    Initializing = 3,

    /// <summary>Coming up.</summary>
    Starting = 4,

    /// <summary>On the way down.</summary>
    Stopping = 5,

    /// <summary>Being moved between hosts.</summary>
    Migrating = 6,

    /// <summary>Having its operating system reinstalled.</summary>
    Rebuilding = 7,

    /// <summary>Being removed.</summary>
    Deleting = 8,

    /// <summary>A state we do not know.</summary>
    Unknown = 9
}
