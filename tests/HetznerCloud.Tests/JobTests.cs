/*
 * Drives each job of the provisioning provider end to end. Every test seeds servers or snapshots
 * into the Panel's Cloud, calls one provider method with a context built from Panel.Connection,
 * and then checks two things: the returned outcome, and the state left behind in Cloud.Servers,
 * Cloud.Snapshots, Cloud.Requests or the plugin store. Each test class holds its Panel in a field,
 * and xUnit creates a new class instance for every test, so seeded data and store entries never
 * carry over from one test to another. Store keys such as "suspended:1" end in the service id,
 * which is why tests that seed service 1 look for that exact key.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace HetznerCloud.Tests;

// One test for each of the panel's jobs, through the provider over the Hetzner Cloud stand-in.
public sealed class PowerJobTests
{
    /// <summary>
    /// Built with no settings, and the power jobs below succeed without any.
    /// </summary>
    private readonly Panel _panel = new();

    [Fact]
    public async Task Start_powers_an_off_server_on()
    {
        // Seed labels the server for service 1 by default, and Account pairs it with that same
        // service id.
        var server = _panel.Seed(status: "off");
        // Passing default as the token gives CancellationToken.None. The seeded server starts off,
        // so the call has a real change to make and reports Done.
        Assert.Equal(ResultOutcome.Done, (await _panel.Provider.StartServerAsync(_panel.Account(server), default)).Outcome);
        // The status is read from the same Server object that Seed put into Cloud, so this shows
        // what Cloud holds after the call.
        Assert.Equal("running", server.Status);
    }

    [Fact]
    public async Task Stop_powers_a_running_server_off()
    {
        // Seed defaults to status "running".
        var server = _panel.Seed();
        Assert.Equal(ResultOutcome.Done, (await _panel.Provider.StopServerAsync(_panel.Account(server), default)).Outcome);
        Assert.Equal("off", server.Status);
    }

    [Fact]
    public async Task Reboot_reboots_a_running_server()
    {
        var server = _panel.Seed();
        Assert.Equal(ResultOutcome.Done, (await _panel.Provider.RebootServerAsync(_panel.Account(server), default)).Outcome);
        // A reboot leaves the status unchanged, so the test looks for the exact request line
        // recorded in Cloud.Requests, built from the id, e.g. "POST
        // /v1/servers/1000/actions/reboot".
        Assert.Contains($"POST /v1/servers/{server.Id}/actions/reboot", _panel.Cloud.Requests);
    }

    [Fact]
    public async Task Suspend_keeps_the_flag_and_powers_the_server_off()
    {
        var server = _panel.Seed();
        // Suspend takes a plain connection-and-service context rather than the account context the
        // power jobs use.
        var result = await _panel.Provider.SuspendServerAsync(new(_panel.Connection, _panel.Service(server)), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        Assert.Equal("off", server.Status);
        // Besides powering off, the job records the suspension in the store under "suspended:"
        // plus the service id, here "suspended:1" with value "1".
        Assert.Equal("1", _panel.Store.Values["suspended:1"]);
    }

    [Fact]
    public async Task Unsuspend_clears_the_flag()
    {
        var server = _panel.Seed();
        // Writes the flag an earlier suspend would have left.
        _panel.Store.Values["suspended:1"] = "1";
        Assert.Equal(ResultOutcome.Done, (await _panel.Provider.UnsuspendServerAsync(_panel.Account(server), default)).Outcome);
        // The store must be completely empty, not just missing this key, so unsuspend leaves no
        // other entry behind.
        Assert.Empty(_panel.Store.Values);
    }
}

public sealed class LifecycleJobTests
{
    /// <summary>
    /// The location and firewall id come from configuration, and the create test checks that both
    /// reach the new server.
    /// </summary>
    private readonly Panel _panel = new(("location", "fsn1"), ("firewallId", "7"));

    [Fact]
    public async Task Create_orders_a_server_with_the_settings_options_and_key()
    {
        // The null reference marks a service with no server yet, and the plan gives only a name.
        // The options add networkId 9 and backups true on top of the configured settings.
        var context = new VirtualServerCreateContext(_panel.Connection, new PanelService(1, null), "web1",
            new VirtualServerPlan("cx22", null, null, null), "ubuntu-24.04", "ssh-ed25519 AAAA admin",
            new Dictionary<string, string> { ["networkId"] = "9", ["backups"] = "true" });
        var result = await _panel.Provider.CreateServerAsync(context, default);

        Assert.Equal(ResultOutcome.Done, result.Outcome);
        // The returned Reference is the Cloud server id as text, so parsing it finds the created
        // server.
        var server = _panel.Cloud.Servers[long.Parse(result.Value!.Reference)];
        // The password handed back must be exactly the one Cloud holds for the new server.
        Assert.Equal(server.RootPassword, result.Value.RootPassword);
        // Cloud gives server N an IPv4 address ending in N, so the expected address follows from
        // the id.
        Assert.Equal($"203.0.113.{server.Id}", result.Value.Ipv4Address);
        // The name comes from the context, fsn1 and firewall 7 come from configuration, and the
        // server is left running.
        Assert.Equal(("web1", "running", "fsn1", 7L), (server.Name, server.Status, server.Location, server.FirewallId));
        // The networkId option "9" becomes the single attached network 9.
        Assert.Equal([9L], server.Networks);
        // The backups option shows up as a backup window being set.
        Assert.NotNull(server.BackupWindow);
        // The SSH key is written into user data as a quoted string.
        Assert.Contains("\"ssh-ed25519 AAAA admin\"", server.UserData);
        // Seed puts this same label on its servers and snapshots, and the adoption and snapshot
        // tests depend on it.
        Assert.Equal("1", server.Labels["hostpanel-service"]);
    }

    [Fact]
    public async Task Terminate_deletes_the_server_and_clears_the_stored_state()
    {
        var server = _panel.Seed();
        // A leftover suspension flag checks that terminate also clears the per-service store
        // entries.
        _panel.Store.Values["suspended:1"] = "1";
        var result = await _panel.Provider.TerminateServerAsync(new(_panel.Connection, _panel.Service(server)), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        // An empty server list shows the delete reached Cloud, not only the store.
        Assert.Empty(_panel.Cloud.Servers);
        Assert.Empty(_panel.Store.Values);
    }

    [Fact]
    public async Task Rebuild_reinstalls_the_image_with_a_new_root_password()
    {
        var server = _panel.Seed();
        // The third context value is the image to reinstall.
        var result = await _panel.Provider.RebuildServerAsync(new(_panel.Connection, _panel.Service(server), "debian-12"), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        // The new image is applied, and the returned password is exactly the one Cloud now holds.
        Assert.Equal(("debian-12", server.RootPassword), (server.Image, result.Value!.Value));
        // Seed gives every server the password "old", so any other value proves a new one was set.
        Assert.NotEqual("old", server.RootPassword);
    }

    [Fact]
    public async Task Change_plan_moves_the_server_off_and_on_again()
    {
        var server = _panel.Seed();
        // new("cx32") builds the target plan from its name alone.
        var result = await _panel.Provider.ChangePlanAsync(new(_panel.Connection, _panel.Service(server), new("cx32")), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        // The 80 GB disk is the cx32 size from HetznerCloudStandIn.Types. The server ends running
        // because it was running before the move.
        Assert.Equal(("cx32", 80d, "running"), (server.Type.Name, server.DiskGb, server.Status));
        // No plan-change entry may remain in the store once the move has finished.
        Assert.Empty(_panel.Store.Values);
    }

    [Fact]
    public async Task Reset_password_gives_root_a_new_password()
    {
        var server = _panel.Seed();
        var result = await _panel.Provider.ResetRootPasswordAsync(new(_panel.Connection, _panel.Service(server)), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        Assert.Equal(server.RootPassword, result.Value!.Value);
        Assert.NotEqual("old", server.RootPassword);

        // The second server uses service 2 so its label differs from the first, and Service(off,
        // 2) must pass the same id.
        var off = _panel.Seed(2, status: "off");
        var refused = await _panel.Provider.ResetRootPasswordAsync(new(_panel.Connection, _panel.Service(off, 2)), default);
        // A server that is off is refused with ServerMustBeRunning as a result, not thrown as an
        // error.
        Assert.Equal(PanelRefusalReason.ServerMustBeRunning, refused.Reason);
    }
}

public sealed class ReadJobTests
{
    /// <summary>
    /// Location "ash" decides which prices the plan listing reads, so only plans priced there
    /// appear.
    /// </summary>
    private readonly Panel _panel = new(("location", "ash"));

    [Fact]
    public async Task Console_opens_a_web_socket_with_its_password()
    {
        var server = _panel.Seed();
        var result = await _panel.Provider.CreateConsoleSessionAsync(_panel.Account(server), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        // The URL must use wss, carry the server id in its query, and end in a password fragment
        // made of word characters.
        Assert.Matches($"^wss://.*server_id={server.Id}.*#password=\\w+$", result.Value!.Url);
        // ExpiresAt is checked against the current time with a window of 50 seconds to one minute,
        // which allows up to ten seconds for the call.
        Assert.InRange(result.Value.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(50), TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task Usage_reports_power_cpu_memory_disk_and_traffic()
    {
        var server = _panel.Seed();
        // Load sets the CPU figure that Cloud's metrics return.
        server.Load = 37.5;
        var usage = (await _panel.Provider.GetServerUsageAsync(_panel.Account(server), default)).Value!;
        Assert.Equal((VirtualServerPowerState.On, 37.5), (usage.PowerState, usage.CpuPercent));
        // The cx22 gigabyte sizes come back in bytes: 4L << 30 is 4 GiB of memory and 40L << 30 is
        // 40 GiB of disk.
        Assert.Equal((4L << 30, 40L << 30), (usage.MemoryTotalBytes, usage.DiskTotalBytes));
        // No traffic has been used yet, and 20L << 40, which is 20 TiB, is included.
        Assert.Equal((0L, 20L << 40), (usage.TrafficUsedBytes, usage.TrafficIncludedBytes));
    }

    [Fact]
    public async Task Images_lists_the_system_images_that_are_not_deprecated()
    {
        var result = await _panel.Provider.ListImagesAsync(new(_panel.Connection), default);
        // Only system images that are not deprecated are listed, in Cloud's order.
        Assert.Equal(["ubuntu-24.04", "debian-12", "rocky-9"], result.Value!.Select(image => image.Id));
    }

    [Fact]
    public async Task Plans_lists_the_plans_priced_at_the_configured_location()
    {
        var result = await _panel.Provider.ListPlansAsync(new(_panel.Connection), default);
        // cpx11 is the only plan priced at ash, and its sizes are given in bytes.
        Assert.Equal([new VirtualServerPlan("cpx11", 2, 2L << 30, 40L << 30)], result.Value!);
    }

    [Fact]
    public async Task Test_connection_reports_the_servers_it_can_see()
    {
        // The two seeded servers make the expected count 2.
        _panel.Seed(1);
        _panel.Seed(2);
        var result = await _panel.Provider.TestServerConnectionAsync(new(_panel.Connection), default);
        // The second argument of Connected is the number of servers the token can see.
        Assert.Equal(PanelConnectionTestResult.Connected(null, 2), result);
    }

    [Fact]
    public async Task List_gives_the_servers_as_accounts_page_by_page()
    {
        // 51 servers are one more than a page of 50, so the listing needs a second page.
        foreach (var service in Enumerable.Range(1, 51))
        {
            _panel.Seed(service);
        }

        // Marks service 2 as suspended so its account in the listing reads Suspended.
        _panel.Store.Values["suspended:2"] = "1";
        var first = await _panel.Provider.ListServersAsync(new(_panel.Connection, null), default);
        // The cursor from the first page is passed back in to fetch the next page.
        var second = await _panel.Provider.ListServersAsync(new(_panel.Connection, first.NextCursor), default);

        // The first page is full at 50, and its cursor is "2".
        Assert.Equal((50, "2"), (first.Accounts.Count, first.NextCursor));
        // The second account belongs to service 2. Ids start at 1000, so its reference is 1001; it
        // is named web2 and has plan cx22.
        Assert.Equal(new PanelAccount("1001", "web2", PanelAccountStatus.Suspended, "cx22", null), first.Accounts[1]);
        Assert.Equal(PanelAccountStatus.Active, first.Accounts[0].Status);
        // The last page holds only web51, and its null cursor ends the paging.
        Assert.Equal(("web51", null), (second.Accounts.Single().Name, second.NextCursor));
    }
}

public sealed class SnapshotJobTests
{
    private readonly Panel _panel = new();

    [Fact]
    public async Task Snapshots_lists_this_services_snapshots()
    {
        var server = _panel.Seed();
        // One snapshot is labelled for service 1 and one for service 2, and only the first may be
        // listed.
        var own = _panel.SeedSnapshot(1);
        _panel.SeedSnapshot(2);
        var result = await _panel.Provider.ListSnapshotsAsync(_panel.Account(server), default);
        var point = Assert.Single(result.Value!);
        // The reference is the snapshot id as text, status "available" is shown as "Available",
        // and 40 GB becomes 40L << 30 bytes.
        Assert.Equal((own.Id.ToString(), "snapshot of 1", "Available", 40L << 30), (point.Reference, point.Name, point.Status, point.SizeBytes));
    }

    [Fact]
    public async Task Snapshot_takes_an_image_labelled_for_the_service()
    {
        var server = _panel.Seed();
        // The third context value becomes the snapshot's description.
        var result = await _panel.Provider.CreateSnapshotAsync(new(_panel.Connection, _panel.Service(server), "nightly"), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        var snapshot = Assert.Single(_panel.Cloud.Snapshots.Values);
        // The new image carries the given description and the label of service 1.
        Assert.Equal(("nightly", "1"), (snapshot.Description, snapshot.Labels["hostpanel-service"]));
    }

    [Fact]
    public async Task Restore_rebuilds_the_server_from_the_snapshot()
    {
        var server = _panel.Seed();
        var snapshot = _panel.SeedSnapshot();
        // The restore point reference is the snapshot id as text.
        var result = await _panel.Provider.RestoreSnapshotAsync(new(_panel.Connection, _panel.Service(server), $"{snapshot.Id}"), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        // The server is rebuilt from the snapshot, so its image becomes the snapshot id.
        Assert.Equal($"{snapshot.Id}", server.Image);
    }

    [Fact]
    public async Task Delete_snapshot_removes_the_image()
    {
        var server = _panel.Seed();
        var snapshot = _panel.SeedSnapshot();
        var result = await _panel.Provider.DeleteSnapshotAsync(new(_panel.Connection, _panel.Service(server), $"{snapshot.Id}"), default);
        Assert.Equal(ResultOutcome.Done, result.Outcome);
        // Deleting removes the snapshot from Cloud itself.
        Assert.Empty(_panel.Cloud.Snapshots);
    }
}
