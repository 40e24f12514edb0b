namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The root password of a created server.
/// </summary>
/// <remarks>
/// <see cref="ToString" /> masks the value, so printing the record never shows the password.
/// </remarks>
/// <param name="Value">The password itself.</param>
public sealed record HetznerRootPassword(string Value)
{
    /// <summary>
    /// Prints <see cref="Value" /> masked for <see cref="ToString" />.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // The record's ToString calls this, so the password never appears; only null is told
        // apart.
        builder.Append("Value = ").Append(Value is null ? "null" : "***");
        // True tells ToString that members were written.
        return true;
    }
}
