namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

/// <summary>
/// How the server should be left after a plan change. Hetzner resizes
/// only with the server off, so it is powered off first and
/// put back afterwards.
/// </summary>
public enum HetznerPlanChangeMark
{
    /// <summary>Nothing was changed and nothing is owed.</summary>
    None = 1,

    /// <summary>The server was running, so it should run again when the resize ends.</summary>
    WasRunning = 2,

    /// <summary>The server was already off, so it should stay off.</summary>
    WasOff = 3
}
