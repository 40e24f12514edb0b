/*
 * Wires one HetznerCloudProvisioningProvider to in-memory parts for tests. Its configuration comes
 * from the given key/value pairs, a StandInTransport routes its HTTP calls into the Cloud object,
 * and a MemoryPluginStore holds its state. Seed and SeedSnapshot put objects straight into Cloud's
 * dictionaries, as an earlier job would have left them, while Service and Account build the
 * contexts that point the provider at them. Property initializers run before the constructor body,
 * so the provider receives the same Cloud and Store that tests inspect.
 */
using HetznerCloudApi;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Application;

namespace HetznerCloud.Tests;

/// <summary>The provider joined as the example program joins it: settings, transport over the stand-in, store.</summary>
internal sealed class Panel
{
    /// <summary>
    /// Cloud is created with this token and Connection presents it, so the two always match.
    /// </summary>
    public const string Token = "test-token";

    public Panel(params (string Key, string Value)[] settings)
    {
        // Each pair becomes one in-memory configuration entry, with the value cast to string? to
        // fit the builder's signature.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(setting => KeyValuePair.Create(setting.Key, (string?)setting.Value)))
            .Build();
        Provider = new HetznerCloudProvisioningProvider(configuration, NullLogger<HetznerCloudProvisioningProvider>.Instance,
            new StandInTransport(Cloud), Store);
    }

    public HetznerCloudStandIn Cloud { get; } = new(Token);

    public MemoryPluginStore Store { get; } = new();

    public HetznerCloudProvisioningProvider Provider { get; }

    /// <summary>
    /// Points at HetznerCloudStandIn.Host with no port, SSL on and the shared token. The setter
    /// lets a test swap in a different connection.
    /// </summary>
    public PanelServerConnection Connection { get; set; } = new(HetznerCloudStandIn.Host, null, true, Token);

    /// <summary>A server of the service, as an earlier create left it.</summary>
    public Server Seed(int serviceId = 1, string status = "running", string type = "cx22")
    {
        // Single throws unless the type name is one of the known types, and the server copies that
        // type's disk size.
        var plan = HetznerCloudStandIn.Types.Single(candidate => candidate.Name == type);
        var server = new Server
        {
            Id = 1000 + Cloud.Servers.Count, Name = $"web{serviceId}", Status = status, Type = plan, DiskGb = plan.DiskGb,
            Location = "fsn1", Labels = new() { ["hostpanel-service"] = $"{serviceId}" }, Image = "ubuntu-24.04", RootPassword = "old",
        };
        Cloud.Servers.Add(server.Id, server);
        return server;
    }

    public Snapshot SeedSnapshot(int serviceId = 1)
    {
        var snapshot = new Snapshot
        {
            Id = 500 + Cloud.Snapshots.Count, Description = $"snapshot of {serviceId}", Status = "available",
            Labels = new() { ["hostpanel-service"] = $"{serviceId}" }, Created = DateTimeOffset.UtcNow, SizeGb = 40,
        };
        Cloud.Snapshots.Add(snapshot.Id, snapshot);
        return snapshot;
    }

    /// <summary>
    /// The service reference is the server id as text, the same form the provider returns from
    /// create.
    /// </summary>
    public PanelService Service(Server server, int serviceId = 1) => new(serviceId, server.Id.ToString());

    public PanelAccountContext Account(Server server, int serviceId = 1) => new(Connection, Service(server, serviceId));
}
