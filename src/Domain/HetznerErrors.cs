using System.Linq;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The error codes Hetzner puts in its error envelope, and the failure
/// each one names.
/// </summary>
/// <remarks>
/// Classification keys on the status and the code together.
/// </remarks>
public static class HetznerErrors
{
    /// <summary>Sent with a 404: the resource is absent.</summary>
    public const string NotFoundCode = "not_found";

    /// <summary>Sent with a 401: the token is not accepted.</summary>
    public const string UnauthorizedCode = "unauthorized";

    /// <summary>Sent with a 403: the token may not do this.</summary>
    public const string ForbiddenCode = "forbidden";

    /// <summary>A 403: a resource limit is exceeded.</summary>
    public const string LimitCode = "resource_limit_exceeded";

    /// <summary>A 409 or 422: the name is taken.</summary>
    public const string UniquenessCode = "uniqueness_error";

    /// <summary>A 403: the resource is protected.</summary>
    public const string ProtectedCode = "protected";

    /// <summary>
    /// The longest code accepted as one; anything longer is not echoed.
    /// </summary>
    public const int MaxCodeLength = 64;

    /// <summary>An absent resource: a token that cannot see it looks identical.</summary>
    private const int NotFoundStatus = 404;

    /// <summary>
    /// Classify matches status and code as a pair. The right code under another status, or another
    /// code under this status, names nothing and is left to ProblemOf.
    /// </summary>
    private const int UnauthorizedStatus = 401;

    /// <summary>
    /// A 403 becomes AccessDenied, LimitReached or Protected by its code alone. A 403 with any
    /// other code falls through to ProblemOf and comes out Unexpected.
    /// </summary>
    private const int ForbiddenStatus = 403;

    /// <summary>
    /// A 409 or 422 means NameTaken only with uniqueness_error. A null code matches no pair, so
    /// Classify returns nothing for it.
    /// </summary>
    private const int ConflictStatus = 409;

    /// <summary>
    /// ProblemOf has no case for 409 or 422, so these come out Unexpected, as does every 4xx other
    /// than 423 and 429. Its "&gt;= 500" arm takes every status from 500 up.
    /// </summary>
    private const int UnprocessableStatus = 422;

    /// <summary>The request trips the rate limiter.</summary>
    private const int RateLimitedStatus = 429;

    /// <summary>A resource locked by a still-running action.</summary>
    private const int LockedStatus = 423;

    /// <summary>Any 5xx, which names the service rather than the request.</summary>
    private const int ServerErrorStatus = 500;

    /// <summary>
    /// Names what a rejected response means, or nothing when the status
    /// and code name no known failure.
    /// </summary>
    public static HetznerFailure? Classify(int httpStatus, string code) => (httpStatus, code) switch
    {
        (NotFoundStatus, NotFoundCode) => HetznerFailure.NotFound,

        (UnauthorizedStatus, UnauthorizedCode) => HetznerFailure.AccessDenied,
        (ForbiddenStatus, ForbiddenCode) => HetznerFailure.AccessDenied,
        (ForbiddenStatus, LimitCode) => HetznerFailure.LimitReached,

        (ConflictStatus or UnprocessableStatus, UniquenessCode) => HetznerFailure.NameTaken,

        (ForbiddenStatus, ProtectedCode) => HetznerFailure.Protected,

        _ => null,
    };

    /// <summary>
    /// The delivery problem a rejected response stands for, for the
    /// statuses <see cref="Classify" /> leaves open.
    /// </summary>
    public static HetznerApiProblem ProblemOf(int httpStatus) => httpStatus switch
    {
        LockedStatus => HetznerApiProblem.Locked,
        RateLimitedStatus => HetznerApiProblem.RateLimited,
        >= ServerErrorStatus => HetznerApiProblem.ServerError,

        _ => HetznerApiProblem.Unexpected,
    };

    /// <summary>
    /// The code, when it is safe to put in a message. Anything that is
    /// not a lowercase snake code of at most <see cref="MaxCodeLength" />
    /// characters is dropped rather than echoed.
    /// </summary>
    public static string SafeCode(string code) =>
        !string.IsNullOrEmpty(code)
        && code.Length <= MaxCodeLength
        && code.All(static character => character is >= 'a' and <= 'z' or '_')
            ? code
            : null;
}
