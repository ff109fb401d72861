/*
 * Builds version text from the fixed Canonical value plus an optional release label. The label is
 * read once from an assembly metadata entry and reduced to at most 16 lowercase ASCII letters and
 * digits, or empty. An empty label leaves the version bare.
 */
using System.Reflection;

namespace Alvavan.UI.Services;

public static class AppVersion
{
    public const string Canonical = "3.5";

    public static string Display =>
        "v" + DisplayPlain;

    public static string DisplayPlain => WithLabel(Canonical, Label);

    /// <summary>
    /// WithLabel("3.5", "beta") gives "3.5 beta", and Display gives "v3.5 beta". An empty label
    /// gives "3.5".
    /// </summary>
    public static string WithLabel(string version, string label) =>
        label.Length == 0 ? version : $"{version} {label}";

    public static string NormalizeLabel(string? raw)
    {
        var value = (raw ?? "").Trim().ToLowerInvariant();
        // " RC1 " becomes "rc1". "rc-1" or a 17-character value becomes "".
        if (value.Length == 0 || value.Length > 16)
        {
            return "";
        }
        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c))
            {
                return "";
            }
        }
        return value;
    }

    private static string? ReadLabelMarker()
    {
        try
        {
            return Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "AlvavanReleaseLabel")?.Value;
        }
        catch
        {
            // Any failure reading the attributes counts as no label.
            return null;
        }
    }

    /// <summary>
    /// Read and normalized once, on first use of the class.
    /// </summary>
    public static string Label { get; } = NormalizeLabel(ReadLabelMarker());
}
