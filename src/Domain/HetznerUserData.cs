using System;
using System.Linq;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The SSH key travels in the create call as cloud-init user data, and cloud-init processes it
/// before the operator's first login.
///
/// The key is serialized as a JSON string rather than interpolated, so a key cannot break out of the
/// quoting.
///
/// The document grants root the given key.
/// </summary>
public static class HetznerUserData
{
    /// <summary>
    /// The key type prefixes accepted; the boundary check is that the key looks like an authorized
    /// key at all.
    /// </summary>
    private static readonly string[] KeyTypePrefixes = ["ssh-", "ecdsa-", "sk-"];

    /// <summary>
    /// An ed25519 key is around 100 bytes; an RSA-4096 key is around 740. One generous order of
    /// magnitude past RSA-4096 bounds this before it reaches JSON encoding, never near a real key.
    /// </summary>
    public const int MaxKeyLength = 8192;

    /// <summary>
    /// The prefix ends at the list item's "- ", so the serialized key becomes root's only
    /// authorized key as a double-quoted scalar, e.g. `      - "ssh-ed25519 AAAA..."`.
    /// </summary>
    private const string ConfigPrefix = "#cloud-config\nusers:\n  - name: root\n    ssh_authorized_keys:\n      - ";
    private const string ConfigSuffix = "\n";

    /// <summary>
    /// Whether <paramref name="key"/> is shaped like an authorized key, checked where the key enters
    /// the module rather than where cloud-init reads it back.
    /// </summary>
    /// <remarks>
    /// A key riding inside cloud-init YAML could otherwise carry newlines and a `#cloud-config` of its
    /// own, so any control character rejects the key. The token after the type is not checked, and
    /// whether the key is *authorized* is cloud-init's question.
    /// </remarks>
    public static bool IsValidKey(string key)
    {
        // IsNullOrWhiteSpace runs first, so Length and the scan never see null. Rejecting control
        // characters shuts out newlines that could start YAML of the key's own.
        if (string.IsNullOrWhiteSpace(key) || key.Length > MaxKeyLength || key.Any(char.IsControl))
        {
            return false;
        }

        // Ordinal, so "SSH-rsa" is rejected, while a bare "ssh-" passes.
        return KeyTypePrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// The user-data document granting root the given SSH public key, JSON-escaped into the YAML.
    /// </summary>
    /// <remarks>
    /// `System.Text.Json` produces escapes that YAML's double-quoted scalars accept, so one encoder
    /// does both jobs.
    /// </remarks>
    public static string AuthorizeRootKey(string key)
    {
        // No validation happens here; the key is expected to have passed IsValidKey already.
        return ConfigPrefix + JsonSerializer.Serialize(key) + ConfigSuffix;
    }
}
