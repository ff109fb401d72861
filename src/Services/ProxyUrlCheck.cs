namespace Alvavan.UI.Services;

/// <summary>Pure proxy URL check: scheme ∈ {http, https, socks5, socks5h}, no
/// user info, non-empty host, port 1..65535. Returns the problem code the proxy
/// card shows, or null for a valid URL.</summary>
public static class ProxyUrlCheck
{
    public static readonly string[] AllowedSchemes = { "http", "https", "socks5", "socks5h" };

    public static string? Validate(string? url)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0) return "proxy_missing_url";
        var sep = u.IndexOf("://", StringComparison.Ordinal);
        // Zero rejects an empty scheme such as "://host:8080"; -1 means there is no separator at
        // all.
        if (sep <= 0) return "proxy_malformed";
        if (Array.IndexOf(AllowedSchemes, u[..sep].ToLowerInvariant()) < 0) return "proxy_unsupported_scheme";
        var rest = u[(sep + 3)..];
        // Any '@' after the scheme counts as user info, even inside a path or query.
        if (rest.Contains('@')) return "proxy_malformed";
        var authority = rest.Split('/', '?', '#')[0];
        var colon = authority.LastIndexOf(':');
        if (colon < 0) return "proxy_invalid_port";
        if (colon == 0) return "proxy_malformed";
        return int.TryParse(authority[(colon + 1)..], out var port) && port is >= 1 and <= 65535
            ? null : "proxy_invalid_port";
    }
}
