/*
 * Turns the status text of a Hetzner action into a HetznerActionState value.
 */
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

public static class HetznerActionStates
{
    public const string Running = "running";
    public const string Success = "success";
    public const string Error = "error";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "Running" or any other text yields Unknown.
    /// </summary>
    public static HetznerActionState Parse(string? status) => status switch
    {
        Running => HetznerActionState.Running,
        Success => HetznerActionState.Success,
        Error => HetznerActionState.Error,
        _ => HetznerActionState.Unknown,
    };
}
