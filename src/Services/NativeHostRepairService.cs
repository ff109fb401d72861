using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Alvavan.UI.Services;

/// <summary>Result of a manual browser-integration repair attempt — the (outcome, detail) pair callers used to destructure.</summary>
public readonly record struct RepairReport(RepairOutcome Outcome, NativeHostSelfHealResult Detail);

/// <summary>One browser's final state from the per-browser repair — a (browser, state) pair.</summary>
public readonly record struct BrowserRepairStatus(string Browser, BrowserRepairState State);

/// <summary>
/// Repair, per-browser repair, unregister and Linux inspection of the native-messaging host,
/// behind a single OS boundary. On Linux the work goes through <see cref="LinuxNativeHost"/> and
/// <see cref="LinuxSnap"/>; on Windows through <see cref="NativeHostSelfHeal"/> with the real
/// Windows environment. A failed write counts as a failed attempt, never an exception.
/// </summary>
public static class NativeHostRepairService
{
    private static bool RunningOnLinux => OperatingSystem.IsLinux();

    /// <summary>The release gate every native repair/unregister goes through: only the <see cref="DistributionKind.MicrosoftStore"/>
    /// distribution keeps native-messaging off; every other kind may register.</summary>
    public static bool IsAvailable(DistributionKind distribution)
        => NativeHostSelfHeal.ShouldRun(distribution);

    /// <summary>Runs the same repair the self-heal uses, reported as repaired, failed, unavailable or
    /// permission missing. On Linux the per-browser results of <see cref="RepairPerBrowserLinux"/> are
    /// aggregated; on hosts that are neither Linux nor Windows it reports Failed.</summary>
    public static RepairReport Repair(
        DistributionKind distribution,
        string uiBaseDir,
        INativeHostEnvironment? env = null,
        NativeMessagingConfig? config = null,
        string? tempRoot = null)
    {
        if (!IsAvailable(distribution))
            return new RepairReport(RepairOutcome.Unavailable, NativeHostSelfHealResult.FailedSafely);

        // Only the real environment takes the Linux path. An injected env always goes through the
        // Windows-style repair below, whatever the OS. The plug check short-circuits only on
        // false; null continues to the repair.
        if (env is null && RunningOnLinux)
        {
            // A denied snap browser plug reports PermissionMissing, not Unavailable.
            if (LinuxSnap.IsBrowserPlugConnected(Environment.GetEnvironmentVariable, null) == false)
                return new RepairReport(RepairOutcome.PermissionMissing, NativeHostSelfHealResult.FailedSafely);
            var linuxResults = RepairPerBrowserLinux(distribution, uiBaseDir, config, tempRoot, out var linuxRejected);
            // A rejected target and an empty table both report Failed, so an empty browser list
            // never reads as success.
            if (linuxRejected || linuxResults.Count == 0)
                return new RepairReport(RepairOutcome.Failed, NativeHostSelfHealResult.FailedSafely);
            // Any FailedSafely row wins; otherwise any non-Healthy row, UnsupportedPolicy
            // included, counts as Repaired. Example: Healthy, Repaired, UnsupportedPolicy gives
            // Repaired. All Healthy keeps Healthy as the detail while the outcome is still
            // Repaired.
            var linuxAggregate = linuxResults.Any(r => r.Result == NativeHostSelfHealResult.FailedSafely) ? NativeHostSelfHealResult.FailedSafely
                               : linuxResults.Any(r => r.Result != NativeHostSelfHealResult.Healthy) ? NativeHostSelfHealResult.Repaired
                               : NativeHostSelfHealResult.Healthy;
            return new RepairReport(
                linuxAggregate == NativeHostSelfHealResult.FailedSafely ? RepairOutcome.Failed : RepairOutcome.Succeeded,
                linuxAggregate);
        }
        // Without an injected env, hosts that are neither Linux nor Windows are reported as
        // Failed.
        if (env is null && !OperatingSystem.IsWindows())
            return new RepairReport(RepairOutcome.Failed, NativeHostSelfHealResult.FailedSafely);

        var cfg = config ?? NativeMessagingConfig.Default;
        var e = env ?? CreateWindowsEnv();
        var isTest = distribution == DistributionKind.Test;
        var hostExe = NativeHostRegistrar.ResolveHostExe(uiBaseDir, e.FileExists);
        // Any non-null validation result blocks the repair. Its content is not reported, only
        // Failed.
        if (RegistrationTargetPolicy.ValidateForRepair(cfg, hostExe, distribution, e.FileExists, tempRoot) is not null)
            return new RepairReport(RepairOutcome.Failed, NativeHostSelfHealResult.FailedSafely);
        var result = NativeHostSelfHeal.Repair(cfg, hostExe, isTest, e);
        return new RepairReport(
            result == NativeHostSelfHealResult.FailedSafely ? RepairOutcome.Failed : RepairOutcome.Succeeded,
            result);
    }

