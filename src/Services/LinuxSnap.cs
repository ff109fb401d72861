using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Alvavan.UI.Services;

/// <summary>
/// The snap context this process runs in — its instance name and the user's real $HOME
/// (not the per-snap $HOME).
/// </summary>
public sealed record LinuxSnapContext(string InstanceName, string RealHome)
{
    /// <summary>The snap app that serves as the native-messaging host.</summary>
    public const string NativeHostApp = "native-host";

    /// <summary>The plug that must be connected for browsers to reach the host.</summary>
    public const string BrowserPlug = "browser-native-messaging";

    /// <summary>The launcher snapd generates for the native-host app.</summary>
    public string NativeHostLauncher => "/snap/bin/" + InstanceName + "." + NativeHostApp;

    /// <summary>The remediation line an unconnected snap points at.</summary>
    public string ConnectBrowserPlugCommand => "sudo snap connect " + InstanceName + ":" + BrowserPlug;
}

public static class LinuxSnap
{
    /// <summary>
    /// Snap instance name — [a-z0-9-] with at least one letter, no leading, trailing or
    /// doubled hyphen, plus an optional "_<key>" instance suffix of up to 10 chars.
    /// </summary>
    private static readonly Regex InstanceName = new("^(?=[a-z0-9-]*[a-z])[a-z0-9](?:-?[a-z0-9])*(?:_[a-z0-9]{1,10})?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Detect the snap context from $SNAP, $SNAP_REAL_HOME and the instance name
    /// (SNAP_INSTANCE_NAME, falling back to SNAP_NAME). Null unless $SNAP and
    /// $SNAP_REAL_HOME are clean absolute paths and the name is a valid instance name.
    /// </summary>
    public static LinuxSnapContext? Detect(Func<string, string?> env)
    {
        var snap = env("SNAP");
        var home = env("SNAP_REAL_HOME");
        var instance = env("SNAP_INSTANCE_NAME");
        // An empty SNAP_INSTANCE_NAME is treated like an unset one.
        if (string.IsNullOrEmpty(instance)) instance = env("SNAP_NAME");
        // The 51-character cap is checked before the regex runs, so overlong names never reach it.
        if (!IsAbsoluteClean(snap) || !IsAbsoluteClean(home)
            || string.IsNullOrEmpty(instance) || instance.Length > 51 || !InstanceName.IsMatch(instance))
            return null;
        // Trimming can only empty the path when it was "/" alone or all slashes, which yields no
        // context.
        var realHome = home.TrimEnd('/');
        return realHome.Length == 0 ? null : new LinuxSnapContext(instance, realHome);
    }

    /// <summary>
    /// The environment as seen from the host: inside a snap, HOME is the user's real
    /// home and XDG_CONFIG_HOME is unset so config paths resolve under the real home.
    /// Outside a snap the environment passes through unchanged.
    /// </summary>
    public static Func<string, string?> HostView(Func<string, string?> env)
    {
        var ctx = Detect(env);
        if (ctx is null) return env;
        // Only HOME and XDG_CONFIG_HOME are overridden; every other key still reads the real
        // environment.
        return key => key switch
        {
            "HOME" => ctx.RealHome,
            // null = unset, never "".
            "XDG_CONFIG_HOME" => null,
            _ => env(key),
        };
    }

    /// <summary>
    /// Whether a manifest's resolved host path exists — also true for the snap's own
    /// native-host launcher.
    /// </summary>
    public static bool HostExists(string? path, Func<string, string?> env, Func<string, bool> exists)
    {
        // The launcher check runs only when the path does not exist as a file, because the
        // launcher may not be visible from inside the snap.
        if (exists(path!)) return true;
        var ctx = Detect(env);
        return ctx is not null && path == ctx.NativeHostLauncher;
    }

    /// <summary>
    /// The path a native-messaging manifest points at: inside a snap the snap's
    /// native-host launcher, otherwise the host executable itself.
    /// </summary>
    public static string? ManifestHostPath(string? hostExe, Func<string, string?> env)
        => hostExe is not null ? Detect(env)?.NativeHostLauncher ?? hostExe : null;

    /// <summary>
    /// The executable a self-test runs: for the snap launcher, the host binary inside
    /// $SNAP; any other path passes through.
    /// </summary>
    public static string SelfTestExe(string manifestHostPath, Func<string, string?> env)
    {
        var ctx = Detect(env);
        if (ctx is null || manifestHostPath != ctx.NativeHostLauncher) return manifestHostPath;
        var snap = env("SNAP");
        // If $SNAP fails the path check, the launcher path is returned unchanged rather than a
        // guessed binary path.
        return snap is not null && IsAbsoluteClean(snap) ? snap.TrimEnd('/') + "/alvavan-native-host" : manifestHostPath;
    }

    /// <summary>
    /// Whether the browser-native-messaging plug is currently connected — via snapctl.
    /// Snap-only (needs a snap context and SNAP_COOKIE).
    ///
    /// • exit 0 → connected.
    /// • exit 1 with empty stderr → not connected.
    /// • anything else (exit 1 with an error, other exits, no run) → null: unknown.
    /// </summary>
    public static bool? IsBrowserPlugConnected(Func<string, string?> env,
        Func<string[], (int Exit, string StdErr)?>? snapctl = null)
    {
        // Without SNAP_COOKIE snapctl cannot reach snapd, so the answer is unknown rather than not
        // connected.
        if (Detect(env) is null || string.IsNullOrEmpty(env("SNAP_COOKIE"))) return null;
        snapctl ??= RunSnapctl;
        if (snapctl(["is-connected", LinuxSnapContext.BrowserPlug]) is var (exit, stderr))
            switch (exit)
            {
                case 0: return true;
                // Exit 1 with any error text is left as unknown, since it may be a failure and not
                // a plain "not connected".
                case 1 when string.IsNullOrWhiteSpace(stderr): return false;
            }
        return null;
    }

    /// <summary>snapctl with stdout/stderr split, so "exit 1, no output" can be told
    /// apart from "exit 1 + an error". Drains both streams concurrently; 3 s bound.</summary>
    private static (int Exit, string StdErr)? RunSnapctl(string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo("snapctl")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p == null) return null;
            // Both streams are drained at once, so neither pipe can fill and block snapctl before
            // it exits.
            var stderr = p.StandardError.ReadToEndAsync();
            _ = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(3000))
            {
                try { p.Kill(); } catch (InvalidOperationException) { /* raced — it is exiting */ }
                return null;
            }
            // If stderr is not drained within 1 s, "?" stands in, which is never whitespace, so
            // the result is reported as unknown.
            return (p.ExitCode, stderr.Wait(1000) ? stderr.Result : "?");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    private static bool IsAbsoluteClean(string? path) =>
        !string.IsNullOrEmpty(path) && path.StartsWith('/')
        && path.IndexOfAny(['\n', '\r', '\0']) < 0
        && !path.Split('/').Contains("..");
}
