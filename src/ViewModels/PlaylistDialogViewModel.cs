using System.Collections.ObjectModel;
using System.Globalization;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>How the playlist sheet ended.</summary>
public enum PlaylistDialogOutcome
{
    /// <summary>The chosen videos were handed to the daemon.</summary>
    Added,
    /// <summary>The user closed the sheet without adding.</summary>
    Cancelled,
    /// <summary>The daemon found a single item, not a list; the URL goes back to Add URL.</summary>
    NotAPlaylist,
}

/// <summary>
/// The playlist sheet: reads the list through the daemon, shows one <see cref="PlaylistRowViewModel"/>
/// per video, and adds the ticked ones with the chosen quality into the chosen folder. Daemon
/// replies arrive off the UI thread and reach bound state through the dispatch delegate; a reply
/// for a load that was since replaced or abandoned is dropped.
/// </summary>
public sealed class PlaylistDialogViewModel : ViewModelBase
{
    private const string NotAPlaylistCode = "not_a_playlist";
    private const string Source = "playlist";

    private readonly DaemonClient _client;
    private readonly IUiLogService _log;
    private readonly Func<UiStrings> _strings;
    private readonly Func<IFolderPicker> _folderPicker;
    private readonly Action<Action> _dispatch;
    private readonly bool _isDemo;
    /// <summary>The entries behind <see cref="Rows"/>, index for index: the daemon gets the raw titles.</summary>
    private readonly List<PlaylistEntryDto> _entries = new();

    /// <summary>Identifies the current load; replaced by every load and cancelled by Abandon.</summary>
    private CancellationTokenSource? _load;
    private string _url = "";
    private PlaylistProbeDto? _probe;
    private bool _isLoading;
    private bool _isAdding;
    private Func<UiStrings, string>? _error;
    private Func<UiStrings, string>? _addError;
    private IReadOnlyList<PlaylistQualityChoice> _qualities = Array.Empty<PlaylistQualityChoice>();
    private PlaylistQualityChoice? _selectedQuality;
    private string _saveDir = "";
    private bool _makeFolder = true;
    private bool _numberFiles = true;

    public PlaylistDialogViewModel(DaemonClient client, IUiLogService log, Func<UiStrings> strings,
        Func<IFolderPicker> folderPicker, Action<Action> dispatch, bool isDemo)
    {
        _client = client;
        _log = log;
        _strings = strings;
        _folderPicker = folderPicker;
        _dispatch = dispatch;
        _isDemo = isDemo;
        SelectAllCommand = new RelayCommand(() => SetAllChecks(true));
        SelectNoneCommand = new RelayCommand(() => SetAllChecks(false));
        AddCommand = RelayCommand.FromAsync(() => AddAsync(hold: true), () => CanAdd);
        AddStartCommand = RelayCommand.FromAsync(() => AddAsync(hold: false), () => CanAdd);
        BrowseFolderCommand = RelayCommand.FromAsync(BrowseFolderAsync);
        RetryCommand = new RelayCommand(() => _ = LoadAsync(_url, SaveDir), () => CanRetry);
        CancelCommand = new RelayCommand(() => Finished?.Invoke(PlaylistDialogOutcome.Cancelled, _url));
    }

    /// <summary>Raised once per load with how the sheet ended and the URL it was opened on; may
    /// be raised off the UI thread.</summary>
    public event Action<PlaylistDialogOutcome, string>? Finished;

    public UiStrings T => _strings();

    public ObservableCollection<PlaylistRowViewModel> Rows { get; } = new();

    public RelayCommand SelectAllCommand { get; }
    public RelayCommand SelectNoneCommand { get; }
    /// <summary>Adds the ticked videos to the queue without starting them.</summary>
    public RelayCommand AddCommand { get; }
    /// <summary>Adds the ticked videos and lets the queue start them.</summary>
    public RelayCommand AddStartCommand { get; }
    public RelayCommand BrowseFolderCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand CancelCommand { get; }

