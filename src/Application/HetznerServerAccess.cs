namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Provisioning;
using global::Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;

/// <summary>
/// The rules every operation on a provisioned server shares: finding the server of a service,
/// requiring it settled, and telling the panel why something was refused.
/// </summary>
internal static class HetznerServerAccess
{
    /// <summary>
    /// The server the service's reference names. A reference that does not parse means nothing
    /// was provisioned, so it is NotFound without any request.
    /// </summary>
    public static async Task<HetznerResult<HetznerServer>> LoadAsync(IHetznerApi api, PanelService service, CancellationToken ct) =>
        HetznerReferences.TryParse(service.ProvisioningRef, out long id)
            ? await api.GetServerAsync(id, ct)
            : HetznerFailure.NotFound;

    /// <summary>
    /// Only a Running or Off server takes an action; one that is on its way between them, or
    /// otherwise busy, is answered with ServerBusy.
    /// </summary>
    public static void RequireSettled(HetznerServer server)
    {
        if (server.Status is not (HetznerServerStatus.Running or HetznerServerStatus.Off))
        {
            throw new HetznerApiException(HetznerApiProblem.ServerBusy, "the server cannot take this action right now");
        }
    }

    public static PanelRefusalReason ToRefusal(HetznerFailure failure) => failure switch
    {
        HetznerFailure.NotFound => PanelRefusalReason.NotFound,
        HetznerFailure.AccessDenied => PanelRefusalReason.AccessDenied,
        HetznerFailure.LimitReached => PanelRefusalReason.LimitReached,
        HetznerFailure.NameTaken => PanelRefusalReason.NameTaken,
        HetznerFailure.Protected => PanelRefusalReason.Protected,
        var unknown => throw new ArgumentOutOfRangeException(nameof(failure), unknown, "The failure has no refusal reason."),
    };

    public static PanelActionResult ActionFor(HetznerFailure failure) => PanelActionResult.Refused(ToRefusal(failure));

    /// <summary><paramref name="done" /> when the result carries no failure, else its refusal.</summary>
    public static PanelActionResult ActionFor(HetznerResult result, PanelActionResult done) =>
        result.Failure is { } failure ? ActionFor(failure) : done;

    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(HetznerFailure failure) =>
        ValueResult<T, PanelRefusalReason>.Refused(ToRefusal(failure));

    public static PanelActionResult AccessDenied() => ActionFor(HetznerFailure.AccessDenied);

    public static ValueResult<T, PanelRefusalReason> AccessDenied<T>() => ValueFor<T>(HetznerFailure.AccessDenied);
}
