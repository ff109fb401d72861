namespace Alvavan.UI.Services;

/// <summary>
/// Presence from the daemon, which sees the extension's native host connect. The question is
/// asked on a worker and waited for at most <see cref="Bound"/>, since the caller is the UI thread;
/// a daemon error or an unreachable daemon throws, and the caller shows Unknown.
/// </summary>
public sealed class DaemonExtensionPresenceProbe : IExtensionPresenceProbe
{
    private static readonly TimeSpan Bound = TimeSpan.FromMilliseconds(1500);
    private readonly DaemonClient _daemon;

    public DaemonExtensionPresenceProbe(DaemonClient daemon) => _daemon = daemon;

    public ExtensionPresenceReport Check()
    {
        using var cts = new CancellationTokenSource(Bound);
        var ask = Task.Run(() => _daemon.NativeHostStatusAsync(cts.Token));
        // A late answer is dropped; the next refresh asks again.
        if (!ask.Wait(Bound))
            return new ExtensionPresenceReport(ExtensionPresenceState.Unknown, null, "daemon_timeout");
        return ExtensionPresenceReport.FromNativeHostStatus(ask.Result);
    }
}
