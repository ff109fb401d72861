/*
 * Checks and repairs each browser's per-user native-messaging registration, which is a JSON
 * manifest file plus a registry key whose default value holds that file's path.
 * DesiredRegistrations supplies the target for each browser. Inspect only reads, while
 * RepairPerBrowser and Repair write through INativeHostEnvironment. Both parse the existing
 * manifest and compare its fields with what BuildManifest would emit. Per-browser outcomes are
 * folded by MoreSignificant over the Precedence array, so a failure outranks a policy refusal,
 * which outranks creation, then each kind of repair, then Healthy.
 */
using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>
/// User-scoped native-messaging self-heal. Covers program packages + the portable bundle — never the store build.
/// Writes HKCU only; refuses users with enterprise policy disabling user-level native hosts.
/// </summary>
public static class NativeHostSelfHeal
{
    /// <summary>
    /// Only the store distribution is excluded; every other DistributionKind value lets self-heal
    /// run.
    /// </summary>
    public static bool ShouldRun(DistributionKind distribution)
        => distribution != DistributionKind.MicrosoftStore;

    /// <summary>The registration each browser should have; every browser is handled independently.</summary>
    public static IReadOnlyList<BrowserRegistration> DesiredRegistrations(
        NativeMessagingConfig cfg, bool includeDev) => new[]
    {
        new BrowserRegistration(
            "Chrome", BrowserKind.Chromium, cfg.ChromeHkcuKeyRoot,
            "Software\\Policies\\Google\\Chrome", cfg.ChromeManifestFileName, cfg.ChromeOrigins(includeDev)),
        new BrowserRegistration(
            "Edge", BrowserKind.Chromium, cfg.EdgeHkcuKeyRoot,
            "Software\\Policies\\Microsoft\\Edge", cfg.EdgeManifestFileName, cfg.EdgeOrigins(includeDev)),
        new BrowserRegistration(
            "Firefox", BrowserKind.Firefox, cfg.FirefoxHkcuKeyRoot,
            "Software\\Policies\\Mozilla\\Firefox", cfg.FirefoxManifestFileName, cfg.FirefoxAllowedExtensions(includeDev))
    };

