/*
 * Checks the pieces the jobs rest on, one layer at a time. First come the parsing and validation
 * helpers for settings, names, SSH keys, error codes and console URLs. Then the HTTP sender and
 * API client are driven over Answering, a handler that returns whatever the test's function
 * builds. Last, provider jobs run through Panel for the refusals and recoveries the job tests do
 * not reach. Where it matters, a test also checks that Cloud.Requests stayed empty, which shows
 * the refusal happened before any call was sent.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

namespace HetznerCloud.Tests;

// The rules and error paths the jobs rest on.
public sealed class DomainRuleTests
{
    [Fact]
    public void Settings_take_valid_values_and_product_options_override_them()
    {
        // The location is trimmed, the second value "42.00" is accepted as 42, and an empty third
        // value gives null.
        Assert.Equal(new HetznerSettings("fsn1", 42, null), HetznerSettings.Read(" fsn1 ", "42.00", ""));
        // An upper-case location makes the whole settings null.
        Assert.Null(HetznerSettings.Read("FSN1", "", ""));
        // An empty location gives null, and so does the fractional second value "42.5".
        Assert.Null(HetznerSettings.Read("", "42.5", ""));

        var settings = new HetznerSettings("fsn1", 1, 2);
        // The blank location option keeps fsn1, networkId "9" replaces 2, and "TRUE" is read as
        // true regardless of case.
        Assert.Equal(new HetznerSettings("fsn1", 1, 9, true),
            settings.WithOptions(new Dictionary<string, string> { ["location"] = " ", ["networkId"] = "9", ["backups"] = "TRUE" }));
        // backups accepts only a boolean text, and "yes" makes the whole result null.
        Assert.Null(settings.WithOptions(new Dictionary<string, string> { ["backups"] = "yes" }));
    }

    [Fact]
    public void Names_and_keys_follow_the_hostname_and_authorized_key_rules()
    {
        Assert.True(HetznerNames.IsValid("web-1.example"));
        // Rejected names: upper case, a leading hyphen, an empty label between dots, and a
        // 64-character label.
        Assert.All(["Web", "-web", "a..b", new string('a', 64)], name => Assert.False(HetznerNames.IsValid(name)));

        Assert.True(HetznerUserData.IsValidKey("ssh-ed25519 AAAA"));
        // A line break in the key is refused, so a key can never add lines of its own to the user
        // data.
        Assert.False(HetznerUserData.IsValidKey("ssh-ed25519 AAAA\n#cloud-config"));
        // The key type must be one the rule knows, and "rsa" on its own is not.
        Assert.False(HetznerUserData.IsValidKey("rsa AAAA"));
        Assert.EndsWith("      - \"ssh-ed25519 \\u0022x\\u0022\"\n", HetznerUserData.AuthorizeRootKey("ssh-ed25519 \"x\""));
    }

    [Fact]
    public void Errors_are_classified_by_status_and_code_together()
    {
        // A result is found only when both the HTTP status and the error code match a known pair.
        Assert.Equal(HetznerFailure.NotFound, HetznerErrors.Classify(404, "not_found"));
        Assert.Equal(HetznerFailure.Protected, HetznerErrors.Classify(403, "protected"));
        Assert.Equal(HetznerFailure.NameTaken, HetznerErrors.Classify(422, "uniqueness_error"));
        // A 404 with an unrelated code classifies as nothing.
        Assert.Null(HetznerErrors.Classify(404, "forbidden"));
        // Statuses map to problems: 423 to Locked, 429 to RateLimited, 503 to ServerError, and
        // another status such as 409 to Unexpected.
        Assert.Equal(
            [HetznerApiProblem.Locked, HetznerApiProblem.RateLimited, HetznerApiProblem.ServerError, HetznerApiProblem.Unexpected],
            new[] { 423, 429, 503, 409 }.Select(HetznerErrors.ProblemOf));
        // SafeCode passes a plain code through and drops one with markup characters, so only plain
        // codes reach messages.
        Assert.Equal("server_error", HetznerErrors.SafeCode("server_error"));
        Assert.Null(HetznerErrors.SafeCode("<script>"));
    }

    [Fact]
    public void A_console_address_is_a_secure_web_socket_with_the_password_escaped_into_its_fragment()
    {
        // The password is percent-escaped into the fragment, so a space becomes %20 and & becomes
        // %26.
        Assert.Equal("wss://console.example/?t=1#password=a%20b%26c", HetznerConsole.From("wss://console.example/?t=1", "a b&c")!.Url);
        // Only wss addresses are accepted, and an address that already has a fragment is refused.
        Assert.Null(HetznerConsole.From("https://console.example/", "pw"));
        Assert.Null(HetznerConsole.From("wss://console.example/#x", "pw"));
    }
}

public sealed class TransportRuleTests
{
    /// <summary>
    /// The endpoint is the public API host over SSL on port 443. The ! assumes TryCreate accepts
    /// this connection.
    /// </summary>
    private static readonly HetznerEndpoint Endpoint =
        HetznerEndpoint.TryCreate(new PanelServerConnection("api.hetzner.cloud", 443, true, "token"))!;

    /// <summary>
    /// RequestMessage is set so the sender can see which address the answer came from.
    /// </summary>
    private static HttpResponseMessage Answer(HttpRequestMessage request, HttpStatusCode status, string body) =>
        new(status) { RequestMessage = request, Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Each call builds a new sender over a one-function handler and asks for server 1.
    /// </summary>
    private static Task<HetznerResult<HetznerServerEnvelopeWire>> SendAsync(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new HetznerSender(new HttpClient(new Answering(answer)), Endpoint, TimeProvider.System, NullLogger.Instance)
            .SendAsync<HetznerServerEnvelopeWire>(HetznerCall.Get("get server", "servers/1"), default);

    /// <summary>
    /// A shortcut for cases where the sender must throw; it returns only the problem.
    /// </summary>
    private static async Task<HetznerApiProblem> ProblemAsync(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        (await Assert.ThrowsAsync<HetznerApiException>(() => SendAsync(answer))).Problem;

    [Fact]
    public async Task The_sender_turns_a_known_refusal_into_a_failure_and_everything_else_into_a_problem()
    {
        // A 403 with code protected comes back as a result carrying Failure, not as an exception.
        var refused = await SendAsync(request => Answer(request, HttpStatusCode.Forbidden, """{"error":{"code":"protected"}}"""));
        Assert.Equal(HetznerFailure.Protected, refused.Failure);

        var unknown = await Assert.ThrowsAsync<HetznerApiException>(() =>
            SendAsync(request => Answer(request, HttpStatusCode.ServiceUnavailable, """{"error":{"code":"Evil <b>"}}""")));
        // The unknown code contains markup, so the message names only the call and the status.
        Assert.Equal((HetznerApiProblem.ServerError, "Hetzner Cloud get server failed with HTTP 503: unexpected answer."),
            (unknown.Problem, unknown.Message));

        // A 200 whose body is not JSON counts as InvalidAnswer.
        Assert.Equal(HetznerApiProblem.InvalidAnswer, await ProblemAsync(request => Answer(request, HttpStatusCode.OK, "not json")));
        // An answer tied to a request for another host is refused as ForeignAddress.
        Assert.Equal(HetznerApiProblem.ForeignAddress, await ProblemAsync(request =>
            Answer(new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.example/v1/servers/1"), HttpStatusCode.OK, "{}")));
        // A body one byte over HetznerLimits.MaxResponseBytes is refused even though it is only
        // whitespace.
        Assert.Equal(HetznerApiProblem.InvalidAnswer, await ProblemAsync(request =>
            Answer(request, HttpStatusCode.OK, new string(' ', HetznerLimits.MaxResponseBytes + 1))));
        // An HttpRequestException from the handler becomes Unreachable.
        Assert.Equal(HetznerApiProblem.Unreachable, await ProblemAsync(_ => throw new HttpRequestException("refused")));
    }

    [Fact]
    public async Task A_failed_action_is_a_problem_that_names_its_code()
    {
        // The handler gives the same failed action 5 to every request, including the follow-up
        // poll for the action.
        var client = new HetznerApiClient(new HttpClient(new Answering(request => Answer(request, HttpStatusCode.Created,
            """{"action":{"id":5,"status":"error","error":{"code":"locked_out"}}}"""))), Endpoint, TimeProvider.System, NullLogger.Instance);
        var failed = await Assert.ThrowsAsync<HetznerApiException>(() => client.PowerOnAsync(1, default));
        // The failure comes from the get-action step, and the message includes the action's error
        // code.
        Assert.Equal((HetznerApiProblem.ActionFailed, "Hetzner Cloud get action: the action failed (locked_out)."), (failed.Problem, failed.Message));
    }

    [Fact]
    public async Task A_listing_whose_next_page_does_not_advance_is_refused_as_an_invalid_answer()
    {
        // next_page 1 points back at the current page, so following it would never end.
        var client = new HetznerApiClient(new HttpClient(new Answering(request => Answer(request, HttpStatusCode.OK,
            """{"images":[],"meta":{"pagination":{"next_page":1}}}"""))), Endpoint, TimeProvider.System, NullLogger.Instance);
        var endless = await Assert.ThrowsAsync<HetznerApiException>(() => client.ListImagesAsync(default));
        Assert.Equal(HetznerApiProblem.InvalidAnswer, endless.Problem);
    }

    /// <summary>
    /// Answering hands every request straight to the given function and returns its reply as a
    /// completed task.
    /// </summary>
    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }
}

public sealed class JobRuleTests
{
    private readonly Panel _panel = new(("location", "fsn1"));

    /// <summary>
    /// Every service uses the name web1, so a second service collides with the first one's server.
    /// </summary>
    private VirtualServerCreateContext Create(int serviceId) => new(_panel.Connection, new PanelService(serviceId, null), "web1",
        new VirtualServerPlan("cx22", null, null, null), "ubuntu-24.04", null, null);

    [Fact]
    public async Task Create_adopts_its_own_earlier_server_and_refuses_another_services()
    {
        var earlier = _panel.Seed(1);
        // Seed already named service 1's server web1 with that service's label, so create adopts
        // it instead of ordering another.
        var again = await _panel.Provider.CreateServerAsync(Create(1), default);
        Assert.Equal(ResultOutcome.AlreadyDone, again.Outcome);
        // Adoption returns the existing id with no password and sets PasswordUnknown.
        Assert.Equal((earlier.Id.ToString(), null, true), (again.Value!.Reference, again.Value.RootPassword, again.Value.PasswordUnknown));

        var taken = await _panel.Provider.CreateServerAsync(Create(2), default);
        // web1 belongs to service 1, so service 2 is refused with HostnameInvalid and no second
        // server is created.
        Assert.Equal(PanelRefusalReason.HostnameInvalid, taken.Reason);
        Assert.Single(_panel.Cloud.Servers);
    }

    [Fact]
    public async Task Change_plan_refuses_a_shrink_and_resumes_an_interrupted_move()
    {
        var large = _panel.Seed(1, type: "cx32");
        // Moving from cx32 to cx22 is a shrink. It is refused with ConfigurationInvalid, and the
        // server keeps its type and stays running.
        var shrink = await _panel.Provider.ChangePlanAsync(new(_panel.Connection, _panel.Service(large), new("cx22")), default);
        Assert.Equal(PanelRefusalReason.ConfigurationInvalid, shrink.Reason);
        Assert.Equal(("cx32", "running"), (large.Type.Name, large.Status));

        var moved = _panel.Seed(2, status: "off", type: "cx32");
        // The "was-running" marker sits on a server that is off and already cx32, which is how a
        // move stopped partway leaves things.
        _panel.Store.Values["plan-change:2"] = "was-running";
        var resumed = await _panel.Provider.ChangePlanAsync(new(_panel.Connection, _panel.Service(moved, 2), new("cx32")), default);
        Assert.Equal(ResultOutcome.Done, resumed.Outcome);
        // Resuming powers the server back on and removes the marker.
        Assert.Equal("running", moved.Status);
        Assert.Empty(_panel.Store.Values);

        var started = _panel.Seed(3, type: "cx22");
        // The server is running with a "was-off" marker and type cx22. The job still moves it to
        // cx32, and it ends running.
        _panel.Store.Values["plan-change:3"] = "was-off";
        await _panel.Provider.ChangePlanAsync(new(_panel.Connection, _panel.Service(started, 3), new("cx32")), default);
        Assert.Equal(("cx32", "running"), (started.Type.Name, started.Status));
    }

    [Fact]
    public async Task A_suspended_service_may_not_start_reboot_or_open_a_console_and_reads_as_suspended()
    {
        var server = _panel.Seed();
        _panel.Store.Values["suspended:1"] = "1";
        // While the flag is set, start, reboot and console are each refused with AccessDenied.
        Assert.Equal(PanelRefusalReason.AccessDenied, (await _panel.Provider.StartServerAsync(_panel.Account(server), default)).Reason);
        Assert.Equal(PanelRefusalReason.AccessDenied, (await _panel.Provider.RebootServerAsync(_panel.Account(server), default)).Reason);
        Assert.Equal(PanelRefusalReason.AccessDenied, (await _panel.Provider.CreateConsoleSessionAsync(_panel.Account(server), default)).Reason);

        var usage = (await _panel.Provider.GetServerUsageAsync(_panel.Account(server), default)).Value!;
        // Usage reports Suspended and gives no CPU figure.
        Assert.Equal((VirtualServerPowerState.Suspended, null), (usage.PowerState, usage.CpuPercent));
        // Only GET requests for servers went out, with no power action and no metrics request.
        Assert.All(_panel.Cloud.Requests, request => Assert.StartsWith("GET /v1/servers/", request));
        Assert.DoesNotContain(_panel.Cloud.Requests, request => request.EndsWith("metrics"));
    }

    [Fact]
    public async Task A_server_is_found_by_its_reference_and_must_be_settled()
    {
        // The reference "none" is not a server id, so it is NotFound without any request being
        // sent.
        var missing = await _panel.Provider.StopServerAsync(new(_panel.Connection, new PanelService(1, "none")), default);
        Assert.Equal(PanelRefusalReason.NotFound, missing.Reason);
        Assert.Empty(_panel.Cloud.Requests);

        var starting = _panel.Seed(status: "starting");
        // A server in status "starting" is not settled, so the job throws ServerBusy instead of
        // returning a refusal.
        var busy = await Assert.ThrowsAsync<HetznerApiException>(() => _panel.Provider.RebootServerAsync(_panel.Account(starting), default));
        Assert.Equal(HetznerApiProblem.ServerBusy, busy.Problem);
    }

    [Fact]
    public async Task A_connection_without_ssl_or_with_an_unusable_token_is_denied_without_a_request()
    {
        var server = _panel.Seed();
        // A connection with SSL off is refused with AccessDenied.
        _panel.Connection = new PanelServerConnection("api.hetzner.cloud", null, false, Panel.Token);
        Assert.Equal(PanelRefusalReason.AccessDenied, (await _panel.Provider.StartServerAsync(_panel.Account(server), default)).Reason);
        // A token containing a space is unusable, and the connection test reports AccessDenied.
        _panel.Connection = new PanelServerConnection("api.hetzner.cloud", 443, true, "two words");
        Assert.Equal(PanelConnectionOutcome.AccessDenied, (await _panel.Provider.TestServerConnectionAsync(new(_panel.Connection), default)).Outcome);
        // Neither refused connection sent a request.
        Assert.Empty(_panel.Cloud.Requests);
    }

    [Fact]
    public async Task A_cursor_the_plugin_did_not_issue_is_refused()
    {
        // Cursor "0" is not one the listing hands out, so it throws ArgumentException before any
        // request.
        await Assert.ThrowsAsync<ArgumentException>(() => _panel.Provider.ListServersAsync(new(_panel.Connection, "0"), default));
        Assert.Empty(_panel.Cloud.Requests);
    }

    [Fact]
    public async Task Restore_and_delete_refuse_a_snapshot_of_another_service()
    {
        var server = _panel.Seed();
        var foreign = _panel.SeedSnapshot(2);
        // A context for service 1 that names a snapshot labelled for service 2.
        var context = new VirtualServerRestorePointContext(_panel.Connection, _panel.Service(server), $"{foreign.Id}");
        Assert.Equal(PanelRefusalReason.NotFound, (await _panel.Provider.RestoreSnapshotAsync(context, default)).Reason);
        Assert.Equal(PanelRefusalReason.NotFound, (await _panel.Provider.DeleteSnapshotAsync(context, default)).Reason);
        // Both jobs are refused, so the snapshot remains and the server keeps its original image.
        Assert.Single(_panel.Cloud.Snapshots);
        Assert.Equal("ubuntu-24.04", server.Image);
    }
}
