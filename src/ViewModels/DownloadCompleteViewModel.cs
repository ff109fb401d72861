/*
 * Backs the dialog shown after a download finishes, taking the finished row from the store once at
 * construction and offering open, open-with, open-folder and close commands. Open and open-with
 * first ask the daemon client for the file's path; open tries the local launcher and falls back to
 * asking the daemon to open the file. Open always acknowledges the row, open-with only when a path
 * was found, and open-folder only when the reveal call returned. Each command ends by passing
 * RequestClose to the dispatch action, so CloseRequested fires wherever that action runs it.
 * OnClosed persists the "don't show again" choice.
 */
using System.Threading.Tasks;
using Avalonia.Media;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>The download-complete dialog's state and commands. The window only presents this.</summary>
public sealed class DownloadCompleteViewModel : ViewModelBase
{
    private readonly AppStateStore _store;
    private readonly DaemonClient _client;
    private readonly IUiLogService _log;
    private readonly IUiSettingsStore _settings;
    private readonly IFileLauncher _launcher;
    /// <summary>
    /// Every await uses ConfigureAwait(false), so continuations may run off the UI thread; store
    /// updates, row changes and the close request are all routed through this action.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly ulong _downloadId;

    private bool _dontShowAgain;

    public DownloadCompleteViewModel(
        AppStateStore store,
        DaemonClient client,
        IUiLogService log,
        IUiSettingsStore settings,
        IFileLauncher launcher,
        UiStrings strings,
        FlowDirection flowDirection,
        ulong downloadId,
        Action<Action>? dispatch = null)
    {
        _store = store;
        _client = client;
        _log = log;
        _settings = settings;
        _launcher = launcher;
        // Without a supplied action, work is posted to the Avalonia UI thread; a caller may pass
        // one that runs the action immediately instead.
        _dispatch = dispatch ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
        _downloadId = downloadId;
        T = strings;
        FlowDirection = flowDirection;
        // A one-time snapshot: null when no row has this id, and rows added to the store later are
        // not picked up.
        Target = store.Downloads.FirstOrDefault(d => d.Id == downloadId);

        OpenCommand = RelayCommand.FromAsync(OpenAsync);
        OpenWithCommand = RelayCommand.FromAsync(OpenWithAsync);
        OpenFolderCommand = RelayCommand.FromAsync(OpenFolderAsync);
        CloseCommand = new RelayCommand(RequestClose);
    }

    public UiStrings T { get; }
    public FlowDirection FlowDirection { get; }

    /// <summary>The completed row, or null when it was not in the store when the dialog opened.</summary>
    public DownloadItemViewModel? Target { get; }

    public string SizeText
    {
        get
        {
            var t = Target;
            // An empty string is returned when there is no row or its total size is unknown.
            if (t is null || t.TotalBytes is null)
                return "";
            return $"{t.SizeStr} · {t.SizeExactStr} {T.PrBytes}";
        }
    }

    public bool CanOpenWith => _launcher.CanOpenWith;

    public bool DontShowAgain
    {
        get => _dontShowAgain;
        set => Set(ref _dontShowAgain, value);
    }

    public RelayCommand OpenCommand { get; }
    public RelayCommand OpenWithCommand { get; }
    public RelayCommand OpenFolderCommand { get; }
    public RelayCommand CloseCommand { get; }

    public event Action? CloseRequested;

    /// <summary>Records a "don't show again" choice when the dialog goes away.</summary>
    public void OnClosed()
    {
        if (!DontShowAgain)
            return;
        var settings = _settings.Load();
        // When the setting is already off, nothing is saved and nothing is logged.
        if (!settings.ShowDownloadCompleteDialog)
            return;
        _settings.Save(settings with { ShowDownloadCompleteDialog = false });
        _log.Log("download_complete_dialog_disabled");
    }

    private void RequestClose() => CloseRequested?.Invoke();

    private async Task OpenAsync()
    {
        _log.Log("download_complete_open_requested");
        var path = await ResolvePathAsync().ConfigureAwait(false);
        // Short-circuits, so a missing path, a launcher that cannot launch, or a failed TryOpen
        // all fall back to the daemon.
        var opened = path is not null && _launcher.CanLaunch && _launcher.TryOpen(path);
        if (!opened)
            await DaemonOpenAsync().ConfigureAwait(false);
        // Runs even when the daemon fallback failed, because that failure is swallowed.
        Acknowledge();
        _dispatch(RequestClose);
    }

    private async Task OpenWithAsync()
    {
        _log.Log("download_complete_open_with_requested");
        var path = await ResolvePathAsync().ConfigureAwait(false);
        // Without a path nothing opens and nothing is acknowledged, yet the dialog still closes;
        // the result of TryOpenWith is not checked.
        if (path is not null)
        {
            _launcher.TryOpenWith(path);
            Acknowledge();
        }

        _dispatch(RequestClose);
    }

    private async Task OpenFolderAsync()
    {
        _log.Log("download_complete_open_folder_requested");
        try
        {
            // If the daemon call throws one of the two caught errors, Acknowledge is skipped, but
            // the dialog still closes.
            await _client.RevealDownloadFileAsync(_downloadId).ConfigureAwait(false);
            Acknowledge();
        }
        catch (Exception error) when (error is DaemonErrorException or DaemonUnavailableException)
        {
        }

        _dispatch(RequestClose);
    }

    private async Task<string?> ResolvePathAsync()
    {
        try
        {
            var result = await _client.ResolveDownloadFileAsync(_downloadId).ConfigureAwait(false);
            // An absent path property or an empty string is treated the same as no path.
            return result.TryGetProperty("path", out var path) && path.GetString() is { Length: > 0 } resolved
                ? resolved : null;
        }
        catch (Exception error) when (error is DaemonErrorException or DaemonUnavailableException)
        {
            // Only a daemon error marks the row as missing; an unreachable daemon says nothing of
            // the file, and other exceptions propagate to the command.
            var row = Target;
            if (row is not null && error is DaemonErrorException)
                _dispatch(() => row.FileMissing = true);
            return null;
        }
    }

    private async Task DaemonOpenAsync()
    {
        try
        {
            // The daemon's reply is discarded; only success or one of the two caught errors
            // matters here.
            _ = await _client.OpenDownloadFileAsync(_downloadId).ConfigureAwait(false);
        }
        catch (Exception error) when (error is DaemonErrorException or DaemonUnavailableException)
        {
        }
    }

    /// <summary>
    /// The row is looked up by id again when the posted action runs, rather than reusing the Target
    /// snapshot taken at construction.
    /// </summary>
    private void Acknowledge() =>
        _dispatch(() => _store.AcknowledgeAiBadge(_store.RowById(_downloadId)));
}
