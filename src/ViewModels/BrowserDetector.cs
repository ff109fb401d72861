using System.Runtime.Versioning;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// Which browsers are present on this machine.
/// </summary>
public readonly record struct DetectedBrowsers(bool Chrome, bool Edge, bool Firefox)
{
    public bool Any => Chrome || Edge || Firefox;
}

/// <summary>
/// Pure browser-presence logic, separated from the UI. The per-host key
/// layout lives in <see cref="NativeMessagingConfig"/>.
/// </summary>
public static class BrowserDetector
{
    /// <summary>
    /// Detect the browsers present on this machine, per platform. On Linux the
    /// question is "is this browser's native-messaging directory to be found".
    /// </summary>
    public static DetectedBrowsers Detect()
    {
        // Real environment and filesystem are passed in here so DetectLinux itself can run against
        // substitutes.
        if (OperatingSystem.IsLinux())
            return DetectLinux(NativeMessagingConfig.Default, Environment.GetEnvironmentVariable, new RealLinuxHostFs());

        // Any other platform reports no browsers, so Any is false.
        if (!OperatingSystem.IsWindows())
            return new DetectedBrowsers(false, false, false);

        return new DetectedBrowsers(
            AppPathExists("chrome.exe"),
            AppPathExists("msedge.exe"),
            AppPathExists("firefox.exe"));
    }

    /// <summary>
    /// Derive per-family detection from the native-messaging targets that
    /// exist. Chromium-family browsers count toward the chrome row and
    /// LibreWolf toward the firefox row: a machine with Brave and no Chrome
    /// should satisfy the chrome row.
    /// </summary>
    public static DetectedBrowsers DetectLinux(
        NativeMessagingConfig cfg,
        Func<string, string?> env,
        ILinuxHostFs fs)
    {
        // The set collapses duplicates, so a browser found through several targets counts once.
        var present = LinuxNativeHost.Targets(cfg, includeDev: false, env)
            .Where(t => LinuxNativeHost.IsPresent(t, fs))
            .Select(t => t.Browser)
            .ToHashSet();
        // Any one member of a family satisfies its row.
        return new DetectedBrowsers(
            Chrome:  present.Overlaps(["Chrome", "Chromium", "Brave", "Vivaldi"]),
            Edge:    present.Contains("Edge"),
            Firefox: present.Overlaps(["Firefox", "LibreWolf"]));
    }

    [SupportedOSPlatform("windows")]
    private static bool AppPathExists(string exe) => BrowserLauncher.AppPath(exe) is not null;
}
