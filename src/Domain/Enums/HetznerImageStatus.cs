namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

/// <summary>Whether an operating system image can be installed right now.</summary>
public enum HetznerImageStatus
{
    /// <summary>Ready to install.</summary>
    Available = 2,

    /// <summary>Exists but not ready.</summary>
    Unavailable = 3,

    /// <summary>Not made yet.</summary>
    Creating = 1,

    /// <summary>A state we do not know.</summary>
    Unknown = 4
}
