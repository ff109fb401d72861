namespace Alvavan.UI.Services;

/// <summary>
/// The licence state surface: a state plus feature flags. There is no paywall; every
/// feature is enabled.
/// </summary>
public interface ILicenseStateProvider
{
    LicenseState State { get; }
    FeatureFlags Flags { get; }
}

public sealed class FreeLicenseStateProvider : ILicenseStateProvider
{
    /// <summary>There is no paid tier, so this provider reports Free unconditionally.</summary>
    public LicenseState State => LicenseState.Free;
    public FeatureFlags Flags => FeatureFlags.AllEnabled;
}

public sealed class FeatureFlags
{
    /// <summary>
    /// Every FreeLicenseStateProvider hands out this one shared instance.
    /// </summary>
    public static FeatureFlags AllEnabled { get; } = new();
    /// <summary>
    /// The name is ignored, so unknown feature names are reported as enabled too.
    /// </summary>
    public bool IsFeatureEnabled(string featureName) => true;
}

/// <summary>The licence state the update gate reads.</summary>
public enum LicenseState
{
    Free,
}
