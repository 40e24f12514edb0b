// The panel's part, in one short example: it creates the real provider over the Hetzner Cloud
// stand-in and calls its jobs from commands read one a line (see the README).
using System.Collections;
using System.Collections.Concurrent;
using HetznerCloudApi;
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

// Settings come from the command line, read by AddCommandLine, for example "--ssl=false
// --timeout=30"; the program reads "ssl", "token" and "timeout" itself, and the same configuration
// is handed to the provider.
var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
using var logging = LoggerFactory.Create(builder => builder.AddSimpleConsole(console => console.SingleLine = true));
var provider = new HetznerCloudProvisioningProvider(settings, logging.CreateLogger<HetznerCloudProvisioningProvider>(),
    new StandInTransport(new HetznerCloudStandIn(StandInTransport.Token)), new MemoryPluginStore());
var server = new PanelServerConnection(
    HetznerCloudStandIn.Host, null, settings["ssl"] != "false", settings["token"] ?? StandInTransport.Token);
// The panel cancels a job that runs longer than this, when it is set.
var timeout = settings["timeout"] is { } seconds ? TimeSpan.FromSeconds(double.Parse(seconds)) : Timeout.InfiniteTimeSpan;
// Maps a service id to the server reference that a successful create returned; it is filled only
// by Remember, so a service not created in this run gets a null reference.
var references = new Dictionary<int, string>();

// ReadLine gives null at end of input, which ends the loop.
while (Console.ReadLine() is { } line)
{
    // Empty entries are dropped, so "  start   3 " gives ["start", "3"], and a blank line gives no
    // words and is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    // Each command gets its own token source; with Timeout.InfiniteTimeSpan it never cancels by
    // itself, and "using var" disposes it at the end of each pass.
    using var job = new CancellationTokenSource(timeout);
    var ct = job.Token;
    try
    {
        // A missing word throws IndexOutOfRangeException and a non-numeric service id throws
        // FormatException, and both land in the catch below; "snapshot 3 before upgrade" joins
        // words[2..] into the name "before upgrade", and "list" passes its optional second word,
        // or null.
        Console.WriteLine(words[0] switch
        {
            "create" => Output.Show(Remember(await provider.CreateServerAsync(Create(), ct))),
            "start" => Output.Show(await provider.StartServerAsync(new(server, Service()), ct)),
            "stop" => Output.Show(await provider.StopServerAsync(new(server, Service()), ct)),
            "reboot" => Output.Show(await provider.RebootServerAsync(new(server, Service()), ct)),
            "suspend" => Output.Show(await provider.SuspendServerAsync(new(server, Service()), ct)),
            "unsuspend" => Output.Show(await provider.UnsuspendServerAsync(new(server, Service()), ct)),
            "terminate" => Output.Show(await provider.TerminateServerAsync(new(server, Service()), ct)),
            "rebuild" => Output.Show(await provider.RebuildServerAsync(new(server, Service(), words[2]), ct)),
            "change-plan" => Output.Show(await provider.ChangePlanAsync(new(server, Service(), new PanelPackage(words[2])), ct)),
            "reset-password" => Output.Show(await provider.ResetRootPasswordAsync(new(server, Service()), ct)),
            "console" => Output.Show(await provider.CreateConsoleSessionAsync(new(server, Service()), ct)),
            "usage" => Output.Show(await provider.GetServerUsageAsync(new(server, Service()), ct)),
            "images" => Output.Show(await provider.ListImagesAsync(new(server), ct)),
            "plans" => Output.Show(await provider.ListPlansAsync(new(server), ct)),
            "test-connection" => (await provider.TestServerConnectionAsync(new(server), ct)).ToString(),
            "list" => Output.Show(await provider.ListServersAsync(new(server, words.ElementAtOrDefault(1)), ct)),
            "snapshots" => Output.Show(await provider.ListSnapshotsAsync(new(server, Service()), ct)),
            "snapshot" => Output.Show(await provider.CreateSnapshotAsync(new(server, Service(), string.Join(' ', words[2..])), ct)),
            "restore" => Output.Show(await provider.RestoreSnapshotAsync(new(server, Service(), words[2]), ct)),
            "delete-snapshot" => Output.Show(await provider.DeleteSnapshotAsync(new(server, Service(), words[2]), ct)),
            _ => $"unknown command: {words[0]}",
        });
    }
    catch (Exception exception)
    {
        // Any exception, from parsing the words or from the job, prints as one error line, and the
        // loop goes on to the next command.
        Console.WriteLine($"error: {exception.Message}");
    }

    PanelService Service()
    {
        // The service id is always the second word.
        var id = int.Parse(words[1]);
        return new PanelService(id, references.GetValueOrDefault(id));
    }

    // create SERVICE NAME PLAN IMAGE [OPTION=VALUE ...] [key SSH-PUBLIC-KEY ...]
    VirtualServerCreateContext Create()
    {
        // Everything after "key" is joined back together, because a public key has spaces in it,
        // as in "ssh-ed25519 AAAA me".
        var key = Array.IndexOf(words, "key");
        // Options are split at the first '=', so "a=b=c" gives a → "b=c" and a bare "flag" gives
        // an empty value; a repeated option name makes ToDictionary throw. For example, "create 7
        // web1 cx22 ubuntu-24.04 backups=true key ssh-ed25519 AAAA me" gives the options {backups:
        // "true"}.
        var options = words[5..(key < 0 ? words.Length : key)].Select(option => option.Split('=', 2))
            .ToDictionary(option => option[0], option => option.ElementAtOrDefault(1) ?? "");
        // The plan carries only its name; cores, memory and disk are left null.
        return new(server, Service(), words[2], new VirtualServerPlan(words[3], null, null, null), words[4],
            key < 0 ? null : string.Join(' ', words[(key + 1)..]), options);
    }

    ValueResult<VirtualServerInstance, PanelRefusalReason> Remember(ValueResult<VirtualServerInstance, PanelRefusalReason> created)
    {
        // A refused create has no Value, so any earlier reference for the service is kept.
        if (created.Value is { } instance)
        {
            references[int.Parse(words[1])] = instance.Reference;
        }

        return created;
    }
}

