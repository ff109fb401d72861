using System.Text.RegularExpressions;

namespace Alvavan.UI.Services;

/// <summary>
/// Describes a versioned Linux install from the UI's side. Pure: every path is derived from
/// the root, this never touches the disk.
/// </summary>
public sealed record LinuxInstall(string Root, string RunningVersion, string ActiveVersion)
{
    public string VersionsDir => Root + "/versions";
    public string CurrentLink => Root + "/current";
    public string PreviousLink => Root + "/previous";
    public string VersionDir(string version) => VersionsDir + "/" + version;
}

/// <summary>
/// The two reads <see cref="LinuxInstallLayout.Detect"/> needs, as an interface so the rule can
/// be tested without the real disk.
/// </summary>
public interface ILinuxInstallFs
{
    string? ReadLink(string path);
    bool DirectoryExists(string path);
}

/// <summary>The <c>System.IO</c> implementation.</summary>
public sealed class RealLinuxInstallFs : ILinuxInstallFs
{
    public static readonly RealLinuxInstallFs Instance = new();

    public string? ReadLink(string path)
    {
        try
        {
            return new FileInfo(path).LinkTarget;
        }
        catch
        {
            // LinkTarget is null for a path that is not a link. Any read error is also reported as
            // null, which Detect treats as "no install".
            return null;
        }
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);
}

/// <summary>Pure Linux install-detection and registration helpers for the alvavan UI.</summary>
/// <remarks>
/// Every function is deterministic, given the running binary's path, the links under the
/// install root, and the store root.
/// </remarks>
public static class LinuxInstallLayout
{
    /// <summary>The version-name rule. <c>[0-9]{1,6}(\.[0-9]{1,6}){1,3}</c>.</summary>
    private static readonly Regex VersionName =
        new(@"^[0-9]{1,6}(\.[0-9]{1,6}){1,3}\z", RegexOptions.CultureInvariant);

    public const string VersionsDirName = "versions";
    public const string CurrentLinkName = "current";
    public const string PreviousLinkName = "previous";

    /// <summary>
    /// <b>The</b> version-name rule — 2 to 4 dot-separated numbers, 1 to 6 digits each.
    /// </summary>
    public static bool IsVersionName(string? name) => name is not null && VersionName.IsMatch(name);

