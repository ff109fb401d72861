using Alvavan.UI.Models;

namespace Alvavan.UI.Services;

/// <summary>The daemon half of the check: the self-test asks the daemon whether the extension's
/// native host has connected to it (<see cref="DaemonClient.NativeHostStatusAsync"/>).</summary>
public sealed partial class BrowserIntegrationChecker : IBrowserIntegrationChecker
{
    private readonly DaemonClient _daemon;

    public BrowserIntegrationChecker(DaemonClient daemon) => _daemon = daemon;

    public async Task<BrowserIntegrationReport> CheckAsync(BrowserIntegrationSignals signals)
    {
        var disk = await Task.Run(() => ReadRegistration(AppContext.BaseDirectory)).ConfigureAwait(false);
        var (daemonConnected, hostAnswered) = await AskDaemonAsync().ConfigureAwait(false);
        return BuildReport(signals, disk, daemonConnected, hostAnswered);
    }

    /// <summary>Whether the daemon answered, and whether it has heard from the host.</summary>
    private async Task<(bool DaemonConnected, bool HostAnswered)> AskDaemonAsync()
    {
        try
        {
            var status = await _daemon.NativeHostStatusAsync().ConfigureAwait(false);
            return (true, ExtensionPresenceReport.FromNativeHostStatus(status).State == ExtensionPresenceState.Connected);
        }
        catch (DaemonErrorException)
        {
            // The daemon is there but could not say.
            return (true, false);
        }
        catch (DaemonUnavailableException)
        {
            return (false, false);
        }
    }
}
