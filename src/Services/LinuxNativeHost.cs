namespace Alvavan.UI.Services;

/// <summary>
/// The file-system reads and writes <c>RepairPerBrowser</c> / <c>Inspect</c> need, as an
/// interface so the rules can be tested against a temp directory without the real disk.
/// </summary>
public interface ILinuxHostFs
{
    bool FileExists(string path);
    bool DirectoryExists(string path);
    string? ReadFileText(string path);
    bool WriteFileAtomic(string path, string content);
    void DeleteFile(string path);
    bool ProgramOnPath(string name);

    /// <summary>
    /// By default every PATH entry counts. RealLinuxHostFs supplies its own version that skips snap
    /// bin directories.
    /// </summary>
    public bool ProgramOnPathOutsideSnap(string name) => ProgramOnPath(name);

    /// <summary>
    /// Defaults to false, so a test file system treats any existing profile directory as present.
    /// RealLinuxHostFs returns true.
    /// </summary>
    public bool ChecksProfileMarkers => false;
}

/// <summary>
/// A browser's native-messaging locations on Linux: profile directories, manifest
/// directories, allowed values and program names.
/// </summary>
public sealed record LinuxBrowserTarget(
    string Browser,
    BrowserKind Kind,
    IReadOnlyList<string> ProfileDirs,
    string UserManifestDir,
    IReadOnlyList<string> SystemManifestDirs,
    IReadOnlyList<string> AllowedValues,
    IReadOnlyList<string> Programs);

/// <summary>Pure Linux native-messaging host registration.</summary>
/// <remarks>
/// Every function is deterministic given an env lookup and a <see cref="ILinuxHostFs"/>. Tests
/// drive a temp directory; production wraps <c>System.IO</c>.
/// </remarks>
public static class LinuxNativeHost
{
    /// <summary>Every browser the matrix reads, in order, for an env lookup.</summary>
    public static IReadOnlyList<LinuxBrowserTarget> Targets(
        NativeMessagingConfig cfg, bool includeDev, Func<string, string?> env)
    {
        // Inside a snap the environment describes the confined runtime; map it to the host's
        // HOME/XDG so every path below describes the host. A no-op outside snap.
        env = LinuxSnap.HostView(env);
        // A missing HOME becomes "/", which trims to "", so paths start at the root, e.g.
        // "/.config" and "/.mozilla/firefox".
        var home = (env("HOME") ?? "/").TrimEnd('/');
        var config = env("XDG_CONFIG_HOME");
        if (string.IsNullOrEmpty(config) || !config.StartsWith('/')) config = home + "/.config";
        config = config.TrimEnd('/');

        var chrome = cfg.ChromeOrigins(includeDev);

        // Chromium-family browsers: one profile root under the config home, and the user
        // manifests in its NativeMessagingHosts directory.
        LinuxBrowserTarget Chromium(string name, string configDir, string[] programs, string[] system) =>
            new(name, BrowserKind.Chromium, new[] { $"{config}/{configDir}" },
                $"{config}/{configDir}/NativeMessagingHosts", system, chrome, programs);

        // This order is the order of Inspect's checks and of RepairPerBrowser's results.
        return new[]
        {
            Chromium("Chrome", "google-chrome",
                new[] { "google-chrome", "google-chrome-stable" },
                new[] { "/etc/opt/chrome/native-messaging-hosts" }),
            Chromium("Chromium", "chromium",
                new[] { "chromium", "chromium-browser" },
                new[] { "/etc/chromium/native-messaging-hosts" }),
            Chromium("Brave", "BraveSoftware/Brave-Browser",
                new[] { "brave-browser", "brave" }, System.Array.Empty<string>()),
            Chromium("Vivaldi", "vivaldi",
                new[] { "vivaldi", "vivaldi-stable" }, System.Array.Empty<string>()),
            // Edge takes its own origins.
            new("Edge", BrowserKind.Chromium,
                new[] { $"{config}/microsoft-edge" }, $"{config}/microsoft-edge/NativeMessagingHosts",
                new[] { "/etc/opt/edge/native-messaging-hosts" },
                cfg.EdgeOrigins(includeDev), new[] { "microsoft-edge", "microsoft-edge-stable" }),
            // Both the regular and the snap profile root count.
            new("Firefox", BrowserKind.Firefox,
                new[] { $"{home}/.mozilla/firefox", $"{home}/snap/firefox/common/.mozilla/firefox" },
                $"{home}/.mozilla/native-messaging-hosts",
                new[] { "/usr/lib/mozilla/native-messaging-hosts", "/usr/lib64/mozilla/native-messaging-hosts" },
                cfg.FirefoxAllowedExtensions(includeDev), new[] { "firefox" }),
            // No system directory.
            new("LibreWolf", BrowserKind.Firefox,
                new[] { $"{home}/.librewolf" }, $"{home}/.librewolf/native-messaging-hosts",
                System.Array.Empty<string>(), cfg.FirefoxAllowedExtensions(includeDev),
                new[] { "librewolf" }),
        };
    }

