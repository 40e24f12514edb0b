using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;

/// <summary>
/// The rules Hetzner checks a name against.
/// </summary>
public static class HetznerNames
{
    /// <summary>The character that separates the labels of a hostname.</summary>
    private const char LabelSeparator = '.';

    /// <summary>The character a label may neither start nor end with.</summary>
    private const char Hyphen = '-';

    /// <summary>The longest whole name a DNS hostname may be.</summary>
    public const int MaxLength = 253;

    /// <summary>The longest single label a DNS hostname may contain.</summary>
    public const int MaxLabelLength = 63;

    /// <summary>
    /// Whether the name is a valid RFC 1123 subdomain: dot-separated,
    /// lowercase alphanumeric, hyphens not at either end of a label, no
    /// longer than the names allow in all.
    /// </summary>
    public static bool IsValid(string name)
    {
        // The length check runs before the split. Split keeps empty pieces, so "a..b", ".a" or
        // "a." yield an empty label and fail.
        return !string.IsNullOrEmpty(name)
            && name.Length <= MaxLength
            && name.Split(LabelSeparator).All(IsValidLabel);
    }

    /// <summary>
    /// Whether one dot-free label is valid: present, short enough,
    /// alphanumeric, and without a hyphen at either end.
    /// </summary>
    private static bool IsValidLabel(string label)
    {
        // Only lowercase ASCII letters, digits and hyphens pass: "A", "_" and accented letters
        // fail. An all-digit label such as "123" passes.
        return label.Length is > 0 and <= MaxLabelLength
            && label[0] != Hyphen
            && label[^1] != Hyphen
            && label.All(static character => character >= 'a' && character <= 'z'
                || character >= '0' && character <= '9'
                || character == Hyphen);
    }
}
