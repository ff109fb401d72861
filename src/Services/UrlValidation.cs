using System.Text.RegularExpressions;

namespace Alvavan.UI.Services;

/// <summary>
/// Validates and extracts download URLs from pasted text. Pasted text often carries
/// trailing punctuation after a link (`(https://example.com/path.zip).` becomes
/// `https://example.com/path.zip).`), which is stripped before validation.
/// </summary>
public static class UrlValidation
{
    public enum UrlError
    {
        None,
        Empty,
        Malformed,
        UnsupportedScheme,
        BadHost
    }

    private static readonly Regex LinkRegex = new(@"\bhttps?://\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// An absolute http/https URL with a plausible host (a dotted host name, localhost,
    /// or any IP literal) — so not another scheme or a bare junk string.
    /// </summary>
    public static bool IsDownloadableUrl(string? raw) => Validate(raw) == UrlError.None;

    public static UrlError Validate(string? raw)
    {
        var trimmed = (raw ?? string.Empty).Trim();
        // A bare scheme counts as Empty rather than Malformed. The comparison is exact and
        // case-sensitive.
        if (trimmed.Length == 0 || trimmed == "https://" || trimmed == "http://")
            return UrlError.Empty;
        // Relative text such as "file.zip" is not absolute and is reported as Malformed.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return UrlError.Malformed;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return UrlError.UnsupportedScheme;
        if (!HostIsPlausible(uri))
            return UrlError.BadHost;
        return UrlError.None;
    }

    /// <summary>
    /// Pulls absolute http/https URLs out of arbitrary text (a clipboard payload). Lines
    /// that are a bare downloadable URL are taken whole, one per line, since download URLs
    /// may contain commas and other punctuation. When no line qualifies, the text is
    /// scanned with a regex and trailing punctuation is stripped from each match. Order
    /// is preserved.
    /// </summary>
    public static IReadOnlyList<string> ExtractLinks(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<string>();

        // One URL per line: the whole trimmed line when it is a downloadable URL.
        var perLine = text.Split('\n')
            .Select(l => l.Trim().TrimEnd('\r'))
            .Where(l => l.Length > 0 && IsDownloadableUrl(l))
            .ToList();
        if (perLine.Count > 0)
            return perLine;

        // Trimmed matches are validated again. Duplicates are kept in their order.
        return LinkRegex.Matches(text)
            .Select(m => TrimTrailingPunctuation(m.Value))
            .Where(IsDownloadableUrl)
            .ToList();
    }

    /// <summary>
    /// The clipboard prefill decision: exactly one downloadable URL → that URL;
    /// a batch (2+) or no links → null.
    /// </summary>
    public static string? SingleLinkForPrefill(string? clipboardText)
    {
        var links = ExtractLinks(clipboardText);
        // Two identical URLs still count as two, so no prefill is offered.
        return links.Count == 1 ? links[0] : null;
    }

    // Strips markdown/prose artifacts off the end of a pasted URL. A closing bracket is
    // dropped only when it has no matching opener inside — "…/a(draft)" keeps its ")",
    // while the dangling ")" that trails "(https://example.com/file.zip)" goes.
    private static string TrimTrailingPunctuation(string candidate)
    {
        while (candidate.Length > 0)
        {
            var last = candidate[^1];
            // Stripping repeats, so "file.zip)." loses "." first and then reaches the bracket
            // check.
            if (last is '.' or ',' or ':' or ';' or '!' or '?' or '"' or '\'' or '>')
            {
                candidate = candidate[..^1];
                continue;
            }

            if (last is ')' or ']' or '}')
            {
                var open = last == ')' ? '(' : last == ']' ? '[' : '{';
                // Counts span the whole candidate. "…/a(b))" has one opener and two closers, so it
                // loses exactly one ")".
                if (candidate.Count(c => c == open) < candidate.Count(c => c == last))
                {
                    candidate = candidate[..^1];
                    continue;
                }
            }
            // Any other character, or a balanced closer, ends trimming.
            break;
        }
        return candidate;
    }

    private static bool HostIsPlausible(Uri uri)
    {
        // A literal IPv4/IPv6 host is as valid a target as a name — 192.168.20.2,
        // http://127.0.0.1:8080/setup, [::1].
        if (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6)
            return true;

        // Name-based hosts need an inner dot, so http://a or http://ab are rejected;
        // localhost is the one dotless name that is accepted.
        var host = uri.IdnHost;
        if (host.Length == 0)
            return false;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        var dot = host.IndexOf('.');
        // The first dot must be neither first nor last: "a.b" passes, while ".com" and "com." are
        // rejected.
        return dot > 0 && dot < host.Length - 1;
    }
}