    /// <summary>
    /// The default store root, given an environment lookup. Exposed so it can be tested without
    /// setting the process environment. An empty or relative <c>XDG_DATA_HOME</c> counts as unset.
    /// </summary>
    public static string DefaultRoot(Func<string, string?> env)
    {
        var data = env("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(data) || !data.StartsWith('/'))
            data = env("HOME")?.TrimEnd('/') + "/.local/share";
        return data.TrimEnd('/') + "/alvavan/app";
    }

    /// <summary>
    /// Decides whether <paramref name="uiBaseDir"/> is the running binary's <c>ui/</c> directory
    /// inside a valid versioned install root. <c>null</c> means "not a Linux install" — the
    /// development layout.
    /// </summary>
    public static LinuxInstall? Detect(string? uiBaseDir, ILinuxInstallFs fs)
    {
        if (string.IsNullOrEmpty(uiBaseDir) || !uiBaseDir.StartsWith('/')) return null;
        var ui = uiBaseDir.TrimEnd('/');
        // Example: "/opt/alvavan/versions/2.3.0/ui/" trims to ".../ui", so the running version is
        // "2.3.0" and the root is "/opt/alvavan". Any path whose leaf is not "ui" is treated as the
        // development layout.
        if (Leaf(ui) != "ui") return null;

        var version = Parent(ui);
        var runningVersion = Leaf(version);
        if (!IsVersionName(runningVersion)) return null;

        if (Leaf(Parent(version)) != VersionsDirName) return null;
        var root = Parent(Parent(version));
        // A root of "/" itself, as in "/versions/2.3.0/ui", comes back as "" from Parent and is
        // rejected here.
        if (root.Length == 0) return null;

        // The active version comes from the `current` link. After an upgrade it can differ
        // from the version this process was started from.
        var active = LinkedVersion(root, CurrentLinkName, fs);
        // A missing, unreadable or dangling current link makes the whole layout "not an install",
        // even though the running version was found.
        return active is null ? null : new LinuxInstall(root, runningVersion, active);
    }

    /// <summary>
    /// The version a link names, or <c>null</c>. Accepts both a relative
    /// (<c>versions/2.3.0</c>) and an absolute link target.
    /// </summary>
    public static string? LinkedVersion(string root, string linkName, ILinuxInstallFs fs)
    {
        var target = fs.ReadLink($"{root}/{linkName}");
        if (string.IsNullOrEmpty(target)) return null;

        // The relative prefix is tried first. An absolute target starts with '/', so it can only
        // match the second. Any other spelling, such as "../" or "./versions/", gives null.
        foreach (var prefix in new[] { "versions/", root + "/versions/" })
        {
            if (!target.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // "versions/2.3.0/" trims to "2.3.0"; "versions/2.3.0/ui" keeps its slash and fails
            // the version rule.
            var rest = target[prefix.Length..].TrimEnd('/');
            // Exactly one component, and the directory must exist.
            return IsVersionName(rest) && fs.DirectoryExists($"{root}/versions/{rest}") ? rest : null;
        }
        return null;
    }

    /// <summary>
    /// The directory the browser registration should name. On a versioned install this is the
    /// <c>current</c> link's <c>ui/</c>, not the running version's.
    /// </summary>
    /// <remarks>
    /// Naming an absolute versioned path here would keep pointing at an old version after
    /// an upgrade.
    /// </remarks>
    public static string StableUiBaseDir(string uiBaseDir, ILinuxInstallFs fs)
    {
        var install = Detect(uiBaseDir, fs);
        // Ends in "/ui/" with a trailing slash, the same shape as AppContext.BaseDirectory, so
        // callers can append file names either way.
        return install is not null ? install.CurrentLink + "/ui/" : uiBaseDir;
    }

    /// <summary>
    /// Paired with <see cref="StableUiBaseDir"/>: rewrites a path under the running version's
    /// directory to the same path under the stable <c>current</c> link, so a path handed out
    /// does not keep naming the previous version after an upgrade. Paths outside the running
    /// version's directory pass through untouched.
    /// </summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(path))]
    public static string? StablePath(string? path, string uiBaseDir, ILinuxInstallFs fs)
    {
        if (path is null) return null;
        var install = Detect(uiBaseDir, fs);
        if (install is null) return path;
        // Example: running 2.3.0 under "/opt/alvavan" gives "/opt/alvavan/versions/2.3.0/", and
        // "/opt/alvavan/versions/2.3.0/host/x" becomes "/opt/alvavan/current/host/x". The trailing slash
        // keeps a sibling such as "2.3.01" from matching, and the bare version directory passes
        // through unchanged.
        var runningVersionDir = install.VersionDir(install.RunningVersion) + "/";
        return path.StartsWith(runningVersionDir, StringComparison.Ordinal)
            ? install.CurrentLink + "/" + path[runningVersionDir.Length..]
            : path;
    }

    /// <summary>
    /// Production wrapper: this process's <c>AppContext.BaseDirectory</c>, run through the
    /// <c>current</c>-link repointing. On non-Linux this is the base directory unchanged.
    /// </summary>
    public static string UiBaseDirForRegistration()
    {
        return OperatingSystem.IsLinux()
            ? StableUiBaseDir(AppContext.BaseDirectory, RealLinuxInstallFs.Instance)
            : AppContext.BaseDirectory;
    }

    /// <summary>Production wrapper: <c>Detect</c> against the real disk.</summary>
    public static LinuxInstall? DetectRunning() =>
        OperatingSystem.IsLinux()
            ? Detect(AppContext.BaseDirectory, RealLinuxInstallFs.Instance)
            : null;

    private static string Leaf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? path : path[(slash + 1)..];
    }

    private static string Parent(string path)
    {
        var slash = path.LastIndexOf('/');
        // A slash at index 0 gives "" rather than "/", so a top-level path has an empty parent.
        return slash <= 0 ? "" : path[..slash];
    }
}
