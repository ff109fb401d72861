using System.Reflection;

namespace Alvavan.UI.Services;

/// <summary>How this copy of the program was installed. The store build is one kind under two names.</summary>
public enum DistributionKind
{
    Direct,
    Store,
    MicrosoftStore = Store,
    Snap,
    Test,
}

/// <summary>
/// Tells which distribution this process belongs to: the build's own marker first (assembly
/// metadata <c>AlvavanDistribution</c>, set with <c>-p:AlvavanDistribution=Test</c>), then the
/// environment: inside a snap it is Snap, under a <c>WindowsApps</c> folder the store package,
/// anything else Direct.
/// </summary>
public static class DistributionDetector
{
    public static DistributionKind Detect()
        => Detect(Environment.GetEnvironmentVariable, AppContext.BaseDirectory, ReadBuildMarker());

    /// <summary>The same rules over a given environment, base directory and build marker.</summary>
    public static DistributionKind Detect(Func<string, string?> env, string baseDir, string? buildMarker)
    {
        // Only a kind's name counts as a marker (any case); an unknown one is ignored.
        var named = Enum.GetNames<DistributionKind>()
            .FirstOrDefault(n => n.Equals(buildMarker?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (named is not null) return Enum.Parse<DistributionKind>(named);
        if (LinuxSnap.Detect(env) is not null) return DistributionKind.Snap;
        // Store packages are installed under WindowsApps, the folder RegistrationTargetPolicy
        // refuses to register.
        return baseDir.Split('/', '\\').Contains("WindowsApps", StringComparer.OrdinalIgnoreCase)
            ? DistributionKind.Store
            : DistributionKind.Direct;
    }

    /// <summary>The build's distribution marker; any failure means none.</summary>
    private static string? ReadBuildMarker()
    {
        try
        {
            return typeof(DistributionDetector).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "AlvavanDistribution")?.Value;
        }
        catch
        {
            return null;
        }
    }
}
