/*
 * Holds one fixed lowercase phrase for each kind of Hetzner request, which names the operation
 * when a failure is reported. Each phrase is a compile-time constant, so every caller shares one
 * spelling and the logged text cannot drift between call sites.
 */
namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;

/// <summary>
/// What a failed Hetzner request was doing, kept here so the log says what was
/// wrong and where.
/// </summary>
public static class HetznerOperations
{
    public const string GetServer = "get server";

    public const string FindServer = "find server";

    public const string ListServers = "list servers";

    /// <summary>
    /// The logged text says server types, which is Hetzner's own term, while the member name says
    /// plans; ChangePlan uses the same wording.
    /// </summary>
    public const string ListPlans = "list server types";

    public const string ListImages = "list images";

    public const string CreateServer = "create server";

    public const string ReadMetrics = "read metrics";

    public const string DeleteServer = "delete server";

    public const string PowerOn = "power on";

    public const string PowerOff = "power off";

    public const string Reboot = "reboot";

    public const string ChangePlan = "change server type";

    public const string Rebuild = "rebuild";

    public const string ResetPassword = "reset password";

    public const string RequestConsole = "request console";

    public const string ListSnapshots = "list snapshots";

    public const string CreateSnapshot = "create snapshot";

    public const string DeleteSnapshot = "delete snapshot";

    public const string EnableBackup = "enable backup";

    public const string GetAction = "get action";
}
