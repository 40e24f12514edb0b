namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The server a create registered, and the password Hetzner returned
/// for root beside it.
/// </summary>
public sealed record HetznerCreatedServer
{
    private readonly HetznerServer server;

    private readonly HetznerRootPassword rootPassword;

    /// <summary>
    /// Creates the pair an accepted create reports.
    /// </summary>
    public HetznerCreatedServer(HetznerServer Server, HetznerRootPassword RootPassword)
    {
        // Both parts are stored as given, null included. Record equality and the generated
        // ToString cover both, so printing this record also prints the root password's own
        // ToString.
        server = Server;
        rootPassword = RootPassword;
    }

    /// <summary>The registered server.</summary>
    public HetznerServer Server
    {
        get => server;
        init => server = value;
    }

    /// <summary>
    /// The password Hetzner generated for root.
    /// </summary>
    public HetznerRootPassword RootPassword
    {
        get => rootPassword;
        init => rootPassword = value;
    }
}
