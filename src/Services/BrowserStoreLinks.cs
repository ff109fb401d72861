namespace Alvavan.UI.Services;

/// <summary>The extension's store pages and the install help page.</summary>
public static class BrowserStoreLinks
{
    /// <summary>Tokens that mark a link still waiting for its real id.</summary>
    private static readonly string[] PlaceholderTokens = { "EXTENSION_ID", "ADDON_ID", "PLACEHOLDER" };

    /// <summary>The extension's Chrome Web Store page (Edge installs from it too), and its Firefox Add-ons page.</summary>
    public const string Chrome = "https://chromewebstore.google.com/detail/alvavan-%E2%80%94-persian-download-ma/jgcmilbdelagejplnjmmhbbiafklnbam";
    public const string Firefox = "https://addons.mozilla.org/en-GB/firefox/addon/perisandownloadmanager/";

    /// <summary>
    /// Whether a link is a real install URL: an absolute https address that carries no
    /// placeholder token. Anything else is "not configured" and is never handed to a browser.
    /// </summary>
    public static bool IsConfigured(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && !PlaceholderTokens.Any(t => url!.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The help page on installing the browser extension, per language code; English, the
    /// default language, lives at the site root, like the other help pages.
    /// </summary>
    public static string HelpInstallFor(string lang)
        => string.IsNullOrWhiteSpace(lang) || lang.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? "https://helpdesk.example/help/install-extension"
            : $"https://helpdesk.example/{Uri.EscapeDataString(lang.Trim().ToLowerInvariant())}/help/install-extension";
}
