using System.Diagnostics;
using System.Runtime.Versioning;

namespace Alvavan.UI.Services;

/// <summary>How starting an install of a downloaded package ended.</summary>
public enum UpdateLaunchResult
{
    /// <summary>The new version is running (Linux) or its installer is (Windows): this UI exits.</summary>
    Started,
    /// <summary>The package's SHA-256 is not the one it was downloaded against.</summary>
    HashMismatch,
    /// <summary>The package is not one this install can take: wrong type, version, layout or
    /// architecture, or its programs failed their self-check.</summary>
    PackageRejected,
    /// <summary>Anything else went wrong; what was running still runs.</summary>
    Failed,
}

/// <summary>
/// Installs a downloaded, verified package from the update dialog. On a portable Linux install
/// (see <see cref="LinuxInstallLayout"/>) a <c>tar.gz</c> package goes through
/// <see cref="LinuxUpdateApplier.Apply"/>, which stages it, switches the links and hands over to
/// the new UI. On Windows an <c>msi</c> or <c>exe</c> installer is started after its hash is
/// checked again. Anything else is left for the user to install from the folder.
/// </summary>
public sealed class UpdateInstaller
{
    private readonly IPackageVerifier _verifier = new Sha256PackageVerifier();

    /// <summary>Installs run through the Linux applier, which starts the new UI itself.</summary>
    public bool IsLinuxFlow => OperatingSystem.IsLinux();

    /// <summary>Why the last Linux install stopped; None when it went through or none ran.</summary>
    public LinuxUpdateError LastLinuxError { get; private set; }

    /// <summary>The exception type behind the last Linux Io failure, for the log.</summary>
    public string? LastLinuxExceptionType { get; private set; }

    /// <summary>Whether a package of this type can be installed from the app on this machine.</summary>
    public bool CanInstall(string packageType)
    {
        var type = (packageType ?? "").Trim().ToLowerInvariant();
        if (OperatingSystem.IsLinux()) return type == "tar.gz" && LinuxInstallLayout.DetectRunning() is not null;
        return OperatingSystem.IsWindows() && type is "msi" or "exe";
    }

    /// <summary>
    /// Verifies the package at <paramref name="path"/> against <paramref name="sha256"/> and
    /// starts its install. <paramref name="version"/> may carry a leading "v". The installers
    /// pick their own language, so <paramref name="lang"/> is not passed on.
    /// </summary>
    public UpdateLaunchResult Launch(string path, string sha256, string packageType, string lang, string version)
    {
        LastLinuxError = LinuxUpdateError.None;
        LastLinuxExceptionType = null;
        if (!CanInstall(packageType)) return UpdateLaunchResult.PackageRejected;
        var plain = (version ?? "").Trim().TrimStart('v', 'V');
        if (OperatingSystem.IsLinux()) return LaunchLinux(path, sha256, plain);

        try
        {
            if (!_verifier.VerifyChecksum(new UpdateManifest(plain, "", packageType, 0, sha256), File.ReadAllBytes(path)))
                return UpdateLaunchResult.HashMismatch;
            var msi = packageType.Trim().Equals("msi", StringComparison.OrdinalIgnoreCase);
            var psi = new ProcessStartInfo(msi ? "msiexec.exe" : path) { UseShellExecute = true };
            if (msi)
            {
                psi.ArgumentList.Add("/i");
                psi.ArgumentList.Add(path);
            }
            using var process = Process.Start(psi);
            return process is null ? UpdateLaunchResult.Failed : UpdateLaunchResult.Started;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return UpdateLaunchResult.Failed;
        }
    }

    /// <summary>
    /// Applies the package to the running install, with the daemon's auto-start held off
    /// during the switch and this UI's single-instance lock handed over to the new UI.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private UpdateLaunchResult LaunchLinux(string path, string sha256, string version)
    {
        var install = LinuxInstallLayout.DetectRunning();
        if (install is null) return UpdateLaunchResult.PackageRejected;
        var applier = new LinuxUpdateApplier();
        var error = applier.Apply(install, path, sha256, version, LocalEndpoints.RuntimeDir(),
            suspend => DaemonAutoStart.SuspendedForUpdate = suspend, LinuxUiHandoverRegistry.Current);
        LastLinuxError = error;
        LastLinuxExceptionType = applier.LastExceptionType;
        return error switch
        {
            LinuxUpdateError.None => UpdateLaunchResult.Started,
            LinuxUpdateError.HashMismatch => UpdateLaunchResult.HashMismatch,
            LinuxUpdateError.BadVersion or LinuxUpdateError.AlreadyActive or LinuxUpdateError.MissingFile
                or LinuxUpdateError.WrongArchitecture or LinuxUpdateError.SelfCheckFailed => UpdateLaunchResult.PackageRejected,
            _ => UpdateLaunchResult.Failed,
        };
    }
}
