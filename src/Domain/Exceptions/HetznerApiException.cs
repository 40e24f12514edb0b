using System;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;

/// <summary>
/// A failure reported by the Hetzner Cloud API, tagged with the kind of problem.
/// </summary>
public sealed class HetznerApiException : Exception
{
    public HetznerApiException(HetznerApiProblem kind, string problem)
        : base($"Hetzner Cloud: {problem}.")
    {
        Problem = kind;
    }

    /// <summary>
    /// A period is always appended, so "reboot" with "server locked" gives "Hetzner Cloud reboot:
    /// server locked."
    /// </summary>
    public HetznerApiException(HetznerApiProblem kind, string operation, string problem)
        : base($"Hetzner Cloud {operation}: {problem}.")
    {
        // The constructors don't chain, so each must set Problem itself.
        Problem = kind;
    }

    /// <summary>Names the operation and the HTTP status it failed with.</summary>
    public HetznerApiException(HetznerApiProblem kind, string operation, int httpStatus, string problem)
        : base($"Hetzner Cloud {operation} failed with HTTP {httpStatus}: {problem}.")
    {
        Problem = kind;
    }

    /// <summary>The kind of problem, independent of the message.</summary>
    public HetznerApiProblem Problem { get; }
}
