using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Alvavan.UI.Services;

/// <summary>Opens a web page, in a chosen browser when it can be found.</summary>
public interface IBrowserLauncher
{
    /// <summary>Opens <paramref name="url"/> in <paramref name="preferred"/> and returns the browser
    /// that was asked to show it: the preferred one, or <see cref="TargetBrowser.Default"/> when it
    /// fell back to the desktop's default handler.</summary>
    TargetBrowser Open(string url, TargetBrowser preferred);
}

/// <summary>
/// The system launcher: a named browser is started from its installed executable (App Paths
/// on Windows, <c>PATH</c> on Linux); otherwise the page goes to the desktop's default handler.
/// </summary>
public sealed class BrowserLauncher : IBrowserLauncher
{
    public TargetBrowser Open(string url, TargetBrowser preferred)
    {
        if (preferred != TargetBrowser.Default && ResolveBrowser(preferred) is { } exe)
        {
            try
            {
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
                psi.ArgumentList.Add(url);
                using var started = Process.Start(psi);
                if (started is not null) return preferred;
            }
            catch (Exception)
            {
                // Falls through to the default handler.
            }
        }
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // No handler for the page; nothing else to try.
        }
        return TargetBrowser.Default;
    }

    /// <summary>The installed executable of a browser, or null when it is not found (and always
    /// for <see cref="TargetBrowser.Default"/>).</summary>
    public static string? ResolveBrowser(TargetBrowser browser)
    {
        if (OperatingSystem.IsWindows())
        {
            return browser switch
            {
                TargetBrowser.Chrome => AppPath("chrome.exe"),
                TargetBrowser.Edge => AppPath("msedge.exe"),
                TargetBrowser.Firefox => AppPath("firefox.exe"),
                TargetBrowser.Brave => AppPath("brave.exe"),
                _ => null,
            };
        }
        if (!OperatingSystem.IsLinux() || browser == TargetBrowser.Default) return null;
        // The program names are the ones the native-messaging matrix looks for.
        var target = LinuxNativeHost.Targets(NativeMessagingConfig.Default, false, Environment.GetEnvironmentVariable)
            .FirstOrDefault(t => t.Browser == browser.ToString());
        return target?.Programs.Select(p => RealLinuxHostFs.FindOnPath(p, skipSnap: false)).FirstOrDefault(p => p is not null);
    }

    /// <summary>
    /// An executable registered under App Paths, per-user first, then machine-wide; null when no
    /// entry names a file that still exists.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static string? AppPath(string exe)
    {
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = root.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{exe}");
                // The key's default value holds the executable path; a leftover entry whose file
                // is gone does not count.
                if (key?.GetValue(null) is string path && File.Exists(path))
                    return path;
            }
            catch
            {
                // Registry access failure on one hive doesn't disqualify the other.
            }
        }
        return null;
    }
}
