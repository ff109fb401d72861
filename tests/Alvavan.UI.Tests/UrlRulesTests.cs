/*
 * Tests the text-to-link helpers. UrlValidation classifies a single URL, pulls links out of pasted
 * text and picks one link for clipboard prefill. PlaylistUrl recognises playlist links by host and
 * path and rebuilds a bare playlist link. StartupOptions parses command-line switches and language
 * names.
 */
using Alvavan.UI.Services;
using Xunit;

namespace Alvavan.UI.Tests;

public class UrlRulesTests
{
    /// <summary>
    /// Loopback http is accepted, while a scheme with nothing after it counts as empty and a bare
    /// file name counts as malformed. The two-letter host "ab" is refused as a bad host.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/a.zip", UrlValidation.UrlError.None)]
    [InlineData("http://127.0.0.1:8080/setup", UrlValidation.UrlError.None)]
    [InlineData("http://localhost/x", UrlValidation.UrlError.None)]
    [InlineData("  https:// ", UrlValidation.UrlError.Empty)]
    [InlineData("file.zip", UrlValidation.UrlError.Malformed)]
    [InlineData("ftp://example.com/a.zip", UrlValidation.UrlError.UnsupportedScheme)]
    [InlineData("http://ab/a.zip", UrlValidation.UrlError.BadHost)]
    public void Validate_sorts_each_kind_of_input(string raw, UrlValidation.UrlError expected)
        => Assert.Equal(expected, UrlValidation.Validate(raw));

    [Fact]
    public void ExtractLinks_takes_whole_lines_else_trims_prose_punctuation()
    {
        // A line that is wholly a URL is kept as is, comma included. Lines split on both CRLF and
        // LF, and non-link lines are dropped.
        Assert.Equal(new[] { "https://a.example.com/x,y.zip", "https://b.example.com/z" },
            UrlValidation.ExtractLinks("https://a.example.com/x,y.zip\r\njunk\nhttps://b.example.com/z"));
        // Inside prose, the wrapping "(" and trailing ")." and "!" are trimmed, but a balanced
        // "(draft)" inside the URL is kept.
        Assert.Equal(new[] { "https://example.com/file.zip", "https://example.com/a(draft)" },
            UrlValidation.ExtractLinks("see (https://example.com/file.zip). and https://example.com/a(draft)!"));
    }

    [Fact]
    public void Clipboard_prefill_only_for_exactly_one_link()
    {
        Assert.Equal("https://example.com/a", UrlValidation.SingleLinkForPrefill("https://example.com/a"));
        // The same link twice still counts as two, so nothing is prefilled.
        Assert.Null(UrlValidation.SingleLinkForPrefill("https://example.com/a\nhttps://example.com/a"));
        Assert.Null(UrlValidation.SingleLinkForPrefill("no links"));
    }

    /// <summary>
    /// A list id starting "RD" is not a playlist, a channel's videos tab is, and the host must be
    /// YouTube itself.
    /// </summary>
    [Theory]
    [InlineData("https://www.youtube.com/playlist?list=PL123", PlaylistLinkKind.Playlist)]
    [InlineData("https://www.youtube.com/watch?v=x&list=PL123", PlaylistLinkKind.VideoInPlaylist)]
    [InlineData("https://www.youtube.com/watch?v=x&list=RDabc", PlaylistLinkKind.None)]
    [InlineData("https://www.youtube.com/@name/videos/", PlaylistLinkKind.Playlist)]
    [InlineData("https://www.youtube.com/@name/community", PlaylistLinkKind.None)]
    [InlineData("https://notyoutube.com/playlist?list=PL1", PlaylistLinkKind.None)]
    [InlineData("https://soundcloud.com/user/sets/name", PlaylistLinkKind.Playlist)]
    public void Playlist_urls_are_recognised_by_host_and_path(string url, PlaylistLinkKind expected)
        => Assert.Equal(expected, PlaylistUrl.Classify(url));

    [Fact]
    public void PlaylistOf_rebuilds_the_playlist_link_and_refuses_odd_ids()
    {
        Assert.Equal("https://www.youtube.com/playlist?list=PL_a-1",
            PlaylistUrl.PlaylistOf("https://www.youtube.com/watch?v=x&list=PL_a-1"));
        // An id containing percent-encoded characters is refused rather than decoded into the
        // rebuilt link.
        Assert.Null(PlaylistUrl.PlaylistOf("https://www.youtube.com/watch?v=x&list=PL%26x%3D1"));
    }

    [Fact]
    public void StartupOptions_reads_switches_and_language_aliases()
    {
        // Switch names ignore case, the URL is trimmed, a progress id of 0 is read as none, and
        // "EN-us" maps to "en". "en_US" with an underscore is not recognised, but "farsi" is an
        // alias for "fa".
        var o = StartupOptions.Parse(new[] { "--DEMO", "--add-url", " https://e.com/a ", "--progress", "0", "--lang", "EN-us" });
        Assert.True(o.Demo);
        Assert.Equal("https://e.com/a", o.AddUrl);
        Assert.Null(o.ProgressId);
        Assert.Equal("en", o.Language);
        Assert.Equal(7UL, StartupOptions.Parse(new[] { "--progress", "7" }).ProgressId);
        Assert.Null(StartupOptions.NormalizeLanguage("en_US"));
        Assert.Equal("fa", StartupOptions.NormalizeLanguage("farsi"));
    }
}
