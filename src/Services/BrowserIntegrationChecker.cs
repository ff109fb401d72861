using System.Runtime.Versioning;
using Microsoft.Win32;
using Alvavan.UI.Models;

namespace Alvavan.UI.Services;

/// <summary>The Settings browser check.</summary>
public interface IBrowserIntegrationChecker
{
    /// <summary>Reads the registration and asks whether the extension's host answers. The signals
    /// passed in are the starting point; each is replaced by what the check observes.</summary>
    Task<BrowserIntegrationReport> CheckAsync(BrowserIntegrationSignals signals);
}

/// <summary>The registration as found: one row per browser, whether the host executable is
/// there, and the first extension id a manifest allows.</summary>
public sealed record RegistrationSnapshot(
    IReadOnlyList<BrowserRegistrationStatus> Browsers,
    bool ExeExists,
    string? ExtensionId);

/// <summary>
/// Reads the native-messaging registration on disk (and in the registry on Windows), asks the
/// daemon whether the extension's native host has answered it, and turns those signals into one
/// verdict with its fix. Per-user registration is reported as HKCU and machine-wide as HKLM; on
/// Linux those are the user's manifest folders and the system ones under /etc and /usr/lib.
/// </summary>
public sealed partial class BrowserIntegrationChecker
{
    /// <summary>
    /// The verdict for a set of signals, first match wins: a host that answered the daemon is
    /// healthy; no daemon, no verdict on the host; then nothing registered, a manifest naming a
    /// host that is not there, a manifest that lets no extension in, a per-user-only registration
    /// the browser never used (user-level hosts can be turned off by policy, so the fix is the
    /// machine-wide one), and last a registration that is complete yet unanswered.
    /// </summary>
    public static BrowserIntegrationResult Diagnose(BrowserIntegrationSignals s)
    {
        if (s.DaemonConnected && s.SelfTestPassed)
            return Result(BrowserIntegrationHealth.Healthy, RecommendedFix.None, false,
                "The extension's native host answers the daemon.");
        if (!s.DaemonConnected)
            return Result(BrowserIntegrationHealth.DaemonIssue, RecommendedFix.None, false,
                "The download engine does not answer, so the extension has nothing to talk to.");
        if (!s.HkcuPresent && !s.HklmPresent)
            return Result(BrowserIntegrationHealth.RegistrationMissing, RecommendedFix.RegisterForUser, true,
                "No browser has the native host registered.");
        if (!s.ExeExists)
            return Result(BrowserIntegrationHealth.HostExited, RecommendedFix.RegisterForUser, true,
                "The registration names a native host program that is not there.");
        if (!s.ManifestValid)
            return Result(BrowserIntegrationHealth.Forbidden, RecommendedFix.RegisterForUser, true,
                "The registration does not let the extension in.");
        if (s.HkcuPresent && !s.HklmPresent)
            return Result(BrowserIntegrationHealth.HkcuBlocked, RecommendedFix.RegisterMachineWide, true,
                "The per-user registration is in place but the browser never started the host.");
        return Result(BrowserIntegrationHealth.FramingCommunication, RecommendedFix.None, true,
            "The host is registered everywhere but has not answered.");
    }

    private static BrowserIntegrationResult Result(BrowserIntegrationHealth health, RecommendedFix fix,
        bool restartBrowser, string summary)
        => new() { Health = health, Fix = fix, RestartBrowser = restartBrowser, Summary = summary };

    /// <summary>The report for what was read from disk and what the daemon said.</summary>
    internal static BrowserIntegrationReport BuildReport(BrowserIntegrationSignals signals,
        RegistrationSnapshot disk, bool daemonConnected, bool hostAnswered)
    {
        var rows = disk.Browsers;
        var observed = signals with
        {
            HkcuPresent = rows.Any(r => r.HkcuPresent),
            HklmPresent = rows.Any(r => r.HklmPresent),
            // Every browser that has a registration must have a usable one.
            ManifestValid = rows.Any(r => r.ManifestValid)
                && rows.All(r => r.ManifestValid || (!r.HkcuPresent && !r.HklmPresent)),
            ExeExists = disk.ExeExists,
            SelfTestPassed = hostAnswered,
            DaemonConnected = daemonConnected,
        };
        return new BrowserIntegrationReport
        {
            Browsers = rows,
            Signals = observed,
            Result = Diagnose(observed),
            ExtensionId = disk.ExtensionId,
        };
    }

    /// <summary>Reads the registration for the host that sits beside <paramref name="uiBaseDir"/>.</summary>
    public static RegistrationSnapshot ReadRegistration(string uiBaseDir)
    {
        if (OperatingSystem.IsLinux())
            return ReadLinux(uiBaseDir, Environment.GetEnvironmentVariable, new RealLinuxHostFs());
        if (OperatingSystem.IsWindows())
            return ReadWindows(uiBaseDir);
        // The registration is only looked after on Windows and Linux.
        var rows = NativeHostSelfHeal.DesiredRegistrations(NativeMessagingConfig.Default, false)
            .Select(r => new BrowserRegistrationStatus { Browser = r.BrowserName, Detail = "windows_only" })
            .ToList();
        return new RegistrationSnapshot(rows, false, null);
    }

