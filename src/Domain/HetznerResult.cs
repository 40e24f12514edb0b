using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The outcome of a Hetzner operation: nothing on success, or the
/// failure.
/// </summary>
public sealed record HetznerResult
{
    private readonly HetznerFailure? failure;

    /// <summary>
    /// Creates a result with its failure, or nothing on success.
    /// </summary>
    public HetznerResult(HetznerFailure? Failure)
    {
        // Success is only the null failure. Fail(default) still counts as failed, carrying the
        // enum's zero value.
        failure = Failure;
    }

    /// <summary>A successful result.</summary>
    public static HetznerResult Accept() => new((HetznerFailure?)null);

    /// <summary>A failed result.</summary>
    public static HetznerResult Fail(HetznerFailure failure) => new(failure);

    /// <summary>A failure stands for the failed result.</summary>
    public static implicit operator HetznerResult(HetznerFailure failure) => Fail(failure);

    /// <summary>
    /// The failure, or nothing on success.
    /// </summary>
    public HetznerFailure? Failure
    {
        get => failure;
        init => failure = value;
    }
}
