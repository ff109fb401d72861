namespace Alvavan.UI.Services;

public enum PlaylistLinkKind
{
    None,
    Playlist,
    VideoInPlaylist,
}

/// <summary>
/// Whether an add-download URL points at a whole playlist/channel/setlist (rendered as a workflow
/// choice) rather than a single downloadable item. Classification is hostname + known path shape —
/// never HTTP or yt-dlp per keystroke.
/// </summary>
public static class PlaylistUrl
{
    /// <summary>Looks-like playlist URL only — host + path shape, no network reads.</summary>
    public static PlaylistLinkKind Classify(string url)
    {
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return PlaylistLinkKind.None;
        }

        var host = uri.Host.ToLowerInvariant();
        // Trailing slashes are ignored: "/@name/videos/" splits to ["@name", "videos"].
        var path = uri.AbsolutePath.TrimEnd('/');
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Matches the domain or any subdomain ("music.youtube.com"), but not "notyoutube.com",
        // because a dot must precede the domain.
        static bool Under(string host, string domain) => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);
        string First() => segments.Length == 0 ? "" : segments[0].ToLowerInvariant();

        if (Under(host, "youtube.com"))
        {
            var list = QueryValue(uri.Query, "list");
            if (First() == "playlist")
                return list.Length > 0 ? PlaylistLinkKind.Playlist : PlaylistLinkKind.None;
            // Watch links count only with a list id, and ids starting "RD" are treated as single
            // videos.
            if (First() == "watch")
                return list.Length > 0 && !list.StartsWith("RD", StringComparison.Ordinal)
                    ? PlaylistLinkKind.VideoInPlaylist
                    : PlaylistLinkKind.None;
            // Channel hubs and their videos/shorts/streams/playlists tabs are channel feeds.
            var isChannelHub = First().StartsWith('@') || First() is "channel" or "c" or "user";
            // A handle hub is one segment ("/@name"); a channel, c or user hub is two
            // ("/channel/ID"). One more segment is allowed only for the videos, shorts, streams or
            // playlists tab, so "/@name/videos" is a Playlist and "/@name/community" is None.
            var sectionIndex = First().StartsWith('@') ? 1 : 2;
            var tab = segments.Length == 0 ? "" : segments[^1].ToLowerInvariant();
            return isChannelHub
                && segments.Length >= sectionIndex
                && (segments.Length == sectionIndex
                    || (segments.Length == sectionIndex + 1 && tab is "videos" or "shorts" or "streams" or "playlists"))
                ? PlaylistLinkKind.Playlist
                : PlaylistLinkKind.None;
        }
        if (Under(host, "aparat.com") && First() == "playlist" && segments.Length == 2)
            return PlaylistLinkKind.Playlist;
        // Matches exactly three segments shaped "/user/sets/name".
        if (Under(host, "soundcloud.com") && segments.Length == 3 && segments[1].ToLowerInvariant() == "sets")
            return PlaylistLinkKind.Playlist;
        if (Under(host, "vimeo.com") && segments.Length == 2 && First() is "showcase" or "album")
            return PlaylistLinkKind.Playlist;
        if (Under(host, "dailymotion.com") && segments.Length == 2 && First() == "playlist")
            return PlaylistLinkKind.Playlist;
        return PlaylistLinkKind.None;
    }

    /// <summary>The playlist a YouTube watch-in-playlist URL belongs to, so the Jump action can
    /// expand "the playlist you came from" without a second page read.</summary>
    public static string? PlaylistOf(string url)
    {
        if (Classify(url) != PlaylistLinkKind.VideoInPlaylist
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        var id = QueryValue(uri.Query, "list");
        // The id is re-checked after unescaping: 1 to 128 ASCII letters, digits, '-' or '_', so
        // the rebuilt URL cannot carry extra query parts.
        if (id.Length is <= 0 or > 128 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            return null;
        return $"https://www.youtube.com/playlist?list={id}";
    }

    /// <summary>The lowercased, www-stripped host of a URL, or "" when it isn't an absolute one — the
    /// source-site label on Windows toast notifications.</summary>
    public static string HostOf(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri))
            return "";
        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }

    private static string QueryValue(string query, string key)
    {
        // The first pair whose name matches exactly, case-sensitively, wins; a bare "list" with no
        // '=' yields "", as does a missing key.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = pair.IndexOf('=');
            var name = cut < 0 ? pair : pair[..cut];
            if (!string.Equals(name, key, StringComparison.Ordinal))
                continue;
            return cut < 0 ? "" : Uri.UnescapeDataString(pair[(cut + 1)..]);
        }
        return "";
    }
}
