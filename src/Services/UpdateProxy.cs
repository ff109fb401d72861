using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Alvavan.UI.Services;

// Proxy plumbing for ALVAVAN's update channel. The HTTP clients for version probes
// and downloads read Current when they (re)build; they never reach for a
// process-wide WebRequest.DefaultWebProxy. Callers pass every new resolution to
// Remember.

/// <summary>
/// The UI's copy of the daemon's resolved update proxy - mode, address, the
/// `bypass` list and `has_password`. The UI *consumes* this; it never
/// recomputes it and never stores the password.
/// </summary>
public sealed record ProxyChoice(string Mode, string Url, IReadOnlyList<string> Bypass,
    bool HasPassword)
{
    /// <summary>Today's behaviour, and the fallback whenever the daemon cannot be asked.</summary>
    public static ProxyChoice System { get; } =
        new("system", "", Array.Empty<string>(), false);

    public bool IsManual => string.Equals(Mode, "manual", StringComparison.Ordinal);
    public bool IsDirect => string.Equals(Mode, "direct", StringComparison.Ordinal);

    /// <summary>
    /// A manual proxy the UI cannot supply credentials to.
    /// </summary>
    public bool NeedsCredentialsWeCannotSupply => IsManual && HasPassword;

    /// <summary>
    /// Covers every field that can change what an update round *would* do - the
    /// mode, the address, whether credentials are involved and the bypass list.
    /// </summary>
    public string Signature =>
        string.Join('\0', Mode, Url.Trim(), HasPassword ? "pw" : "-",
            string.Join(',', Bypass));

    /// <summary>
    /// Defensive parse of the daemon's resolved proxy `result`. Anything
    /// unrecognised degrades to <see cref="System"/>.
    /// </summary>
    public static ProxyChoice FromJson(JsonElement result)
    {
        // TryGetProperty throws when result is not a JSON object, so a string, array or null
        // payload reaches the catch and yields System.
        try
        {
            var mode = result.TryGetProperty("mode", out var m)
                && m.ValueKind == JsonValueKind.String
                ? (m.GetString() ?? "system")
                : "system";
            // An unknown mode such as "pac", or a JSON null mode, becomes "system". IsManual and
            // IsDirect compare ordinally, so only these exact lowercase spellings reach them.
            if (mode is not ("system" or "direct" or "manual")) mode = "system";
            var url = result.TryGetProperty("url", out var u)
                && u.ValueKind == JsonValueKind.String
                ? (u.GetString() ?? "")
                : "";
            // Only a JSON true counts. The string "true" or the number 1 leaves HasPassword false.
            var hasPassword = result.TryGetProperty("has_password", out var hp)
                && hp.ValueKind == JsonValueKind.True;
            var bypass = new List<string>();
            if (result.TryGetProperty("bypass", out var b) && b.ValueKind == JsonValueKind.Array)
                foreach (var item in b.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { } s
                        && !string.IsNullOrWhiteSpace(s))
                        bypass.Add(s.Trim());
            // The url is kept untrimmed. Signature and DotNetAddress trim it, so surrounding
            // whitespace neither triggers a rebuild nor reaches .NET.
            return new ProxyChoice(mode, url, bypass, hasPassword);
        }
        catch { return System; }
    }
}

public static class UpdateProxy
{
    private static readonly object Gate = new();
    private static ProxyChoice _current = ProxyChoice.System;

    /// <summary>The last resolution this session applied.</summary>
    public static ProxyChoice Current { get { lock (Gate) return _current; } }

    /// <summary>
    /// Record a resolution. <c>null</c> is treated as
    /// <see cref="ProxyChoice.System"/>.
    /// </summary>
    public static void Remember(ProxyChoice? choice)
    {
        lock (Gate) _current = choice ?? ProxyChoice.System;
    }

    /// <summary>
    /// ALVAVAN's proxy grammar (`http://`, `https://`, `socks5://`, `socks5h://`) →
    /// the address string .NET's <see cref="System.Net.WebProxy"/> wants.
    /// `socks5h://` is the one that needs work: .NET does not speak `socks5h`,
    /// so the scheme is degraded to `socks5://`. Everything else passes through
    /// untouched.
    /// </summary>
    /// <returns><c>null</c> for an empty address.</returns>
    [SuppressMessage("Major Bug", "S3994:URI parameters should not be strings",
        Justification = "ALVAVAN's proxy grammar is strings end to end; a Uri round-trip would strip the userinfo a user typed and mangle hostname-only proxies.")]
    public static string? DotNetAddress(string url)
    {
        var trimmed = (url ?? "").Trim();
        if (trimmed.Length == 0) return null;
        // Reject a scheme-less address outright: .NET's UriKind.Absolute accepts
        // "host:port" as URL "host" with scheme "host" (it reads the first colon
        // as a scheme delimiter), which would look like a usable proxy.
        var cut = trimmed.IndexOf("://", StringComparison.Ordinal);
        // A cut of 0 means an empty scheme, as in "://host:8080", and -1 means no scheme at all.
        // Both give no proxy.
        if (cut <= 0) return null;
        var rest = trimmed[(cut + 3)..];
        if (rest.Length == 0) return null;
        return trimmed.Substring(0, cut).ToLowerInvariant() == "socks5h"
            ? "socks5://" + rest
            : trimmed;
    }