    /// <summary>Per-browser repair table. On Linux, <see cref="RepairPerBrowserLinux"/> is the body;
    /// on Windows the seam runs <see cref="NativeHostSelfHeal.RepairPerBrowser"/> and maps its per-browser
    /// results to ready/repaired/unavailable; when unavailable or blocked it reports exactly three
    /// <see cref="BrowserRepairState.Unavailable"/> rows.</summary>
    public static IReadOnlyList<BrowserRepairStatus> RepairPerBrowser(
        DistributionKind distribution,
        string uiBaseDir,
        INativeHostEnvironment? env = null,
        NativeMessagingConfig? config = null,
        string? tempRoot = null)
    {
        var cfg = config ?? NativeMessagingConfig.Default;
        // Passes config rather than cfg; RepairPerBrowserLinux applies the same default. The
        // rejected flag is discarded, so a blocked Linux repair returns an empty table, not the
        // three Unavailable rows.
        if (env is null && RunningOnLinux && IsAvailable(distribution))
        {
            var linux = RepairPerBrowserLinux(distribution, uiBaseDir, config, tempRoot, out _);
            return linux.Select(r => new BrowserRepairStatus(r.Browser, ToState(r.Result))).ToArray();
        }

        // Fixed row set, in this order, for the unavailable and blocked cases.
        var notAvailable = new[] { "Chrome", "Edge", "Firefox" };
        if (!IsAvailable(distribution) || (env is null && !OperatingSystem.IsWindows()))
        {
            return notAvailable.Select(
                b => new BrowserRepairStatus(b, BrowserRepairState.Unavailable)).ToArray();
        }

        var e = env ?? CreateWindowsEnv();
        var isTest = distribution == DistributionKind.Test;
        var hostExe = NativeHostRegistrar.ResolveHostExe(uiBaseDir, e.FileExists);
        if (RegistrationTargetPolicy.ValidateForRepair(cfg, hostExe, distribution, e.FileExists, tempRoot) is not null)
        {
            return notAvailable.Select(
                b => new BrowserRepairStatus(b, BrowserRepairState.Unavailable)).ToArray();
        }
        var rows = NativeHostSelfHeal.RepairPerBrowser(cfg, hostExe, isTest, e);
        // Same mapping as ToState. Change both together so Windows and Linux rows agree.
        return rows.Select(r => new BrowserRepairStatus(r.BrowserName, r.Result switch
        {
            NativeHostSelfHealResult.Healthy => BrowserRepairState.Ready,
            NativeHostSelfHealResult.UnsupportedPolicy => BrowserRepairState.Unavailable,
            NativeHostSelfHealResult.FailedSafely => BrowserRepairState.Unavailable,
            _ => BrowserRepairState.Repaired,
        })).ToArray();
    }

    /// <summary>Unregister seam: removes the per-user host registration and every browser
    /// registration for the distribution. Only the MicrosoftStore distribution keeps unregister off. On Linux the
    /// default seam is <see cref="LinuxNativeHost.Unregister"/>.</summary>
    public static void Unregister(
        DistributionKind distribution,
        INativeHostEnvironment? env = null,
        NativeMessagingConfig? config = null)
    {
        // A gated distribution returns silently, and callers get no signal that nothing was
        // removed.
        if (!IsAvailable(distribution)) return;
        if (env is null && RunningOnLinux)
        {
            LinuxNativeHost.Unregister(config ?? NativeMessagingConfig.Default, Environment.GetEnvironmentVariable,
                new RealLinuxHostFs());
            return;
        }
        // Without an injected env, other operating systems are a no-op.
        if (env is null && !OperatingSystem.IsWindows()) return;
        NativeHostSelfHeal.Unregister(config ?? NativeMessagingConfig.Default, env ?? CreateWindowsEnv());
    }

