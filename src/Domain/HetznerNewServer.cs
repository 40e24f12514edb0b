namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// What a server is created from: its name, plan, image, the service it
/// belongs to, the key to install and the plugin's settings.
/// </summary>
public sealed record HetznerNewServer
{
    private readonly string name;

    private readonly string planName;

    private readonly string imageName;

    /// <summary>
    /// A plain int: zero or a negative id is stored without complaint.
    /// </summary>
    private readonly int serviceId;

    private readonly string sshPublicKey;

    private readonly HetznerSettings settings;

    /// <summary>
    /// Creates the request for a new server.
    /// </summary>
    public HetznerNewServer(string Name, string PlanName, string ImageName, int ServiceId, string SshPublicKey, HetznerSettings Settings)
    {
        // Every value is stored as given, null included. Nothing here checks the name against
        // HetznerNames or the key's format.
        name = Name;
        planName = PlanName;
        imageName = ImageName;
        serviceId = ServiceId;
        // Record equality and the generated ToString include every field, the public key and the
        // settings among them.
        sshPublicKey = SshPublicKey;
        settings = Settings;
    }

    /// <summary>The server's name.</summary>
    public string Name
    {
        get => name;
        init => name = value;
    }

    /// <summary>The server type to create.</summary>
    public string PlanName
    {
        get => planName;
        init => planName = value;
    }

    /// <summary>The image to install.</summary>
    public string ImageName
    {
        get => imageName;
        init => imageName = value;
    }

    /// <summary>The panel's service the server belongs to.</summary>
    public int ServiceId
    {
        get => serviceId;
        init => serviceId = value;
    }

    /// <summary>The public key to install for root.</summary>
    public string SshPublicKey
    {
        get => sshPublicKey;
        init => sshPublicKey = value;
    }

    /// <summary>The plugin's settings.</summary>
    public HetznerSettings Settings
    {
        get => settings;
        init => settings = value;
    }
}