    /// <summary>
    /// Build a native-messaging manifest: Chrome/Edge use
    /// <c>allowed_origins</c>, Firefox uses <c>allowed_extensions</c>.
    /// </summary>
    public static string BuildManifest(string hostName, string hostExePath,
        IReadOnlyList<string> allowedValues, BrowserKind kind)
    {
        var manifest = new Dictionary<string, object?>
        {
            ["name"] = hostName,
            ["description"] = kind == BrowserKind.Firefox
                ? "Persian Download Manager Native Messaging Host"
                : "ALVAVAN native messaging host",
            ["path"] = hostExePath,
            ["type"] = "stdio"
        };
        // Only one of the two list properties is written; InspectOne and RepairOne treat the
        // presence of the other list as a wrong shape.
        if (kind == BrowserKind.Firefox)
            manifest["allowed_extensions"] = allowedValues.ToArray();
        else
            manifest["allowed_origins"] = allowedValues.ToArray();
        // Indentation never matters for health, because existing manifests are parsed and compared
        // field by field rather than as text.
        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Defaults to the Chromium layout, so the list goes under allowed_origins.
    /// </summary>
    public static string BuildManifest(string hostName, string hostExePath, IReadOnlyList<string> origins)
        => BuildManifest(hostName, hostExePath, origins, BrowserKind.Chromium);

    /// <summary>Read-only inspection (no registry/manifest writes) of every browser's registration.</summary>
    public static RegistrationInspection Inspect(
        NativeMessagingConfig cfg, string hostExePath, bool includeDev, INativeHostEnvironment env)
    {
        // A missing host executable decides the verdict before any browser is examined.
        if (string.IsNullOrWhiteSpace(hostExePath) || !env.FileExists(hostExePath))
            return RegistrationInspection.RepairNeeded;

        // The result is RepairNeeded if any browser needs repair, otherwise PolicyBlocked if any
        // is blocked, otherwise Connected. For example, Chrome Connected and Edge PolicyBlocked
        // give PolicyBlocked, but a RepairNeeded Firefox turns that into RepairNeeded.
        var anyPolicyBlocked = false;
        foreach (var reg in DesiredRegistrations(cfg, includeDev))
        {
            var state = InspectOne(cfg, hostExePath, reg, env);
            if (state == RegistrationInspection.RepairNeeded) return RegistrationInspection.RepairNeeded;
            if (state == RegistrationInspection.PolicyBlocked) anyPolicyBlocked = true;
        }
        return anyPolicyBlocked ? RegistrationInspection.PolicyBlocked : RegistrationInspection.Connected;
    }

    private static RegistrationInspection InspectOne(
        NativeMessagingConfig cfg, string hostExePath, BrowserRegistration reg, INativeHostEnvironment env)
    {
        try
        {
            // The policy check comes before any file read, so a blocked browser reports
            // PolicyBlocked even when its manifest is missing.
            if (env.UserLevelHostsDisabled(reg.PolicyKey))
                return RegistrationInspection.PolicyBlocked;

            var manifestPath = Path.Combine(env.ManifestDirectory, reg.ManifestFileName);
            // A missing file, an unreadable file, blank text and invalid JSON all parse to null.
            var parsed = TryParseManifest(env.FileExists(manifestPath) ? env.ReadFileText(manifestPath) : null);
            if (parsed is null) return RegistrationInspection.RepairNeeded;
            var (name, type, exe, origins, extensions) = parsed.Value;

            var actual = reg.Kind == BrowserKind.Firefox ? extensions : origins;
            // Firefox is compared on allowed_extensions and must have no allowed_origins; Chromium
            // browsers are the reverse.
            var wrongShape = reg.Kind == BrowserKind.Firefox
                ? origins.Length != 0
                : extensions.Length != 0;

            // Name and type compare case-sensitively and the executable path ignores case. The
            // allowed list must match element by element in the same order, so ["a","b"] against
            // ["b","a"] needs repair.
            if (name != cfg.HostName || type != "stdio" || wrongShape
                || !string.Equals(exe, hostExePath, StringComparison.OrdinalIgnoreCase)
                || !actual.SequenceEqual(reg.AllowedValues, StringComparer.Ordinal))
            {
                return RegistrationInspection.RepairNeeded;
            }

            // The key's default value must name exactly this manifest path, ignoring case.
            var registered = env.ReadRegistryDefault(reg.HkcuKeyRoot, cfg.HostName);
            if (registered is null || !string.Equals(registered, manifestPath, StringComparison.OrdinalIgnoreCase))
                return RegistrationInspection.RepairNeeded;

            return RegistrationInspection.Connected;
        }
        catch
        {
            // Any exception from the environment is reported as needing repair instead of
            // propagating.
            return RegistrationInspection.RepairNeeded;
        }
    }

    /// <summary>
    /// Repair to a fixed point. Never touches policy keys.
    /// </summary>
    public static NativeHostSelfHealResult Repair(
        NativeMessagingConfig cfg, string hostExePath, bool includeDev, INativeHostEnvironment env)
    {
        var overall = NativeHostSelfHealResult.Healthy;
        // The fold starts at Healthy. For example, Chrome RepairedOrigins, Edge Healthy and
        // Firefox Created give Created.
        foreach (var (_, r) in RepairPerBrowser(cfg, hostExePath, includeDev, env))
            overall = MoreSignificant(overall, r);
        return overall;
    }

    /// <summary>
    /// Per-browser repair — one browser's failure (e.g. an ACL problem on its manifest
    /// path) must never mask another's healthy state or be reported as a success.
    /// </summary>
    public static IReadOnlyList<(string BrowserName, NativeHostSelfHealResult Result)> RepairPerBrowser(
        NativeMessagingConfig cfg, string hostExePath, bool includeDev, INativeHostEnvironment env)
    {
        var results = new List<(string, NativeHostSelfHealResult)>();
        // This is checked once; if it is false, every browser gets FailedSafely and nothing is
        // written.
        var hostOk = !string.IsNullOrWhiteSpace(hostExePath) && env.FileExists(hostExePath);
        foreach (var reg in DesiredRegistrations(cfg, includeDev))
        {
            var r = hostOk
                ? RepairOne(cfg, hostExePath, reg, env)
                : NativeHostSelfHealResult.FailedSafely;
            results.Add((reg.BrowserName, r));
        }
        return results;
    }

    private static NativeHostSelfHealResult RepairOne(
        NativeMessagingConfig cfg, string hostExePath, BrowserRegistration reg, INativeHostEnvironment env)
    {
        try
        {
            // Returns before any write, so a browser whose policy disables user-level hosts is
            // left untouched.
            if (env.UserLevelHostsDisabled(reg.PolicyKey))
                return NativeHostSelfHealResult.UnsupportedPolicy;

            var manifestPath = Path.Combine(env.ManifestDirectory, reg.ManifestFileName);
            var canonical = BuildManifest(cfg.HostName, hostExePath, reg.AllowedValues, reg.Kind);
            // The registry is read before any manifest write, so manifestAbsent describes the
            // state before this pass.
            var registered = env.ReadRegistryDefault(reg.HkcuKeyRoot, cfg.HostName);

            var overall = NativeHostSelfHealResult.Healthy;
            var existing = env.FileExists(manifestPath) ? env.ReadFileText(manifestPath) : null;
            // Created is reported only when neither the file nor the registry value existed;
            // otherwise a rewrite counts as a repair.
            var manifestAbsent = existing is null && registered is null;

            var parsed = TryParseManifest(existing);
            if (parsed is null)
            {
                // A failed write returns at once, so the registry step is skipped for this
                // browser.
                if (!env.WriteFileAtomic(manifestPath, canonical)) return NativeHostSelfHealResult.FailedSafely;
                overall = MoreSignificant(overall, manifestAbsent
                    ? NativeHostSelfHealResult.Created
                    : NativeHostSelfHealResult.RepairedManifest);
            }
            else
            {
                var (name, type, exe, origins, extensions) = parsed.Value;
                var actual = reg.Kind == BrowserKind.Firefox ? extensions : origins;
                var wrongShape = reg.Kind == BrowserKind.Firefox
                    ? origins.Length != 0
                    : extensions.Length != 0;

                // Each branch writes the whole canonical manifest and so fixes every mismatch at
                // once, but only the first match in this order names the result. For example, a
                // wrong name together with a wrong path reports RepairedManifest.
                if (name != cfg.HostName || type != "stdio" || wrongShape)
                {
                    if (!env.WriteFileAtomic(manifestPath, canonical)) return NativeHostSelfHealResult.FailedSafely;
                    overall = MoreSignificant(overall, NativeHostSelfHealResult.RepairedManifest);
                }
                else if (!string.Equals(exe, hostExePath, StringComparison.OrdinalIgnoreCase))
                {
                    if (!env.WriteFileAtomic(manifestPath, canonical)) return NativeHostSelfHealResult.FailedSafely;
                    overall = MoreSignificant(overall, NativeHostSelfHealResult.RepairedExecutablePath);
                }
                else if (!actual.SequenceEqual(reg.AllowedValues, StringComparer.Ordinal))
                {
                    // allowed_origins / allowed_extensions differ: heal to the canonical value.
                    if (!env.WriteFileAtomic(manifestPath, canonical)) return NativeHostSelfHealResult.FailedSafely;
                    overall = MoreSignificant(overall, NativeHostSelfHealResult.RepairedOrigins);
                }
            }

            // Registry health is worked out separately and combined with the manifest result at
            // the end.
            var regHealth = NativeHostSelfHealResult.Healthy;
            if (registered is null)
            {
                if (!env.WriteRegistryDefault(reg.HkcuKeyRoot, cfg.HostName, manifestPath))
                    return NativeHostSelfHealResult.FailedSafely;
                // With both parts missing, file and key each yield Created. With a valid file but
                // no key, the result is RepairedRegistry.
                regHealth = manifestAbsent ? NativeHostSelfHealResult.Created : NativeHostSelfHealResult.RepairedRegistry;
            }
            else if (!string.Equals(registered, manifestPath, StringComparison.OrdinalIgnoreCase))
            {
                if (!env.WriteRegistryDefault(reg.HkcuKeyRoot, cfg.HostName, manifestPath))
                    return NativeHostSelfHealResult.FailedSafely;
                regHealth = NativeHostSelfHealResult.RepairedRegistry;
            }

            // For example, RepairedExecutablePath and RepairedRegistry combine to
            // RepairedExecutablePath.
            return MoreSignificant(overall, regHealth);
        }
        catch
        {
            return NativeHostSelfHealResult.FailedSafely;
        }
    }

    public static void Unregister(NativeMessagingConfig cfg, INativeHostEnvironment env)
    {
        // includeDev changes only the allowed lists, which deletion does not use. The try sits
        // inside the loop, so one browser's failure does not stop the others.
        foreach (var reg in DesiredRegistrations(cfg, includeDev: true))
        {
            try
            {
                env.DeleteRegistryKey(reg.HkcuKeyRoot, cfg.HostName);
                var p = Path.Combine(env.ManifestDirectory, reg.ManifestFileName);
                if (env.FileExists(p)) env.DeleteFile(p);
            }
            catch { }
        }
    }

    internal static (string name, string type, string exe, string[] allowedOrigins, string[] allowedExtensions)?
        TryParseManifest(string? json)
    {
        // Null or blank text returns null without parsing.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing property or JSON null becomes an empty string. A non-string value throws
            // inside GetString and makes the whole parse return null, as does a root that is not
            // an object.
            var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
            var exe = root.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
            var origins = ReadStringArray(root, "allowed_origins");
            var exts = ReadStringArray(root, "allowed_extensions");
            return (name, type, exe, origins, exts);
        }
        catch
        {
            return null;
        }
    }