    /// <summary>
    /// One row per browser present (the same list the repair writes for): HKCU = a manifest in
    /// the user's folder, HKLM = one in a system folder; the user's manifest is the one judged
    /// when both exist.
    /// </summary>
    private static RegistrationSnapshot ReadLinux(string uiBaseDir, Func<string, string?> env, ILinuxHostFs fs)
    {
        var cfg = NativeMessagingConfig.Default;
        // The same host path the repair writes into the manifests.
        uiBaseDir = LinuxInstallLayout.StableUiBaseDir(uiBaseDir, RealLinuxInstallFs.Instance);
        var hostPath = LinuxSnap.ManifestHostPath(NativeHostRegistrar.ResolveHostExe(uiBaseDir, fs.FileExists), env);
        var exeExists = hostPath is not null && LinuxSnap.HostExists(hostPath, env, fs.FileExists);
        var file = LinuxNativeHost.ManifestFileName(cfg);
        var rows = new List<BrowserRegistrationStatus>();
        string? extensionId = null;
        foreach (var t in LinuxNativeHost.Targets(cfg, false, env).Where(t => LinuxNativeHost.IsPresent(t, fs)))
        {
            var user = t.UserManifestDir + "/" + file;
            var system = t.SystemManifestDirs.Select(d => d + "/" + file).FirstOrDefault(fs.FileExists);
            var userPresent = fs.FileExists(user);
            var judged = userPresent ? user : system;
            var json = judged is null ? null : fs.ReadFileText(judged);
            rows.Add(Row(t.Browser, userPresent, system is not null, exeExists, hostPath, cfg, t.Kind, json,
                StringComparison.Ordinal, ref extensionId));
        }
        return new RegistrationSnapshot(rows, exeExists, extensionId);
    }

    [SupportedOSPlatform("windows")]
    private static RegistrationSnapshot ReadWindows(string uiBaseDir)
    {
        var cfg = NativeMessagingConfig.Default;
        var env = new WindowsNativeHostEnvironment();
        var hostExe = NativeHostRegistrar.ResolveHostExe(uiBaseDir, File.Exists);
        var rows = new List<BrowserRegistrationStatus>();
        string? extensionId = null;
        foreach (var reg in NativeHostSelfHeal.DesiredRegistrations(cfg, false))
        {
            var hkcu = env.ReadRegistryDefault(reg.HkcuKeyRoot, cfg.HostName);
            var hklm = ReadMachineDefault(reg.HkcuKeyRoot, cfg.HostName);
            var judged = hkcu ?? hklm;
            var json = judged is not null && env.FileExists(judged) ? env.ReadFileText(judged) : null;
            rows.Add(Row(reg.BrowserName, hkcu is not null, hklm is not null, hostExe is not null, hostExe, cfg,
                reg.Kind, judged is null ? null : json ?? "", StringComparison.OrdinalIgnoreCase, ref extensionId));
        }
        return new RegistrationSnapshot(rows, hostExe is not null, extensionId);
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineDefault(string keyRoot, string hostName)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey($@"{keyRoot}\{hostName}");
            return k?.GetValue(null) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>One browser's row. <paramref name="json"/> is null when nothing is registered and
    /// "" when a registration points at a manifest that cannot be read.</summary>
    private static BrowserRegistrationStatus Row(string browser, bool hkcu, bool hklm, bool exeExists,
        string? hostPath, NativeMessagingConfig cfg, BrowserKind kind, string? json, StringComparison pathComparison,
        ref string? extensionId)
    {
        var allowed = Array.Empty<string>();
        var problem = json is null ? null : ManifestProblem(cfg, kind, hostPath, json, pathComparison, out allowed);
        if (json is not null && problem is null && kind == BrowserKind.Chromium)
            extensionId ??= allowed.Select(o => o.Replace("chrome-extension://", "").TrimEnd('/')).FirstOrDefault();
        var detail = !exeExists ? "host_missing"
            : json is null ? "not_registered"
            : problem is not null ? "manifest_problem:" + problem
            : "ok";
        return new BrowserRegistrationStatus
        {
            Browser = browser,
            HkcuPresent = hkcu,
            HklmPresent = hklm,
            ManifestValid = json is not null && problem is null,
            ExeExists = exeExists,
            Detail = detail,
        };
    }

    /// <summary>
    /// What keeps a manifest from working, or null when it works: it must parse, name this
    /// host, be a stdio host, point at the host program and allow at least one extension.
    /// </summary>
    private static string? ManifestProblem(NativeMessagingConfig cfg, BrowserKind kind, string? hostPath,
        string json, StringComparison pathComparison, out string[] allowed)
    {
        allowed = Array.Empty<string>();
        var manifest = NativeHostSelfHeal.TryParseManifest(json);
        if (manifest is null) return "unreadable";
        var (name, type, path, origins, extensions) = manifest.Value;
        allowed = kind == BrowserKind.Firefox ? extensions : origins;
        if (name != cfg.HostName) return "wrong_name";
        if (type != "stdio") return "wrong_type";
        if (hostPath is null || !string.Equals(path, hostPath, pathComparison)) return "wrong_path";
        return allowed.Length == 0 ? "no_allowed_extension" : null;
    }
}
