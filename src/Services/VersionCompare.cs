using System.Globalization;

namespace Alvavan.UI.Services;

/// <summary>
/// Orders release versions: dot-separated numbers with an optional leading "v" and an optional
/// "-label" pre-release part ("3.6", "v3.6.1", "3.7.0-beta.2").
/// </summary>
public static class VersionCompare
{
    /// <summary>
    /// True only when <paramref name="candidate"/> is strictly newer than <paramref name="current"/>.
    /// Missing numbers count as 0, so "3.5" and "3.5.0" are the same version. A release is newer
    /// than its own pre-releases. A version that cannot be read is never newer.
    /// </summary>
    public static bool IsNewer(string? candidate, string? current) =>
        TryParse(candidate, out var a, out var aPre) && TryParse(current, out var b, out var bPre)
        && Compare(a, aPre, b, bPre) > 0;

    /// <summary>Whether the text is a version this class can order.</summary>
    internal static bool IsValid(string? version) => TryParse(version, out _, out _);

    private static int Compare(long[] a, string[] aPre, long[] b, string[] bPre)
    {
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var diff = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (diff != 0) return diff;
        }
        // The same numbers: no label beats any label.
        if (aPre.Length == 0 || bPre.Length == 0) return bPre.Length.CompareTo(aPre.Length);
        for (var i = 0; i < Math.Min(aPre.Length, bPre.Length); i++)
        {
            var aNum = long.TryParse(aPre[i], NumberStyles.None, CultureInfo.InvariantCulture, out var x);
            var bNum = long.TryParse(bPre[i], NumberStyles.None, CultureInfo.InvariantCulture, out var y);
            // Numeric parts compare as numbers ("beta.10" after "beta.9") and sort before words.
            var diff = aNum && bNum ? x.CompareTo(y)
                : aNum != bNum ? (aNum ? -1 : 1)
                : string.CompareOrdinal(aPre[i], bPre[i]);
            if (diff != 0) return Math.Sign(diff);
        }
        return aPre.Length.CompareTo(bPre.Length);
    }

    private static bool TryParse(string? text, out long[] numbers, out string[] label)
    {
        numbers = [];
        label = [];
        var value = (text ?? "").Trim();
        if (value.StartsWith('v') || value.StartsWith('V')) value = value[1..];
        var dash = value.IndexOf('-');
        if (dash >= 0)
        {
            label = value[(dash + 1)..].Split('.');
            value = value[..dash];
            if (label.Any(p => p.Length == 0 || !p.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))) return false;
        }
        var parts = value.Split('.');
        if (parts.Length > 4) return false;
        var parsed = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Digits only: no signs, spaces or exponents, and at most nine of them.
            if (parts[i].Length is 0 or > 9 || !parts[i].All(char.IsAsciiDigit)) return false;
            parsed[i] = long.Parse(parts[i], CultureInfo.InvariantCulture);
        }
        numbers = parsed;
        return true;
    }
}
