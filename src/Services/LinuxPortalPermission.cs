using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Alvavan.UI.Services;

/// <summary>
/// The xdg-desktop-portal permission store (table "webextensions") — where the portal
/// remembers per-app answers. Every failure path degrades to "nothing stored", never a
/// false claim. Pure parsing stays unit-testable.
/// </summary>
public static class LinuxPortalPermission
{
    public const string Table = "webextensions";
    private const string Dest = "org.freedesktop.impl.portal.PermissionStore";
    private const string Path = "/org/freedesktop/impl/portal/PermissionStore";
    private const string Iface = "org.freedesktop.impl.portal.PermissionStore";

    /// <summary>
    /// Lookup output ("({'snap.firefox': ['no', '']},)") -> app id -> permission values.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> ParseLookup(string? output)
    {
        var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(output)) return map;
        // Values are matched as single-quoted strings; an app id containing a quote or a list
        // containing ']' is not recognised and is left out.
        foreach (Match m in Regex.Matches(output, @"'([^']+)':\s*\[([^\]]*)\]"))
        {
            var values = Regex.Matches(m.Groups[2].Value, @"'([^']*)'")
                .Select(v => v.Groups[1].Value).ToArray();
            // A repeated app id keeps its last list of values.
            map[m.Groups[1].Value] = values;
        }
        return map;
    }

    /// <summary>App ids whose stored answer is "no".</summary>
    public static IReadOnlyList<string> DeniedIn(IReadOnlyDictionary<string, string[]> lookup) =>
        lookup.Where(kv => kv.Value.Length > 0 && kv.Value[0] == "no")
              .Select(kv => kv.Key)
              .OrderBy(a => a, StringComparer.Ordinal)
              .ToArray();

    /// <summary>gdbus args for a portal call — kept pure so the argument shape is tested.</summary>
    public static string[] GdbusArgs(string method, params string[] args) =>
        new[] { "call", "--session", "--dest", Dest, "--object-path", Path,
                "--method", Iface + "." + method }
        .Concat(args).ToArray();

    /// <summary>
    /// Off Linux the no-op store is returned, so callers never spawn gdbus there.
    /// </summary>
    public static ILinuxPortalStore Real() =>
        OperatingSystem.IsLinux() ? new Store(RunGdbus) : None.Instance;

    /// <summary>Run gdbus; null = not found / timed out (every caller treats that as
    /// "nothing stored").</summary>
    private static (int Exit, string StdOut)? RunGdbus(string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("gdbus")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Both pipes are drained while waiting, so a full pipe cannot block the child and a
            // hung gdbus is killed at the timeout.
            var stdout = p.StandardOutput.ReadToEndAsync(); // ends at EOF even on nonzero exit
            _ = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(5000))
            {
                try { p.Kill(); } catch (Exception) { /* raced the exit */ }
                return null;
            }
            return (p.ExitCode, stdout.Result);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A Firefox target whose profiles live in an existing snap profile directory.</summary>
    public static bool IsSnapFirefox(LinuxBrowserTarget t, ILinuxHostFs fs) =>
        t.Kind == BrowserKind.Firefox
        && t.ProfileDirs.Any(d => d.Contains("/snap/firefox/", StringComparison.Ordinal) && fs.DirectoryExists(d));

    public sealed class Store : ILinuxPortalStore
    {
        private readonly Func<string[], (int Exit, string StdOut)?> _run;
        public Store(Func<string[], (int Exit, string StdOut)?> run) => _run = run;

        public IReadOnlyList<string> DeniedApps(string hostName)
        {
            var r = _run(GdbusArgs("Lookup", Table, hostName));
            // A missing result or a nonzero exit, such as an unknown host entry, both read as
            // nothing stored.
            if (r is not var (exit, stdout) || exit != 0) return Array.Empty<string>();
            return DeniedIn(ParseLookup(stdout));
        }

        public bool ForgetAnswer(string hostName, string app) =>
            _run(GdbusArgs("DeletePermission", Table, hostName, app)) is (0, _);
    }

    public sealed class None : ILinuxPortalStore
    {
        public static readonly None Instance = new();
        public IReadOnlyList<string> DeniedApps(string hostName) => Array.Empty<string>();
        public bool ForgetAnswer(string hostName, string app) => false;
    }
}

/// <summary>The desktop portal's stored answers for a native-messaging host.</summary>
public interface ILinuxPortalStore
{
    /// <summary>Apps whose access the user denied.</summary>
    IReadOnlyList<string> DeniedApps(string hostName);
    /// <summary>Drops the stored answer so the portal asks again; false when nothing was dropped.</summary>
    bool ForgetAnswer(string hostName, string app);
}
