namespace Alvavan.UI.Services;

/// <summary>Pure launcher-target acceptance: a UI launched from a build dir or
/// a temp extraction must never become the registered target. The rejection
/// reasons are stable strings:
///   missing                 , path empty or file absent
///   temp_path               , under the OS temp root
///   staging_build           , a _build directory in the path
///   test_artifacts          , a test-artifacts directory in the path
///   build_output            , a {target,bin}\{release,debug} segment pair, or any target segment
///   smoke_extraction        , any directory named alvavan_smoke*/alvavan_smokedata*/alvavan_openapp*/alvavan_oa2*/alvavan_si_*/alvavan_ver_*
///   windows_apps            , a WindowsApps segment</summary>
public static class RegistrationTargetPolicy
{
    private static readonly string[] ForbiddenSegments =
        { "target", "_build", "test-artifacts", "WindowsApps" };

    private static readonly string[] ForbiddenSegmentPrefixes =
        { "alvavan_smoke", "alvavan_smokedata", "alvavan_openapp", "alvavan_oa2", "alvavan_si_", "alvavan_ver_" };

    /// <returns>A stable reason code, or null when the target may be registered.</returns>
    public static string? RejectionReason(string? hostExePath, Func<string, bool> fileExists,
        string? tempRoot = null)
    {
        // Existence is checked first, so an absent file under temp reports "missing", not
        // "temp_path".
        if (string.IsNullOrWhiteSpace(hostExePath) || !fileExists(hostExePath))
            return "missing";

        // Normalise to backslashes so POSIX-shape paths match the same policy as Windows.
        var normalized = hostExePath.Replace('/', '\\');
        // Trailing separators are trimmed so exactly one is appended below. A root of "/tmp/"
        // matches "\tmp\..." but not "\tmpx\...", and the root itself does not match.
        var temp = (tempRoot ?? Path.GetTempPath()).Replace('/', '\\').TrimEnd('\\');
        // An empty root is skipped. Otherwise the prefix would be "\" and every rooted POSIX path
        // would count as temp.
        if (temp.Length > 0
            && normalized.StartsWith(temp + "\\", StringComparison.OrdinalIgnoreCase))
            return "temp_path";

        // Empty entries from a leading separator or doubled separators are dropped. A drive such
        // as "C:" remains a segment.
        var segments = normalized.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // This pair check runs over all segments before the single-segment loop, so "bin\Debug"
        // reports build_output even if "_build" appears earlier in the path.
        for (var i = 0; i + 1 < segments.Length; i++)
        {
            if ((segments[i + 1].Equals("release", StringComparison.OrdinalIgnoreCase)
                    || segments[i + 1].Equals("debug", StringComparison.OrdinalIgnoreCase))
                && (segments[i].Equals("target", StringComparison.OrdinalIgnoreCase)
                    || segments[i].Equals("bin", StringComparison.OrdinalIgnoreCase)))
            {
                return "build_output";
            }
        }
        // The first matching segment in path order decides the reason. The file name is a segment
        // too, so an executable named "target" is rejected.
        foreach (var segment in segments)
        {
            if (segment.Equals("_build", StringComparison.OrdinalIgnoreCase))
                return "staging_build";
            if (segment.Equals("test-artifacts", StringComparison.OrdinalIgnoreCase))
                return "test_artifacts";
            if (segment.Equals("target", StringComparison.OrdinalIgnoreCase))
                return "build_output";
            if (segment.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase))
                return "windows_apps";
            // "alvavan_smoke" already covers "alvavan_smokedata"; every prefix yields the same reason.
            if (ForbiddenSegmentPrefixes.Any(p =>
                    segment.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                return "smoke_extraction";
        }
        return null;
    }

    /// <summary>True when the host's directory holds the pdmd executable and
    /// ui/alvavan-ui, the direct durable-runtime layout.</summary>
    public static bool IsDurableDirectRuntime(string hostExePath, Func<string, bool> fileExists)
    {
        // A bare file name or a root gives no directory and fails the layout check.
        var dir = Path.GetDirectoryName(hostExePath);
        return !string.IsNullOrEmpty(dir)
               && fileExists(Path.Combine(dir, ApplicationLayout.ExeName("pdmd")))
               && fileExists(Path.Combine(dir, "ui", ApplicationLayout.ExeName("alvavan-ui")));
    }

    /// <summary>The registration-repair preflight
    /// (`--repair-browser-integration`): path rejection first, then durable
    /// direct layout, then identity validation for Direct and Snap
    /// distributions (NativeMessagingConfig.ValidateForRelease). Reasons: the
    /// path reasons above, "not_durable_runtime", "production_identities_invalid".</summary>
    public static string? ValidateForRepair(
        NativeMessagingConfig cfg,
        string hostExePath,
        DistributionKind distribution,
        Func<string, bool> fileExists,
        string? tempRoot = null)
    {
        // The order of these checks fixes which reason is reported when several apply.
        var pathReason = RejectionReason(hostExePath, fileExists, tempRoot);
        if (pathReason != null) return pathReason;
        if (!IsDurableDirectRuntime(hostExePath, fileExists))
            return "not_durable_runtime";
        // Other distributions skip identity validation entirely.
        if ((distribution == DistributionKind.Direct || distribution == DistributionKind.Snap)
            && cfg.ValidateForRelease().Count > 0)
            return "production_identities_invalid";
        return null;
    }
}