    /// <summary>
    /// <c>true</c> for a URL that says <c>socks5h://</c> but whose HTTP tier
    /// cannot truthfully be remote-DNS: .NET's SOCKS path resolves hostnames
    /// locally. False for every other scheme, including plain socks5.
    /// </summary>
    [SuppressMessage("Major Bug", "S3994:URI parameters should not be strings",
        Justification = "ALVAVAN's proxy grammar is strings end to end; a Uri round-trip would strip the userinfo a user typed and mangle hostname-only proxies.")]
    public static bool IsDegradedFromSocks5h(string url) =>
        (url ?? "").Trim().StartsWith("socks5h://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Translate the daemon's bypass list into the
    /// <see cref="System.Net.WebProxy.BypassList"/> regexes the managed
    /// <see cref="System.Net.Http.SocketsHttpHandler"/> reads. Empty entries are
    /// dropped rather than thrown.
    /// </summary>
    public static string[] BypassRegexes(IEnumerable<string>? hosts)
    {
        if (hosts is null) return [];
        var regexes = new List<string>();
        foreach (var raw in hosts)
        {
            // A trailing slash on a bypass host is stripped, so "example.com/" still matches. An
            // entry that is blank after trimming is skipped.
            var entry = (raw ?? "").Trim().Trim('/').ToLowerInvariant();
            if (entry.Length == 0) continue;
            if (entry.StartsWith('.'))
            {
                // Leading-dot = the apex AND any deeper subdomain.
                var suffix = Regex.Escape(entry[1..]);
                // A bare "." leaves no suffix. Skipping it avoids a pattern that would name no
                // host.
                if (suffix.Length == 0) continue;
                regexes.Add("^[a-z][a-z0-9+.\\-]*://([^/@:]+\\.)?" + suffix + "(:\\d+)?$");
            }
            else
            {
                // An entry without a leading dot matches only that exact host, on any scheme and
                // with or without a port.
                regexes.Add("^[a-z][a-z0-9+.\\-]*://" + Regex.Escape(entry) + "(:\\d+)?$");
            }
        }
        return [.. regexes];
    }

    /// <summary>
    /// Configure a client handler per the resolved proxy:
    /// <list type="bullet">
    /// <item><description><c>system</c>: <c>UseProxy = true</c>,
    /// <c>Proxy = null</c> - the platform's default proxy.</description></item>
    /// <item><description><c>direct</c>: <c>UseProxy = false</c>,
    /// <c>Proxy = null</c>.</description></item>
    /// <item><description><c>manual</c>: <c>UseProxy = true</c>,
    /// <c>Proxy = new WebProxy(DotNetAddress(url), false,
    /// BypassRegexes(bypass))</c>.</description></item>
    /// </list>
    /// Any address .NET cannot take yields no proxy - plain direct - rather than
    /// an exception.
    /// </summary>
    public static void Apply(System.Net.Http.SocketsHttpHandler handler, ProxyChoice? choice)
    {
        choice ??= ProxyChoice.System;
        if (choice.IsDirect)
        {
            handler.UseProxy = false;
            handler.Proxy = null;
            return;
        }
        if (!choice.IsManual)
        {
            handler.UseProxy = true;
            handler.Proxy = null;
            return;
        }
        var address = DotNetAddress(choice.Url);
        // A manual address .NET rejects turns proxying off rather than falling back to the
        // platform proxy.
        if (address is null || !Uri.TryCreate(address, UriKind.Absolute, out var uri))
        {
            handler.UseProxy = false;
            handler.Proxy = null;
            return;
        }
        handler.UseProxy = true;
        handler.Proxy = new System.Net.WebProxy(
            uri,
            BypassOnLocal: false,
            BypassRegexes(choice.Bypass));
    }
}

/// <summary>
/// Long-lived HTTP clients for ALVAVAN's update channel: one for version probes and
/// one for downloads, both applying the resolved proxy. A client is rebuilt
/// whenever the proxy signature changes since its last build, so a settings
/// change takes effect without an app restart. Rebuilding abandons the old
/// instance without disposing it: a probe/download already in flight may still
/// hold that reference.
/// </summary>
public static class UpdateHttpClients
{
    private static readonly object Gate = new();
    private static string _signature = "";
    private static HttpClient? _manifest;
    private static HttpClient? _package;

    public static HttpClient Manifest() => Get(true);
    public static HttpClient Package() => Get(false);

    private static HttpClient Get(bool manifest)
    {
        // Current is read before taking this class's Gate, so the two Gate locks are never held
        // together.
        var choice = UpdateProxy.Current;
        lock (Gate)
        {
            // Any change in mode, trimmed address, password flag or bypass list drops both
            // clients. Each client is then rebuilt lazily on its next request.
            if (_signature != choice.Signature)
            {
                _manifest = null;
                _package = null;
                _signature = choice.Signature;
            }
            if (manifest)
                return _manifest ??= Build(TimeSpan.FromSeconds(15), choice);
            return _package ??= Build(TimeSpan.FromMinutes(10), choice);
        }
    }

    private static HttpClient Build(TimeSpan timeout, ProxyChoice choice)
    {
        // With redirects off, a 3xx response comes back to the caller as is instead of being
        // followed by the handler.
        var handler = new System.Net.Http.SocketsHttpHandler { AllowAutoRedirect = false };
        UpdateProxy.Apply(handler, choice);
        return SafeUpdateHttp.WithUpdateUserAgent(new HttpClient(handler)
        {
            Timeout = timeout,
        });
    }
}