    public static string ManifestFileName(NativeMessagingConfig cfg) => cfg.HostName + ".json";

    /// <summary>
    /// Whether a browser is "present" for the registration matrix: one of its profile
    /// directories holds the browser's marker file, or one of its programs is on <c>PATH</c>.
    /// For Chromium-family browsers the host's snap bin directory does not count.
    /// </summary>
    public static bool IsPresent(LinuxBrowserTarget t, ILinuxHostFs fs)
    {
        // The method group is chosen by kind, so a Firefox-family program in a snap bin directory
        // still counts.
        return t.ProfileDirs.Any(d => IsRealProfileDir(d, t.Kind, fs))
            || t.Programs.Any(t.Kind == BrowserKind.Chromium
                ? fs.ProgramOnPathOutsideSnap
                : fs.ProgramOnPath);
    }

    /// <summary>
    /// Whether a profile directory exists and, when the file system checks markers, holds the
    /// browser's marker file directly under it — <c>Local State</c> for Chromium,
    /// <c>profiles.ini</c> for Firefox.
    /// </summary>
    private static bool IsRealProfileDir(string dir, BrowserKind kind, ILinuxHostFs fs)
    {
        if (!fs.DirectoryExists(dir)) return false;
        // Without marker checks, the directory alone counts.
        if (!fs.ChecksProfileMarkers) return true;
        var marker = kind == BrowserKind.Chromium ? "Local State" : "profiles.ini";
        return fs.FileExists(dir.TrimEnd('/') + "/" + marker);
    }

    /// <summary>True only when the manifest is exactly what an install would write.</summary>
    public static bool ManifestIsValid(NativeMessagingConfig cfg, LinuxBrowserTarget t,
        string hostExePath, string json)
    {
        var manifest = NativeHostSelfHeal.TryParseManifest(json);
        if (manifest is null) return false;
        var (name, type, path, origins, extensions) = manifest.Value;

        // Firefox-family browsers read the extension list and Chromium-family ones the origin
        // list. Any entry in the other list makes the manifest differ from what an install writes.
        var wanted = t.Kind == BrowserKind.Firefox ? extensions : origins;
        var hasForeign = (t.Kind == BrowserKind.Firefox ? origins : extensions).Length > 0;

        // An ordinal comparison, so a path differing only in case or a trailing slash makes the
        // manifest invalid.
        return name == cfg.HostName
            && type == "stdio"
            && !hasForeign
            && string.Equals(path, hostExePath, StringComparison.Ordinal)
            // Exact set and order.
            && wanted.SequenceEqual(t.AllowedValues, StringComparer.Ordinal);
    }

    public static bool IsRegistered(NativeMessagingConfig cfg, LinuxBrowserTarget t,
        string hostExePath, ILinuxHostFs fs)
    {
        var file = ManifestFileName(cfg);
        // A valid manifest in the user directory or in any of the system directories counts.
        return new[] { t.UserManifestDir }.Concat(t.SystemManifestDirs)
            .Select(dir => dir + "/" + file)
            .Any(p => fs.FileExists(p) && ManifestIsValid(cfg, t, hostExePath, fs.ReadFileText(p)!));
    }

