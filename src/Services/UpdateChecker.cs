using System.Net.Http;
using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>
/// In-app update check. The manifest source is resolved in this order:
///
///  1. The `ALVAVAN_UPDATE_URL` environment variable (when overrides are allowed). It must be
///     an `https://` URL; any other scheme is rejected before any fetch.
///  2. An app-local `update-manifest.json` next to the executable (when overrides are allowed).
///  3. A compiled-in manifest URL.
///
/// With none of these present the check reports [NotConfigured] and contacts no endpoint.
/// The parsed manifest is compared against the running version; installing is handled
/// separately and gated on signature verification.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>Stable status sentinel written to [UpdateCheckResult.Status] when no update URL is set.</summary>
    public const string NotConfigured = "not_configured";

    /// <summary>The network was reachable but the update feed didn't exist yet.</summary>
    public const string FeedNotAvailable = "feed_not_available";

    private readonly Func<string, Task<string>>? _fetch;
    private readonly Func<string?>? _localManifest;
    private readonly string? _compiledUrl;
    private readonly bool _allowOverrides;
    private readonly string _currentVersion;

    /// <summary>
    /// With no compiled URL, the default instance reports NotConfigured unless ALVAVAN_UPDATE_URL or a
    /// local manifest file is present.
    /// </summary>
    public UpdateChecker()
        : this(FetchHttps, ReadLocalManifest, compiledUrl: null, allowOverrides: true) { }

    /// <summary>Test seam: manifest retrieval for URLs goes through <paramref name="fetch"/>
    /// and the app-local manifest is read through <paramref name="localManifest"/>.
    /// A blank <paramref name="currentVersion"/> falls back to the installed version, <see cref="AppVersion.Canonical"/>.</summary>
    public UpdateChecker(Func<string, Task<string>>? fetch, Func<string?>? localManifest, string? compiledUrl = null, bool allowOverrides = true, string? currentVersion = null)
    {
        _fetch = fetch;
        _localManifest = localManifest;
        _compiledUrl = compiledUrl;
        _allowOverrides = allowOverrides;
        // A null or blank version becomes the installed version. Any other version is trimmed before use in
        // comparisons.
        _currentVersion = string.IsNullOrWhiteSpace(currentVersion) ? AppVersion.Canonical : currentVersion!.Trim();
    }

    /// <summary>Resolves the manifest, parses it and compares it against the running version;
    /// fails with a readable message on a bad URL, a failed fetch or malformed JSON.</summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        string? json;
        // The variable is read only when overrides are allowed. A blank or whitespace value counts
        // as unset, so the check falls through to the app-local manifest.
        var envUrl = _allowOverrides ? System.Environment.GetEnvironmentVariable("ALVAVAN_UPDATE_URL") : null;
        if (!string.IsNullOrWhiteSpace(envUrl))
        {
            if (!envUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return UpdateCheckResult.Failed("the update manifest URL must be https", _currentVersion);
            var fetched = await TryFetch(envUrl);
            // TryFetch returns null only after storing the failure in _lastFetchResult, so that
            // field must be read straight after the null.
            if (fetched == null)
                return _lastFetchResult!;
            json = fetched;
        }
        else
        {
            // The local manifest is consulted only when no environment URL is set. Any non-null
            // text, even empty, is used as the manifest, and the compiled URL is then not tried.
            var localManifest = _allowOverrides ? _localManifest!() : null;
            if (localManifest != null)
            {
                json = localManifest;
            }
            else if (!string.IsNullOrWhiteSpace(_compiledUrl))
            {
                var fetched = await TryFetch(_compiledUrl);
                if (fetched == null)
                    return _lastFetchResult!;
                json = fetched;
            }
            else
            {
                // No source resolved, so no endpoint has been contacted.
                return UpdateCheckResult.Failed(NotConfigured, _currentVersion);
            }
        }

        UpdateManifest manifest;
        try
        {
            manifest = UpdateManifestParser.Parse(json);
        }
        catch (FormatException ex)
        {
            return UpdateCheckResult.Failed(ex.Message, _currentVersion);
        }

        return new UpdateCheckResult(VersionCompare.IsNewer(manifest.Version, _currentVersion), _currentVersion, manifest, "");
    }

    /// <summary>
    /// This field is overwritten on every failed fetch and holds only the latest failure.
    /// </summary>
    private UpdateCheckResult? _lastFetchResult;

    private async Task<string?> TryFetch(string url)
    {
        try
        {
            return await _fetch!(url).ConfigureAwait(false);
        }
        catch (UpdateFeedUnavailableException)
        {
            _lastFetchResult = UpdateCheckResult.Failed(FeedNotAvailable, _currentVersion);
            return null;
        }
        catch
        {
            _lastFetchResult = UpdateCheckResult.Failed("could not fetch the update manifest", _currentVersion);
            return null;
        }
    }

    /// <summary>Fetches through the update channel's manifest client (its proxy and user agent);
    /// a 404 means the feed is not there yet.</summary>
    private static async Task<string> FetchHttps(string url)
    {
        using var response = await UpdateHttpClients.Manifest().GetAsync(url).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) throw new UpdateFeedUnavailableException();
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    /// <summary>Reads the app-local development manifest, or returns null when it is absent or unreadable.</summary>
    private static string? ReadLocalManifest()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "update-manifest.json");
            // Any IO error yields null, the same as a missing file.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch { return null; }
    }
}
