using System.Text;
using System.Text.RegularExpressions;

namespace Alvavan.UI.Services;

/// <summary>
/// What a text file of links yielded: the distinct links in file order (at most
/// <see cref="LinkFileReader.MaxLinks"/>), how many repeats were dropped, how many non-blank lines
/// held no link, and whether links beyond the cap were left out.
/// </summary>
public sealed record LinkImportResult(
    IReadOnlyList<string> Links,
    int Duplicates,
    int LinesWithoutLink,
    bool Truncated);

/// <summary>
/// Reads a dropped or picked text file of links. Each line goes through
/// <see cref="UrlValidation.ExtractLinks"/>, so a bare URL line is taken whole and prose lines give
/// up the links inside them. Links are compared by <see cref="LinkKey"/>.
/// </summary>
public static class LinkFileReader
{
    /// <summary>Files over 1 MiB are refused, matching the size check before the file is read.</summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>The batch dialog lists at most this many links; the rest are reported as truncated.</summary>
    public const int MaxLinks = 500;

    /// <summary>
    /// Decodes the bytes (UTF-8 unless a byte-order mark says otherwise) and collects the links.
    /// Blank lines count as nothing. Throws <see cref="ArgumentException"/> over the size cap.
    /// </summary>
    public static LinkImportResult Read(byte[] bytes)
    {
        if (bytes.Length > MaxBytes)
        {
            throw new ArgumentException("link file exceeds 1 MiB", nameof(bytes));
        }

        string text;
        using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        {
            text = reader.ReadToEnd();
        }

        var links = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        int duplicates = 0, withoutLink = 0;
        var truncated = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var found = UrlValidation.ExtractLinks(line);
            if (found.Count == 0)
            {
                withoutLink++;
                continue;
            }

            foreach (var link in found)
            {
                // Every link is remembered, past the cap too, so a repeat of a left-out link still
                // counts as a duplicate rather than as more truncation.
                if (!seen.Add(LinkKey.Of(link)))
                {
                    duplicates++;
                }
                else if (links.Count < MaxLinks)
                {
                    links.Add(link);
                }
                else
                {
                    truncated = true;
                }
            }
        }

        return new LinkImportResult(links, duplicates, withoutLink, truncated);
    }
}

/// <summary>
/// The form two links are compared in: scheme and host lower-cased, a default port and the
/// fragment dropped, so "HTTPS://Example.com:443/a#top" and "https://example.com/a" are one link.
/// Text that is not an absolute URI is compared as typed, trimmed.
/// </summary>
public static class LinkKey
{
    public static string Of(string? url)
    {
        var trimmed = (url ?? "").Trim();
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            ? uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped)
            : trimmed;
    }
}

/// <summary>
/// Finds the checksum in text the user pasted ("SHA256: 9f86d0…", a checksum-file line, a bare
/// hex string) and names its algorithm by length: 32 hex digits md5, 40 sha1, 64 sha256,
/// 128 sha512. The hex comes back lower-case, as the daemon reports hashes.
/// </summary>
public static class HashText
{
    private static readonly Regex HexRun = new(@"(?<![0-9A-Za-z])[0-9A-Fa-f]{32,128}(?![0-9A-Za-z])", RegexOptions.Compiled);

    /// <summary>The first hex run of a known length, or null when the text holds none.</summary>
    public static (string Algorithm, string Hex)? Extract(string? text)
    {
        foreach (Match m in HexRun.Matches(text ?? ""))
        {
            var algorithm = m.Length switch
            {
                32 => "md5",
                40 => "sha1",
                64 => "sha256",
                128 => "sha512",
                _ => null,
            };
            if (algorithm is not null)
            {
                return (algorithm, m.Value.ToLowerInvariant());
            }
        }
        return null;
    }
}

/// <summary>How handing one link to the daemon ended.</summary>
public enum AddLinkResult
{
    Added,
    /// <summary>Not a downloadable http(s) URL; nothing was sent.</summary>
    Invalid,
}