    private static string[] ReadStringArray(JsonElement root, string prop)
    {
        // A missing list, or one that is not an array, becomes an empty array.
        if (!root.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        // A null element becomes an empty string; a non-string element throws, and
        // TryParseManifest catches that and returns null.
        return arr.EnumerateArray().Select(e => e.GetString() ?? "").ToArray();
    }

    /// <summary>
    /// Ordered from most to least significant; a lower index wins.
    /// </summary>
    private static readonly NativeHostSelfHealResult[] Precedence =
    {
        NativeHostSelfHealResult.FailedSafely,
        NativeHostSelfHealResult.UnsupportedPolicy,
        NativeHostSelfHealResult.Created,
        NativeHostSelfHealResult.RepairedExecutablePath,
        NativeHostSelfHealResult.RepairedManifest,
        NativeHostSelfHealResult.RepairedOrigins,
        NativeHostSelfHealResult.RepairedRegistry,
        NativeHostSelfHealResult.Healthy
    };

    /// <summary>
    /// For example, Created (index 2) against RepairedRegistry (index 6) returns Created.
    /// </summary>
    private static NativeHostSelfHealResult MoreSignificant(
        NativeHostSelfHealResult a, NativeHostSelfHealResult b)
        => Array.IndexOf(Precedence, a) > Array.IndexOf(Precedence, b) ? b : a;
}

/// <summary>Outcome of one self-heal pass; several are folded into the most significant one by
/// NativeHostSelfHeal's precedence list.</summary>
public enum NativeHostSelfHealResult
{
    Healthy,
    Created,
    Repaired,
    RepairedManifest,
    RepairedExecutablePath,
    RepairedOrigins,
    RepairedRegistry,
    ReplacedStaleOccupant,
    WrittenFresh,
    UnsupportedPolicy,
    /// <summary>
    /// Reported for a missing host executable, a failed write or any exception during repair.
    /// </summary>
    FailedSafely,
}

/// <summary>Read-only verdict on the current native-messaging registration.</summary>
public enum RegistrationInspection
{
    Connected,
    RepairNeeded,
    PolicyBlocked,
    PermissionMissing,
}

/// <summary>File and registry surface the self-heal works through, so tests can substitute it.</summary>
public interface INativeHostEnvironment
{
    /// <summary>
    /// Manifest file names are combined with this directory.
    /// </summary>
    string ManifestDirectory { get; }
    bool FileExists(string path);
    /// <summary>
    /// Callers treat null the same as a missing file.
    /// </summary>
    string? ReadFileText(string path);
    /// <summary>
    /// Returning false makes repair report FailedSafely for that browser.
    /// </summary>
    bool WriteFileAtomic(string finalPath, string content);
    void DeleteFile(string path);
    /// <summary>
    /// Null is treated as not registered.
    /// </summary>
    string? ReadRegistryDefault(string keyRoot, string subKey);
    bool WriteRegistryDefault(string keyRoot, string subKey, string value);
    void DeleteRegistryKey(string keyRoot, string subKey);
    /// <summary>
    /// True makes inspection report PolicyBlocked and repair report UnsupportedPolicy.
    /// </summary>
    bool UserLevelHostsDisabled(string browserPolicyKey);
}
