namespace Alvavan.UI.Services;

/// <summary>
/// The install-side gate. Distinct from [UpdateChecker] (which only *checks*).
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>Whether this manifest + signature combination can be installed automatically by this build.</summary>
    bool CanAutoInstall(UpdateManifest manifest, SignatureStatus signature);

    /// <summary>The text shown for a manual install: the package download URL, or empty.</summary>
    string ManualInstruction(UpdateManifest manifest);
}

/// <summary>
/// Never installs automatically; it only offers the package URL the user can check
/// against the manifest's sha256 themselves.
/// </summary>
public sealed class ManualUpdateInstaller : IUpdateInstaller
{
    public bool CanAutoInstall(UpdateManifest manifest, SignatureStatus signature)
        => signature == SignatureStatus.Valid && false;

    public string ManualInstruction(UpdateManifest manifest)
        => manifest.PackageUrl.Length > 0 ? manifest.PackageUrl : "";
}