    [SupportedOSPlatform("windows")]
    private static INativeHostEnvironment CreateWindowsEnv() => new WindowsNativeHostEnvironment();

    private static BrowserRepairState ToState(NativeHostSelfHealResult r) => r switch
    {
        NativeHostSelfHealResult.Healthy => BrowserRepairState.Ready,
        NativeHostSelfHealResult.UnsupportedPolicy => BrowserRepairState.Unavailable,
        NativeHostSelfHealResult.FailedSafely => BrowserRepairState.Unavailable,
        _ => BrowserRepairState.Repaired,
    };

    /// <summary>
    /// Linux-only seam: returns (browser, result) per browser, or empty when target validation
    /// blocks the repair (then <paramref name="rejected"/> is true).
    /// </summary>
    public static IReadOnlyList<(string Browser, NativeHostSelfHealResult Result)> RepairPerBrowserLinux(
        DistributionKind distribution, string uiBaseDir, NativeMessagingConfig? config, string? tempRoot, out bool rejected,
        ILinuxHostFs? fs = null, Func<string, string?>? env = null, ILinuxInstallFs? installFs = null)
    {
        // Rewritten to the stable install anchor before the host executable is resolved, so the
        // manifest points at the same path InspectLinux checks.
        uiBaseDir = LinuxInstallLayout.StableUiBaseDir(uiBaseDir, installFs ?? RealLinuxInstallFs.Instance);
        var cfg = config ?? NativeMessagingConfig.Default;
        fs ??= new RealLinuxHostFs();
        env ??= Environment.GetEnvironmentVariable;
        var isTest = distribution == DistributionKind.Test;
        var hostExe = NativeHostRegistrar.ResolveHostExe(uiBaseDir, fs.FileExists);
        // Assigned on every path before any write. LinuxNativeHost is called only when validation
        // passes.
        rejected = RegistrationTargetPolicy.ValidateForRepair(cfg, hostExe, distribution, fs.FileExists, tempRoot) is not null;
        IReadOnlyList<(string, NativeHostSelfHealResult)> rows = Array.Empty<(string, NativeHostSelfHealResult)>();
        if (!rejected)
            rows = LinuxNativeHost.RepairPerBrowser(cfg, LinuxSnap.ManifestHostPath(hostExe, env), isTest, env, fs);
        return rows;
    }

    /// <summary>Linux inspection with an injectable filesystem and environment. A denied snap browser
    /// plug yields <see cref="RegistrationInspection.PermissionMissing"/> before the per-browser verdict.</summary>
    public static RegistrationInspection InspectLinux(
        DistributionKind distribution, string uiBaseDir,
        ILinuxHostFs? fs = null, Func<string, string?>? env = null, NativeMessagingConfig? config = null,
        ILinuxInstallFs? installFs = null, Func<string[], (int, string)?>? snapctl = null)
    {
        env ??= Environment.GetEnvironmentVariable;
        // A denied browser plug is surfaced as PermissionMissing.
        var plug = LinuxSnap.IsBrowserPlugConnected(env, snapctl);
        // Only a definite false short-circuits. Null falls through to the per-browser inspection.
        if (plug == false)
            return RegistrationInspection.PermissionMissing;
        // Rewrite the UI base dir to the stable install anchor so inspect and repair reference the same path.
        uiBaseDir = LinuxInstallLayout.StableUiBaseDir(uiBaseDir, installFs ?? RealLinuxInstallFs.Instance);
        fs ??= new RealLinuxHostFs();
        var hostExe = NativeHostRegistrar.ResolveHostExe(uiBaseDir, fs.FileExists);
        // The host path goes through LinuxSnap.ManifestHostPath, as in RepairPerBrowserLinux, so
        // inspection compares against the same path the repair writes.
        return LinuxNativeHost.Inspect(config ?? NativeMessagingConfig.Default,
            LinuxSnap.ManifestHostPath(hostExe, env), distribution == DistributionKind.Test, env, fs);
    }
}

/// <summary>Overall result of a manual repair.</summary>
public enum RepairOutcome
{
    Succeeded,
    Failed,
    PermissionMissing,
    Unavailable,
}

/// <summary>One browser's state after the per-browser repair.</summary>
public enum BrowserRepairState
{
    Ready,
    Repaired,
    Unavailable,
}
