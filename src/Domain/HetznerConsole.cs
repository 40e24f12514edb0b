using System;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// An opened VNC console: the socket to connect to and the one-shot
/// password for the session.
/// </summary>
/// <remarks>
/// Both live in one URL, the endpoint in its path and the password in
/// its fragment.
/// </remarks>
public sealed record HetznerConsole
{
    /// <summary>The one scheme a console may use: a secure web socket.</summary>
    public const string Scheme = "wss";

    /// <summary>How long a console stays valid once opened.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(LifetimeMinutes);

    /// <summary>The lifetime of a console in minutes.</summary>
    public const int LifetimeMinutes = 1;

    /// <summary>
    /// The fragment member the password travels under.
    /// </summary>
    public const string PasswordMember = "password";

    private readonly string url;

    /// <summary>
    /// Creates a console from its address, which names its endpoint and
    /// whose fragment carries the password.
    /// </summary>
    public HetznerConsole(string Url)
    {
        url = Url;
    }

    /// <summary>
    /// The console address, password included in the fragment.
    /// </summary>
    /// <remarks>
    /// The password is percent-encoded whole.
    /// </remarks>
    public string Url
    {
        get => url;
        init => url = value;
    }

    /// <summary>
    /// Makes a console of a web socket address and its password, or
    /// nothing when its shape is not a console's.
    /// </summary>
    public static HetznerConsole From(string webSocketAddress, string password)
    {
        // Null or empty password, or an address that is not absolute, gives no console at all
        // rather than one with an empty password member.
        if (string.IsNullOrEmpty(password)
            || !Uri.TryCreate(webSocketAddress, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Only wss passes, compared after Uri lowercases the scheme. An address that already has a
        // fragment is refused, because the password is appended as the fragment.
        if (uri.Scheme != Scheme || uri.Fragment.Length > 0)
        {
            return null;
        }

        // Escaping stops '#', '&' and '=' in the password from ending the member. For example, "a
        // b&c" becomes "password=a%20b%26c".
        return new HetznerConsole($"{uri.AbsoluteUri}#{PasswordMember}={Uri.EscapeDataString(password)}");
    }

    /// <summary>
    /// Prints the address masked: its fragment carries the password.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Replaces the record's generated member list, so ToString never prints the address or the
        // password inside it.
        builder.Append("Url = ").Append("***");
        return true;
    }
}