/// <summary>What came back from a job, one line for the outcome and one for each value.</summary>
internal static class Output
{
    /// <summary>
    /// The value goes through Lines, so a list result prints one indented line per item.
    /// </summary>
    public static string Show<T>(ValueResult<T, PanelRefusalReason> result) => Lines(result.Outcome, result.Reason, result.Value);

    public static string Show(PanelActionResult result) => Lines(result.Outcome, result.Reason, null);

    /// <summary>
    /// An account list has no Outcome of its own, so with no reason the first line shows the page's
    /// next cursor, or "none"; with a reason it shows Refused.
    /// </summary>
    public static string Show(PanelAccountListResult result) =>
        Lines(result.Reason is null ? $"Page, next cursor: {result.NextCursor ?? "none"}" : ResultOutcome.Refused, result.Reason, result.Accounts);

    /// <summary>
    /// Strings are left out of the IEnumerable case, since otherwise a string would print one
    /// character per line; for example, Done with no reason and a two-item list gives "Done", "
    /// a", "  b".
    /// </summary>
    private static string Lines(object outcome, PanelRefusalReason? reason, object? value) =>
        string.Join(Environment.NewLine, (string[])[
            reason is null ? $"{outcome}" : $"{outcome}: {reason}",
            .. value switch
            {
                null => [],
                IEnumerable items and not string => items.Cast<object>().Select(item => $"  {item}"),
                _ => [$"  {value}"],
            },
        ]);
}

/// <summary>The panel's transport: every client it hands out runs over the Hetzner Cloud stand-in.</summary>
public sealed class StandInTransport(HttpMessageHandler cloud) : IPanelTransport
{
    /// <summary>The token the example's stand-in is built with.</summary>
    public const string Token = "example-token";

    public HttpClient CreateClient() => new(cloud, disposeHandler: false);
}

/// <summary>The panel's plug-in store, kept in memory.</summary>
public sealed class MemoryPluginStore : IPluginStore
{
    public ConcurrentDictionary<string, string> Values { get; } = new();

    public Task<string?> GetAsync(string key, CancellationToken ct) => Task.FromResult(Values.GetValueOrDefault(key));

    /// <summary>
    /// The indexer adds a new key or overwrites an existing one, and the Task&lt;string&gt; it
    /// makes stands in for the plain Task.
    /// </summary>
    public Task SetAsync(string key, string value, CancellationToken ct) => Task.FromResult(Values[key] = value);

    /// <summary>
    /// Removing a key that is missing just gives false, with no error.
    /// </summary>
    public Task RemoveAsync(string key, CancellationToken ct) => Task.FromResult(Values.TryRemove(key, out _));
}
