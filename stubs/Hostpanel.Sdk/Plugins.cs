// Stand-in for the hosting panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only the
// members the plug-in calls, written from its callers.
namespace Hostpanel.Sdk.Plugins
{
    /// <summary>The panel hands a plug-in its HTTP client through this.</summary>
    public interface IPanelTransport
    {
        HttpClient CreateClient();
    }
}

namespace Hostpanel.Sdk.Plugins.Store
{
    /// <summary>The plug-in's own key-value store, kept by the panel.</summary>
    public interface IPluginStore
    {
        Task<string?> GetAsync(string key, CancellationToken ct);

        Task SetAsync(string key, string value, CancellationToken ct);

        Task RemoveAsync(string key, CancellationToken ct);
    }
}

namespace Hostpanel.Sdk.Plugins.Results
{
    public enum ResultOutcome
    {
        Done,
        AlreadyDone,
        Refused,
    }

    /// <summary>A value, or the reason it was refused.</summary>
    public sealed record ValueResult<TValue, TReason>(ResultOutcome Outcome, TValue? Value, TReason? Reason)
        where TReason : struct
    {
        public static ValueResult<TValue, TReason> Done(TValue value) => new(ResultOutcome.Done, value, null);

        public static ValueResult<TValue, TReason> AlreadyDone(TValue value) => new(ResultOutcome.AlreadyDone, value, null);

        public static ValueResult<TValue, TReason> Refused(TReason reason) => new(ResultOutcome.Refused, default, reason);
    }
}

namespace Hostpanel.Sdk.Plugins.Enums
{
    public enum PanelRefusalReason
    {
        ConfigurationInvalid,
        HostnameInvalid,
        InvalidPackage,
        OsTemplateMissing,
        ServerMustBeRunning,
        NotFound,
        AccessDenied,
        LimitReached,
        NameTaken,
        Protected,
    }

    public enum VirtualServerPowerState
    {
        On,
        Off,
        Working,
        Suspended,
    }

    public enum PanelConnectionOutcome
    {
        Connected,
        AccessDenied,
        CannotBeReached,
    }

    public enum PanelAccountStatus
    {
        Active,
        Suspended,
    }
}
