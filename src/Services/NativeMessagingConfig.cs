namespace Alvavan.UI.Services;

/// <summary>
/// Single source of truth for every native-messaging constant the UI uses: the host
/// name, the protocol version, the extension ids, the manifest file names, and the
/// per-browser registry key roots.
///
/// <para>
/// <see cref="ValidateForRelease"/> lets release code refuse to proceed while
/// development IDs or placeholder values are still in place.
/// </para>
///
/// <para>
/// The Chrome and Edge production extension IDs are held separately,
/// and each browser's <c>allowed_origins</c> list is built from its own ID.
/// </para>
///
/// <para>
/// Firefox is separate again. It identifies an extension by a Gecko
/// Add-on id and uses its own manifest file and registry key roots. The Firefox
/// Add-on id is validated as a Gecko id and used for the <c>allowed_extensions</c> list.
/// </para>
/// </summary>
public sealed record NativeMessagingConfig(
    string HostName,
    int ProtocolVersion,
    string MinExtensionVersion,
    string ChromeManifestFileName,
    string EdgeManifestFileName,
    string InstalledHostRelativePath,
    string ChromeHkcuKeyRoot,
    string EdgeHkcuKeyRoot,
    string ChromeProductionExtensionId,
    string EdgeProductionExtensionId,
    IReadOnlyList<string> DevelopmentExtensionIds,
    string FirefoxManifestFileName,
    string FirefoxHkcuKeyRoot,
    string FirefoxHklmKeyRoot,
    string FirefoxProductionExtensionId,
    IReadOnlyList<string> FirefoxDevelopmentExtensionIds)
{
    /// <summary>
    /// The Default manifest file names derive from this value: "com.alvavan.native_host.json",
    /// ".edge.json" and ".firefox.json". Changing it renames all three, and ValidateForRelease
    /// compares HostName against it with ordinal equality.
    /// </summary>
    public const string CanonicalHostName = "com.alvavan.native_host";
    public const int CanonicalProtocolVersion = 1;

    /// <summary>The extension ID of the development build.</summary>
    public const string DevExtensionId = "DEV_EXTENSION_ID_PLACEHOLDER";

    /// <summary>The Firefox Add-on ID.</summary>
    public const string DevFirefoxExtensionId = "addon-id-placeholder@addon.example";

    /// <summary>
    /// The values release architecture uses unless overridden: canonical host name,
    /// canonical protocol version, per-user registry key roots, the production
    /// extension ids, and the development extension id.
    /// </summary>
    public static NativeMessagingConfig Default { get; } = new(
        HostName: CanonicalHostName,
        ProtocolVersion: CanonicalProtocolVersion,
        MinExtensionVersion: "0.8.4",
        ChromeManifestFileName: $"{CanonicalHostName}.json",
        EdgeManifestFileName: $"{CanonicalHostName}.edge.json",
        InstalledHostRelativePath: ApplicationLayout.ExeName("alvavan-native-host"),
        ChromeHkcuKeyRoot: @"Software\Google\Chrome\NativeMessagingHosts",
        EdgeHkcuKeyRoot: @"Software\Microsoft\Edge\NativeMessagingHosts",
        ChromeProductionExtensionId: "EXTENSION_ID_PLACEHOLDER",
        EdgeProductionExtensionId: "EXTENSION_ID_PLACEHOLDER",
        DevelopmentExtensionIds: new[] { DevExtensionId },
        FirefoxManifestFileName: $"{CanonicalHostName}.firefox.json",
        FirefoxHkcuKeyRoot: @"Software\Mozilla\NativeMessagingHosts",
        FirefoxHklmKeyRoot: @"Software\Mozilla\NativeMessagingHosts",
        FirefoxProductionExtensionId: "addon-id-placeholder@addon.example",
        FirefoxDevelopmentExtensionIds: Array.Empty<string>());

    /// <summary>
    /// Every segment a production host path must NOT point through: build-output
    /// directories (<c>target</c>, <c>bin</c>, <c>obj</c>), <c>WindowsApps</c>,
    /// <c>scratchpad</c>, temporary directories, and the repository itself.
    /// </summary>
    private static readonly string[] ForbiddenReleasePathFragments =
    {
        "\\target\\", "/target/", "\\bin\\", "/bin/", "\\obj\\", "/obj/",
        "WindowsApps", "scratchpad", "\\temp\\", "/tmp/", "\\alvavan3\\", "\\repo",
    };

    /// <summary>
    /// Validates a release-safe host-executable path. <c>true</c> only when:
    /// <list type="bullet">
    /// <item>The path is not null, empty, or whitespace-only</item>
    /// <item>The path is rooted</item>
    /// <item>The path ends with the configured InstalledHostRelativePath</item>
    /// <item>No forbidden path fragment matches the path (see <see cref="ForbiddenReleasePathFragments"/>)</item>
    /// </list>
    /// </summary>
    /// <param name="hostPath">The release host path to validate</param>
    /// <returns><c>true</c> if the path passes all validation rules, <c>false</c> otherwise</returns>
    public bool IsReleaseSafeHostPath(string hostPath)
    {
        if (string.IsNullOrWhiteSpace(hostPath))
            return false;

        // A relative path is rejected before the suffix test, because a bare relative name would
        // otherwise match its own suffix.
        if (!Path.IsPathRooted(hostPath))
            return false;

        // The suffix is compared case-insensitively, so a different drive-letter or folder casing
        // does not fail the check.
        if (!hostPath.EndsWith(InstalledHostRelativePath, StringComparison.OrdinalIgnoreCase))
            return false;

        // Fragments match as case-insensitive substrings anywhere in the path, not as whole
        // segments, so "\repo" also rejects any segment whose name starts with "repo".
        return !ForbiddenReleasePathFragments.Any(f =>
            hostPath.Contains(f, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether a proposed extension ID is shaped like a real one at all.</summary>
    public static bool IsValidExtensionId(string id) => !string.IsNullOrEmpty(id) && id.Length == 32 && id.All(c => c is >= 'a' and <= 'p');

    /// <summary>
    /// Holds a proposed Firefox Add-on ID to Gecko's shape rules. A Gecko ID is
    /// either <c>{UUID}</c> (38 chars including the braces) or an email-like
    /// <c>name@domain</c>; anything else, including wildcards and URLs, is rejected.
    /// </summary>
    public static bool IsValidGeckoId(string id)
    {
        // Wildcards and URL-like ids are refused before either shape is tried, so neither form can
        // let them through.
        if (string.IsNullOrWhiteSpace(id) || id.Contains('*') || id.Contains("://"))
            return false;
        // GUID form: braces around 36 hex digits or dashes.
        if (id.Length == 38 && id[0] == '{' && id[^1] == '}' && id.Skip(1).Take(36).All(c => Uri.IsHexDigit(c) || c == '-'))
            return true;

        // Email-like form requires exactly one '@', with at least one character before it and one
        // after it, and no whitespace anywhere. "a@b" passes, while "@b", "a@" and "a@b@c" fail.
        var at = id.IndexOf('@');
        return at > 0 && at == id.LastIndexOf('@') && at < id.Length - 1 && !id.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// The release/development-appropriate <c>allowed_extensions</c> list: the
    /// production Add-on id, plus the development Add-on ids when
    /// <paramref name="includeDev"/> is set. Only valid Gecko ids are kept.
    /// </summary>
    public IReadOnlyList<string> FirefoxAllowedExtensions(bool includeDev)
    {
        List<string> candidates = [];
        if (IsValidGeckoId(FirefoxProductionExtensionId))
            candidates.Add(FirefoxProductionExtensionId);
        if (includeDev)
            candidates.AddRange(FirefoxDevelopmentExtensionIds.Where(IsValidGeckoId));
        // Distinct uses ordinal comparison. A development id equal to the production id collapses
        // into one entry, but ids differing only in case are both kept.
        return candidates.Where(IsValidGeckoId).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>True when a value is plainly a placeholder and must be resolved before release.</summary>
    private static bool IsPlaceholder(string id)
        => string.IsNullOrWhiteSpace(id)
           || id.Contains("PLACEHOLDER", StringComparison.OrdinalIgnoreCase)
           || id.Contains("YOUR_", StringComparison.OrdinalIgnoreCase)
           || id.Contains("REPLACE", StringComparison.OrdinalIgnoreCase)
           || id.All(c => c is 'x' or 'X');

    /// <summary>
    /// The release/development-appropriate <c>allowed_origins</c> list for a given
    /// browser: its production id, plus the development ids when
    /// <paramref name="includeDev"/> is set. Only validly shaped ids are emitted.
    /// </summary>
    public IReadOnlyList<string> ChromeOrigins(bool includeDev) => BuildOrigins(ChromeProductionExtensionId, includeDev);
    public IReadOnlyList<string> EdgeOrigins(bool includeDev) => BuildOrigins(EdgeProductionExtensionId, includeDev);

    private IReadOnlyList<string> BuildOrigins(string productionId, bool includeDev)
    {
        List<string> candidates = new();
        // Only lowercase 'a' to 'p' pass, so an uppercase copy of a real id is dropped rather than
        // normalised.
        if (IsValidExtensionId(productionId))
            candidates.Add(productionId);
        if (includeDev)
            candidates.AddRange(DevelopmentExtensionIds.Where(IsValidExtensionId));

        // Order here doesn't matter; only distinctness,
        // exact source, and no wildcards do.
        return candidates.Where(IsValidExtensionId)
            .Distinct(StringComparer.Ordinal)
            .Select(id => $"chrome-extension://{id}/")
            .ToArray();
    }

    /// <summary>
    /// Everything a packaged release must NOT still carry, as a list of problems
    /// (empty when the configuration is releasable): a non-canonical host name,
    /// missing, placeholder or malformed production ids, development ids shipped as
    /// production ids, empty or wildcard origin lists, and a host path that is not
    /// release-safe.
    /// </summary>
    public IReadOnlyList<string> ValidateForRelease(string? resolvedHostPath = null)
    {
        List<string> problems = [];

        if (HostName != CanonicalHostName)
            problems.Add($"host name '{HostName}' differs from the canonical '{CanonicalHostName}'.");

        // Both production IDs are checked against the same rules, and a dev ID must
        // not be shipped either.
        foreach (var (browser, id) in new[]
                 {
                     ("Chrome", ChromeProductionExtensionId),
                     ("Edge", EdgeProductionExtensionId)
                 })
        {
            // The checks run in this order so each id gets only its most specific message. The
            // default "EXTENSION_ID_PLACEHOLDER" is reported as a placeholder, not as malformed.
            if (string.IsNullOrWhiteSpace(id))
                problems.Add($"{browser} production extension id is missing (empty).");
            else if (IsPlaceholder(id))
                problems.Add($"{browser} production extension id is a placeholder.");
            else if (!IsValidExtensionId(id))
                problems.Add($"{browser} production extension id is malformed (must be 32 chars a-p).");
        }

        // One problem is added per matching development id, so duplicates in the list repeat the
        // message.
        foreach (var dev in DevelopmentExtensionIds)
            if (string.Equals(dev, ChromeProductionExtensionId, StringComparison.Ordinal) ||
                string.Equals(dev, EdgeProductionExtensionId, StringComparison.Ordinal))
                problems.Add("a development extension id is being shipped as a production id.");

        // --- Firefox, same rules as Chrome/Edge but a different id shape --------
        if (string.IsNullOrWhiteSpace(FirefoxProductionExtensionId))
            problems.Add("Firefox production Add-on id is missing (empty).");
        else if (IsPlaceholder(FirefoxProductionExtensionId))
            problems.Add("Firefox production Add-on id is a placeholder.");
        else if (!IsValidGeckoId(FirefoxProductionExtensionId))
            problems.Add("Firefox production Add-on id is not a valid Gecko id (name@domain or {UUID}).");

        foreach (var dev in FirefoxDevelopmentExtensionIds)
            if (string.Equals(dev, FirefoxProductionExtensionId, StringComparison.Ordinal))
                problems.Add("a development Firefox id is being shipped as the production Add-on id.");

        // Only includeDev false is checked here, so a valid development id can never make up for a
        // bad production id.
        if (FirefoxAllowedExtensions(includeDev: false).Count == 0)
            problems.Add("no production Firefox allowed_extensions would be generated for release.");

        var productionOrigins = ChromeOrigins(includeDev: false)
            .Concat(EdgeOrigins(includeDev: false))
            .ToArray();
        // Chrome and Edge origins are pooled, so one valid production id for either browser is
        // enough to pass this check.
        if (productionOrigins.Length == 0)
            problems.Add("no production allowed_origins would be generated for release.");
        if (productionOrigins.Any(o => o.Contains('*')))
            problems.Add("a wildcard origin is present.");

        // A relative path, or one through a build-, test- or temp-output directory,
        // is not release-safe.
        if (resolvedHostPath is not null && !IsReleaseSafeHostPath(resolvedHostPath))
            problems.Add("resolved host path is not release-safe (relative, or repo/bin/target/WindowsApps/temp).");

        // An empty list means the configuration is releasable. Callers should treat any entry as
        // blocking.
        return problems;
    }
}