    /// <summary>
    /// Evaluate the registration state (host program / browsers / portal permission) on
    /// Linux without mutating anything.
    /// </summary>
    public static RegistrationInspection Inspect(NativeMessagingConfig cfg, string hostExePath,
        bool includeDev, Func<string, string?> env, ILinuxHostFs fs,
        ILinuxPortalStore? portal = null)
    {
        if (string.IsNullOrWhiteSpace(hostExePath) || !LinuxSnap.HostExists(hostExePath, env, fs.FileExists))
            return RegistrationInspection.RepairNeeded;

        // Built once — the same list the repair reads.
        var present = Targets(cfg, includeDev, env).Where(t => IsPresent(t, fs)).ToList();
        // With no browser present there is nothing that could connect, so this reports repair
        // rather than connected.
        if (present.Count == 0) return RegistrationInspection.RepairNeeded;

        if (!present.All(t => IsRegistered(cfg, t, hostExePath, fs)))
            return RegistrationInspection.RepairNeeded;

        // A snap Firefox with a recorded denial for the host cannot connect.
        portal ??= LinuxPortalPermission.Real();
        // The portal store is only asked when some present Firefox is a snap one; otherwise the &&
        // short-circuits.
        var portalBlocked =
            present.Any(t => LinuxPortalPermission.IsSnapFirefox(t, fs))
                && portal.DeniedApps(cfg.HostName).Count > 0;
        return portalBlocked ? RegistrationInspection.RepairNeeded : RegistrationInspection.Connected;
    }

    /// <summary>
    /// Write one user-level manifest per present browser. When the host program is missing,
    /// every present browser reports a safe failure and nothing is written.
    /// </summary>
    public static IReadOnlyList<(string Browser, NativeHostSelfHealResult Result)> RepairPerBrowser(
        NativeMessagingConfig cfg, string hostExePath, bool includeDev,
        Func<string, string?> env, ILinuxHostFs fs, ILinuxPortalStore? portal = null)
    {
        var results = new List<(string, NativeHostSelfHealResult)>();
        // Computed once, so a missing host gives one FailedSafely entry per present browser and no
        // writes. With no browser present the list is empty.
        var hostExists = !string.IsNullOrWhiteSpace(hostExePath)
            && LinuxSnap.HostExists(hostExePath, env, fs.FileExists);
        foreach (var target in Targets(cfg, includeDev, env).Where(t => IsPresent(t, fs)))
        {
            if (!hostExists)
            {
                results.Add((target.Browser, NativeHostSelfHealResult.FailedSafely));
                continue;
            }

            var removedStaleAnswer = false;
            // Denials are forgotten before the manifest check, so a browser whose manifest was
            // already valid still reports ReplacedStaleOccupant when an answer was removed.
            if (LinuxPortalPermission.IsSnapFirefox(target, fs))
            {
                portal ??= LinuxPortalPermission.Real();
                // Forget every recorded denial for the host so the browser asks again.
                foreach (var app in portal.DeniedApps(cfg.HostName))
                    removedStaleAnswer |= portal.ForgetAnswer(cfg.HostName, app);
            }

            if (IsRegistered(cfg, target, hostExePath, fs))
            {
                results.Add((target.Browser, removedStaleAnswer
                    ? NativeHostSelfHealResult.ReplacedStaleOccupant
                    : NativeHostSelfHealResult.Healthy));
                continue;
            }

            // Only the user-level manifest is written. System directories are left as they are,
            // even when they hold an invalid manifest.
            var path = target.UserManifestDir + "/" + ManifestFileName(cfg);
            // Checked before the write, so a replacement can be told from a fresh file.
            var hadOccupant = fs.FileExists(path);
            var json = NativeHostSelfHeal.BuildManifest(cfg.HostName, hostExePath,
                target.AllowedValues, target.Kind);
            // A failed write reports FailedSafely whether or not an older file was there.
            results.Add((target.Browser, !fs.WriteFileAtomic(path, json)
                ? NativeHostSelfHealResult.FailedSafely
                : hadOccupant
                    ? NativeHostSelfHealResult.ReplacedStaleOccupant
                    : NativeHostSelfHealResult.WrittenFresh));
        }
        return results;
    }