    public bool IsLoading => _isLoading;

    /// <summary>The probe failed (or demo mode has no daemon to ask); <see cref="ErrorText"/> says why.</summary>
    public bool IsFailed => _error is not null;

    public string ErrorText => _error?.Invoke(T) ?? "";

    /// <summary>Retry is offered after a failed probe; demo mode has nothing to retry.</summary>
    public bool CanRetry => IsFailed && !_isDemo;

    public bool IsEmpty => _probe is not null && _entries.Count == 0;

    public bool IsReady => _probe is not null && _entries.Count > 0;

    /// <summary>The playlist's own title, or the untitled label.</summary>
    public string PlaylistTitle =>
        string.IsNullOrWhiteSpace(_probe?.Title) ? T.PlUntitled : _probe!.Title.Trim();

    /// <summary>"Uploader · 24 videos · 1 h 12 min": the parts that are known.</summary>
    public string SummaryText
    {
        get
        {
            if (_probe is null)
            {
                return "";
            }
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(_probe.Uploader))
            {
                parts.Add(_probe.Uploader.Trim());
            }
            parts.Add(Counted(_entries.Count, T.PlVideosOne, T.PlVideosFmt));
            var seconds = _entries.Where(e => e.Available).Sum(e => (decimal)(e.DurationSecs ?? 0));
            if (seconds > 0)
            {
                var minutes = (long)(seconds / 60);
                parts.Add(minutes >= 60
                    ? string.Format(T.PlDurHmFmt, Digits(minutes / 60), Digits(minutes % 60))
                    : string.Format(T.PlDurMFmt, Digits(minutes)));
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>"12 of 24 selected": ticked rows out of the rows that can be ticked.</summary>
    public string SelectedCountText =>
        string.Format(T.PlSelectedFmt, Digits(SelectedCount), Digits(Rows.Count(r => r.IsAvailable)));

    /// <summary>How many videos are unavailable and will be skipped; empty when none.</summary>
    public string SkippedText
    {
        get
        {
            var skipped = Rows.Count(r => r.IsUnavailable);
            return skipped == 0 ? "" : Counted(skipped, T.PlSkippedOne, T.PlSkippedFmt);
        }
    }

    public bool HasSkipped => Rows.Any(r => r.IsUnavailable);

    /// <summary>
    /// Set when the daemon listed only the start of the playlist: how many are shown when the
    /// daemon knows the full count, else the plain large-playlist note.
    /// </summary>
    public string TruncatedText => _probe is not { Truncated: true } probe
        ? ""
        : probe.TotalCount is not null
            ? string.Format(T.PlTruncatedFmt, Digits(_entries.Count))
            : T.PlLarge;

    public bool HasTruncatedNote => _probe is { Truncated: true };

    public IReadOnlyList<PlaylistQualityChoice> Qualities
    {
        get => _qualities;
        private set => Set(ref _qualities, value);
    }

    public PlaylistQualityChoice? SelectedQuality
    {
        get => _selectedQuality;
        set => Set(ref _selectedQuality, value);
    }

    /// <summary>The folder the videos are saved into; empty lets the daemon use its default.</summary>
    public string SaveDir
    {
        get => _saveDir;
        set => Set(ref _saveDir, value ?? "");
    }

    /// <summary>Saves into a subfolder named after the playlist.</summary>
    public bool MakeFolder
    {
        get => _makeFolder;
        set => Set(ref _makeFolder, value);
    }

    /// <summary>Prefixes each file name with its playlist position.</summary>
    public bool NumberFiles
    {
        get => _numberFiles;
        set => Set(ref _numberFiles, value);
    }

    /// <summary>"Add 12": the count the add will hand over.</summary>
    public string AddButtonText => string.Format(T.PlAddFmt, Digits(SelectedCount));

    public bool IsAdding => _isAdding;

    public bool CanAdd => IsReady && !_isAdding && SelectedCount > 0;

    public bool HasAddError => _addError is not null;

    public string AddErrorText => _addError?.Invoke(T) ?? "";

    private int SelectedCount => Rows.Count(r => r.IsChecked);

    /// <summary>
    /// Starts reading the playlist; not awaited by the opener. A single-item URL ends the sheet
    /// with <see cref="PlaylistDialogOutcome.NotAPlaylist"/>; any other daemon failure stays in
    /// the sheet with Retry.
    /// </summary>
    public async Task LoadAsync(string url, string defaultSaveDir)
    {
        _load?.Cancel();
        var load = new CancellationTokenSource();
        _load = load;
        _url = url;
        _dispatch(() =>
        {
            if (_load != load)
            {
                return;
            }
            ClearDraft();
            SaveDir = defaultSaveDir;
            if (_isDemo)
            {
                _error = t => t.DemoActionNote;
            }
            else
            {
                _isLoading = true;
            }
            RaiseAll();
        });
        if (_isDemo)
        {
            return;
        }

        PlaylistProbeDto probe;
        try
        {
            probe = await _client.ProbePlaylistAsync(url, load.Token).ConfigureAwait(false);
        }
        catch (DaemonErrorException e) when (e.Message == NotAPlaylistCode)
        {
            if (!load.IsCancellationRequested)
            {
                _log.Log("playlist_not_a_playlist");
                Finished?.Invoke(PlaylistDialogOutcome.NotAPlaylist, url);
            }
            return;
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
            return;
        }
        catch (Exception e) when (e is DaemonErrorException or DaemonUnavailableException)
        {
            // A daemon code ("playlist_probe_failed" and the like) reads as the sheet's own error
            // line; an unreachable daemon shows its message as it is.
            _log.Log("playlist_probe_failed", e is DaemonErrorException ? e.Message : "daemon_unavailable");
            Func<UiStrings, string> error = e is DaemonErrorException ? t => t.PlError : _ => e.Message;
            _dispatch(() =>
            {
                if (_load != load)
                {
                    return;
                }
                _isLoading = false;
                _error = error;
                RaiseAll();
            });
            return;
        }

        _log.Log("playlist_probe_ok", probe.Entries.Count.ToString(CultureInfo.InvariantCulture));
        _dispatch(() =>
        {
            if (_load == load)
            {
                Fill(probe);
            }
        });
    }

    /// <summary>Drops the draft when the sheet is left: a load still running is cancelled and its
    /// reply ignored.</summary>
    public void Abandon()
    {
        _load?.Cancel();
        _load = null;
        ClearDraft();
        RaiseAll();
    }

    /// <summary>Re-reads every text in the current language; the quality list is rebuilt with
    /// the same choice kept.</summary>
    public void RefreshLanguage()
    {
        if (_probe is not null)
        {
            var selector = SelectedQuality?.Selector;
            Qualities = BuildQualities(_probe);
            SelectedQuality = Qualities.FirstOrDefault(q => q.Selector == selector) ?? Qualities.FirstOrDefault();
        }
        Raise(string.Empty);
    }

    private void Fill(PlaylistProbeDto probe)
    {
        _isLoading = false;
        _probe = probe;
        _entries.AddRange(probe.Entries);
        var width = probe.Entries.Count == 0
            ? 1
            : probe.Entries.Max(e => e.Index).ToString(CultureInfo.InvariantCulture).Length;
        foreach (var entry in probe.Entries)
        {
            Rows.Add(new PlaylistRowViewModel(entry, width, T.PlUntitled, OnRowChanged));
        }
        Qualities = BuildQualities(probe);
        SelectedQuality = Qualities.FirstOrDefault();
        RaiseAll();
    }

    /// <summary>
    /// The daemon's presets in its order: the "best" preset and audio-only ones get the UI's own
    /// wording, the rest keep the daemon's label. With no presets the one choice leaves the
    /// format to the daemon.
    /// </summary>
    private List<PlaylistQualityChoice> BuildQualities(PlaylistProbeDto probe)
    {
        var t = T;
        var list = probe.Presets
            .Select(p => new PlaylistQualityChoice(
                p.IsAudioOnly ? string.Format(t.PlQAudioFmt, p.Label)
                    : p.Id == "best" ? t.PlQBest
                    : p.Label,
                p.FormatSelector, p.Label))
            .ToList();
        if (list.Count == 0)
        {
            list.Add(new PlaylistQualityChoice(t.PlQBestAny, "", ""));
        }
        return list;
    }

    private void ClearDraft()
    {
        _probe = null;
        _entries.Clear();
        Rows.Clear();
        _isLoading = false;
        _isAdding = false;
        _error = null;
        _addError = null;
        _qualities = Array.Empty<PlaylistQualityChoice>();
        _selectedQuality = null;
    }

    private void SetAllChecks(bool value)
    {
        foreach (var row in Rows)
        {
            row.IsChecked = value;
        }
    }

    private void OnRowChanged()
    {
        Raise(nameof(SelectedCountText));
        Raise(nameof(AddButtonText));
        Raise(nameof(CanAdd));
        AddCommand.RaiseCanExecuteChanged();
        AddStartCommand.RaiseCanExecuteChanged();
    }

    private async Task BrowseFolderAsync()
    {
        if (_folderPicker() is not { } picker)
        {
            return;
        }
        var path = await picker.PickFolderAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(path))
        {
            _dispatch(() => SaveDir = path);
        }
    }

    private async Task AddAsync(bool hold)
    {
        if (!CanAdd)
        {
            return;
        }
        var load = _load;
        var url = _url;
        var items = Rows.Zip(_entries)
            .Where(pair => pair.First.IsChecked)
            .Select(pair => new PlaylistItemDto(pair.First.Url, pair.Second.Title?.Trim() ?? "", pair.First.Index))
            .ToList();
        var request = new AddPlaylistRequestDto(
            items,
            SelectedQuality?.Selector ?? "",
            SelectedQuality?.Label ?? "",
            SaveDir,
            MakeFolder ? PlaylistTitle : "",
            NumberFiles,
            hold,
            Source);
        _isAdding = true;
        _addError = null;
        RaiseAdding();

        Func<UiStrings, string>? error = null;
        try
        {
            var ids = await _client.AddPlaylistAsync(request).ConfigureAwait(false);
            _log.Log("playlist_added", ids.Count.ToString(CultureInfo.InvariantCulture));
        }
        catch (DaemonErrorException e)
        {
            _log.Log("playlist_add_failed", e.Message);
            error = t => t.PlAddFailed;
        }
        catch (DaemonUnavailableException e)
        {
            _log.Log("playlist_add_failed", "daemon_unavailable");
            error = _ => e.Message;
        }

        _dispatch(() =>
        {
            // An add that finishes after the sheet was left changes nothing on screen.
            if (_load != load)
            {
                return;
            }
            _isAdding = false;
            _addError = error;
            RaiseAdding();
        });
        if (error is null && _load == load)
        {
            Finished?.Invoke(PlaylistDialogOutcome.Added, url);
        }
    }

    private void RaiseAdding()
    {
        Raise(nameof(IsAdding));
        Raise(nameof(CanAdd));
        Raise(nameof(HasAddError));
        Raise(nameof(AddErrorText));
        AddCommand.RaiseCanExecuteChanged();
        AddStartCommand.RaiseCanExecuteChanged();
    }

    private void RaiseAll()
    {
        // An empty name tells bindings that every property changed.
        Raise(string.Empty);
        AddCommand.RaiseCanExecuteChanged();
        AddStartCommand.RaiseCanExecuteChanged();
        RetryCommand.RaiseCanExecuteChanged();
    }

    private static string Digits(long n) => UiCulture.Digits(n.ToString(CultureInfo.InvariantCulture));

    private static string Counted(long n, string one, string other) =>
        string.Format(n == 1 ? one : other, Digits(n));
}
