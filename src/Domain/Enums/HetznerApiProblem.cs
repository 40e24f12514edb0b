namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

/// <summary>What went wrong talking to Hetzner.</summary>
public enum HetznerApiProblem
{
    /// <summary>Too many requests.</summary>
    RateLimited = 1,

    /// <summary>Something broke on Hetzner's side.</summary>
    ServerError = 2,

    /// <summary>Another operation is running on this server.</summary>
    Locked = 3,

    /// <summary>Any other error.</summary>
    Unexpected = 4,

    /// <summary>What Hetzner said was not valid JSON.</summary>
    InvalidAnswer = 5,

    /// <summary>
    /// Every member has an explicit number starting at 1, so default(HetznerApiProblem), which is
    /// 0, matches none of them. Give any new member a fresh number.
    /// </summary>
    ForeignAddress = 6,

    /// <summary>A background action ended with an error.</summary>
    ActionFailed = 7,

    /// <summary>An action did not finish in time.</summary>
    ActionTimedOut = 8,

    /// <summary>The server cannot take this action right now.</summary>
    ServerBusy = 9,

    /// <summary>Could not reach Hetzner at all.</summary>
    Unreachable = 10,

    /// <summary>Waited too long for an answer.</summary>
    TimedOut = 11
}
