using System.Text.Json;

namespace Alvavan.UI.Services;

/// <summary>Whether the browser extension has made contact.</summary>
public enum ExtensionPresenceState
{
    /// <summary>Not verified: the question could not be asked or answered.</summary>
    Unknown,
    Connected,
    NeverSeen,
}

/// <summary>What the presence probe found: the state, when the extension's host was last seen,
/// and why the state is <see cref="ExtensionPresenceState.Unknown"/> when the probe knows.</summary>
public sealed record ExtensionPresenceReport(
    ExtensionPresenceState State,
    DateTimeOffset? LastSeenUtc,
    string? Detail)
{
    /// <summary>
    /// Reads the daemon's native-host status (<c>{ "host_connected": bool, "last_seen_ms": long|null }</c>):
    /// a host connected now, or seen since the daemon started, means the extension is there.
    /// </summary>
    public static ExtensionPresenceReport FromNativeHostStatus(JsonElement status)
    {
        var connected = status.TryGetProperty("host_connected", out var c) && c.ValueKind == JsonValueKind.True;
        DateTimeOffset? lastSeen = status.TryGetProperty("last_seen_ms", out var s)
                                  && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var ms)
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : null;
        return connected || lastSeen is not null
            ? new ExtensionPresenceReport(ExtensionPresenceState.Connected, lastSeen, null)
            : new ExtensionPresenceReport(ExtensionPresenceState.NeverSeen, null, null);
    }
}

/// <summary>Asks whether the browser extension has made contact; called on the UI thread.</summary>
public interface IExtensionPresenceProbe
{
    ExtensionPresenceReport Check();
}