    /// <summary>Remove our manifest from every browser's user directory.</summary>
    public static void Unregister(NativeMessagingConfig cfg, Func<string, string?> env, ILinuxHostFs fs)
    {
        // includeDev only widens the allowed values, which are not read here. The directories are
        // the same either way.
        foreach (var target in Targets(cfg, true, env))
        {
            var path = target.UserManifestDir + "/" + ManifestFileName(cfg);
            if (!fs.FileExists(path)) continue;
            var manifest = NativeHostSelfHeal.TryParseManifest(fs.ReadFileText(path) ?? "");
            // Only a file that parses and names this host is deleted. An unreadable, unparseable
            // or foreign file under the same name stays.
            if (manifest?.name == cfg.HostName) fs.DeleteFile(path);
        }
    }
}

/// <summary>Production <see cref="ILinuxHostFs"/> — no network and no process execution.</summary>
public sealed class RealLinuxHostFs : ILinuxHostFs
{
    public bool FileExists(string path) => File.Exists(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);

    // On the real file system, profile marker files are checked.
    public bool ChecksProfileMarkers => true;

    public string? ReadFileText(string path)
    {
        try { return File.ReadAllText(path); }
        catch (Exception) { return null; }
    }

    // Same-directory temp + replace, so no consumer ever observes a half-written manifest.
    public bool WriteFileAtomic(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory to hold the temp file, so the write fails without
        // touching the disk.
        if (string.IsNullOrEmpty(dir)) return false;
        // The leading dot hides the temp file, and the GUID keeps concurrent writers from sharing
        // one temp name.
        var temp = Path.Combine(dir, "." + Path.GetFileName(path) + ".tmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(temp, content, new System.Text.UTF8Encoding(false));
            // The temp file sits in the target's directory, so the move is a rename within one
            // file system and replaces the target in one step.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            // Cleanup is best effort; a temp file that cannot be deleted stays behind and the
            // write still reports false.
            try { File.Delete(temp); } catch (Exception) { }
            return false;
        }
    }

    public void DeleteFile(string path)
    {
        // Failures are swallowed, so Unregister carries on with the remaining browsers.
        try { File.Delete(path); } catch (Exception) { }
    }

    public bool ProgramOnPath(string name) => FindOnPath(name, skipSnap: false) is not null;

    // Skips only the explicitly named snap bin directories on PATH; other entries are never
    // canonicalized.
    public bool ProgramOnPathOutsideSnap(string name) => FindOnPath(name, skipSnap: true) is not null;

    /// <summary>The first <c>PATH</c> entry holding the program, as a full path; null when none does.</summary>
    internal static string? FindOnPath(string name, bool skipSnap)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // Relative and empty PATH entries never match, so a program is found only through an
        // absolute directory.
        if (string.IsNullOrEmpty(path)) return null;
        return path.Split(':')
            .Where(dir => dir.StartsWith('/') && !(skipSnap && IsSnapBin(dir)))
            .Select(dir => Path.Combine(dir, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The host's snap bin directory, in either spelling (<c>/snap/bin</c> or
    /// <c>/var/lib/snapd/snap/bin</c>). Per-package <c>bin</c> directories below the snap
    /// state root are not matched.
    /// </summary>
    public static bool IsSnapBin(string dir)
    {
        // The trailing slash is trimmed, so "/snap/bin/" matches too.
        var t = dir.TrimEnd('/');
        return t == "/snap/bin" || t == "/var/lib/snapd/snap/bin";
    }
}
