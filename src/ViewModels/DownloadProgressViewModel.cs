using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public sealed class DownloadProgressViewModel : ViewModelBase
{
    private readonly AppStateStore _store;
    private readonly DaemonClient _client;
    private readonly IUiLogService _log;
    private readonly Action<Action> _dispatch;
    private readonly ulong _downloadId;
    private bool _revealedOnComplete;
    private bool _detached;
    private string? _prevStatus;
    private readonly bool _explicitStartContext;
    private DownloadItemViewModel? _target;
    private string? _lastLoggedStatus;
    private DateTime _lastSegmentRefreshUtc = DateTime.MinValue;
    public ObservableCollection<SegmentBarViewModel> Segments { get; } = new();
    public ObservableCollection<ChunkViewModel> Chunks { get; } = new();

    // Minimum spacing between per-segment REST polls; the progress panel otherwise
    // depends on the ~330 ms global change poll plus item events.
    private static readonly TimeSpan SegmentRefreshInterval = TimeSpan.FromSeconds(2);

    // How long the primary button stays disabled after a click before it re-enables
    // regardless of status updates. The worst case for a transition landing in the
    // broken state (going back to "paused" while running queue items redispatch)
    // costs ~2 s; 2 s left no headroom, 5 s does.
    public static readonly TimeSpan TransitionRecovery = TimeSpan.FromSeconds(5);

    public DownloadProgressViewModel(
        AppStateStore store,
        DaemonClient client,
        IUiLogService log,
        UiStrings strings,
        FlowDirection flowDirection,
        ulong downloadId,
        Action<Action>? dispatch = null,
        bool explicitStartContext = false)
    {
        _explicitStartContext = explicitStartContext;
        _store = store;
        _client = client;
        _log = log;
        // Without an injected dispatcher, callbacks from background awaits are posted to the
        // Avalonia UI thread. Every ConfigureAwait(false) continuation in this class relies on
        // this to touch bound state.
        _dispatch = dispatch ?? (a => Dispatcher.UIThread.Post(a));
        _downloadId = downloadId;
        T = strings;
        FlowDirection = flowDirection;

        PrimaryCommand = RelayCommand.FromAsync(PrimaryActionAsync, () => IsPrimaryActionReady);
        HideCommand = new RelayCommand(() => CloseRequested?.Invoke());
        CancelCommand = RelayCommand.FromAsync(CancelAsync);
        SetStatusTabCommand = new RelayCommand(() => SetTab("status"));
        SetLimitTabCommand = new RelayCommand(() => SetTab("limit"));
        SetDoneTabCommand = new RelayCommand(() => SetTab("done"));
        SetOnCompleteCommand = new RelayCommand(p => { OnCompleteAction = p as string ?? "nothing"; });

        // These subscriptions keep this instance alive through the store and the static UiCulture
        // event, so Detach must run when the window closes.
        _store.DownloadsChanged += OnDownloadsChanged;
        _store.Queue.PropertyChanged += OnQueuePropertyChanged;
        UiCulture.LanguageChanged += OnAppLanguageChanged;
        BindTarget();
        // Initial segments are a real fetch, bypassing the debounce window.
        _ = RefreshSegmentsAsync(force: true);
        _ = LoadSpeedLimitAsync();
    }

    private void OnQueuePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The handler can still run after Detach, for example a queued callback, so every entry
        // point checks _detached first.
        if (_detached) return;
        if (e.PropertyName != nameof(QueueStatusViewModel.QueueSuspended)) return;
        RaiseStateDerived();
    }

    private void RaiseStateDerived()
    {
        // Detect a maxconnections change (0 → N) and rebuild the bars.
        // Without this the window opens BEFORE the daemon resolves maxconnections=0,
        // the model caches _barsPlanned=0, and the user sees one grey bar forever.
        // ApplyBars is idempotent — recreates the collection only when the count
        // really changes, so the every-tick path stays cheap.
        if (_segmentRows.Count > 0
            && (Target?.SegmentCount ?? 0L) != _barsPlanned)
        {
            ApplyBars();
            Raise(nameof(HasSegments));
        }
        // The primary command's CanExecute reads _transitionPending, so it is re-queried on every
        // state change as well as when the flag clears.
        PrimaryCommand.RaiseCanExecuteChanged();
        Raise(nameof(PrimaryActionLabel));
        Raise(nameof(HasPrimaryAction));
        Raise(nameof(HasCancelAction));
        Raise(nameof(IsFileMissing));
        Raise(nameof(ShowsCompleted));
        Raise(nameof(QueueHint));
        Raise(nameof(HasQueueHint));
        Raise(nameof(HasNoRangeHint));
        Raise(nameof(NoRangeHint));
        Raise(nameof(ConnectionsDisplay));
        Raise(nameof(ConnectionsText));
        Raise(nameof(HeaderSizeText));
        Raise(nameof(RateText));
        Raise(nameof(EtaText));
        Raise(nameof(TotalSegmentCount));
        Raise(nameof(ActiveSegmentCount));
        Raise(nameof(RangeCapabilityCode));
        Raise(nameof(PrimaryActionTone));
        Raise(nameof(IsStopTone));
        Raise(nameof(IsGoTone));
        Raise(nameof(DownloadedTotalText));
        Raise(nameof(IsMedia));
        Raise(nameof(DisplayName));
        Raise(nameof(DisplayBadge));
        Raise(nameof(ShowHttpDetails));
        Raise(nameof(FragmentProgress));
        Raise(nameof(HasFragmentProgress));
        Raise(nameof(IsMerging));
        Raise(nameof(PhaseLabel));
        Raise(nameof(HasPhaseLabel));
        Raise(nameof(PercentText));
    }

    // Media download = yt-dlp driven (the extension wraps the page URL through the
    // bridge, handoff.url_kind:"media"). Canonical signal is the daemon's url_kind marker
    // — NOT a hardcoded hostname list — so YouTube, Vimeo, Dailymotion, any streaming
    // platform works the day it ships. Persian-RTL labels stay in place via the Lang key
    // below; only the title / filename / format badge change behaviour.
    public bool IsMedia => Target?.IsMedia ?? false;

    // Media rows show the extractor's title when there is one, everything else the
    // file name; both are middle-ellipsized.
    public string DisplayName =>
        Formatting.MiddleEllipsis(Target is { IsMedia: true, MediaTitle: { Length: > 0 } title }
                                  ? title
                                  : (Target?.Filename ?? ""),
                                  maxChars: 56, tail: 22);

    // Media rows show a badge derived from the media format label; regular downloads
    // fall back to the extension-derived badge.
    public string DisplayBadge => Target?.IsMedia == true
        ? MediaBadge()
        : (Target?.ExtBadge ?? "FILE");

    private string MediaBadge()
    {
        // The first token of MediaFormatLabel becomes the badge when it fits in
        // four characters.
        var label = Target?.MediaFormatLabel;
        if (string.IsNullOrWhiteSpace(label))
        {
            return "VID";
        }
        // Tokens split on space, middle dot or hyphen. Only a first token of 1–4 characters
        // becomes the badge, upper-cased; e.g. "mp4 · 1080p" gives "MP4" and "webm-audio" gives
        // "WEBM".
        var firstToken = label.Split(new[] { ' ', '·', '-' })[0].Trim();
        return firstToken.Length is > 0 and <= 4 ? firstToken.ToUpperInvariant() : "VID";
    }

    public bool ShowHttpDetails => !IsMedia;

    // Phase machine: while yt-dlp runs the row's status='merging'. The bar pins to 100%
    // until the on-complete event fires. The window surfaces this as a translated label
    // under the title — no separate UI surface.
    public bool IsMerging => Target?.IsMerging ?? false;

    // Per-fragment progress shown only when the extractor reported a total. Direct-file
    // yt-dlp streams (progressive MP4, MKV, WEBM, …) keep total=0, so FragmentProgress
    // stays "" and the UI hides the cell. Persian-Arabic / Latin digits mismatched within
    // RTL caused glyph reordering bugs in Avalonia's bidi path, so format the integers and
    // let UiCulture.Digits remap them — keeps digits glued even when sandwiched between RTL
    // words.
    public string FragmentProgress
    {
        get
        {
            var t = Target;
            if (t == null || !t.IsMedia || t.TotalFragments <= 0)
            {
                return "";
            }
            return UiCulture.Digits($"{t.DownloadedFragments} / {t.TotalFragments}");
        }
    }

    public bool HasFragmentProgress => FragmentProgress.Length > 0;

    // Concrete label for the current yt-dlp phase, used next to the percent so the panel
    // doesn't read as frozen mid-merge.
    public string PhaseLabel => !IsMerging ? "" : T.ProgMerging;

    public bool HasPhaseLabel => PhaseLabel.Length > 0;

    public UiStrings T { get; private set; }
    public FlowDirection FlowDirection { get; private set; }
    public ulong DownloadId => _downloadId;

    private void OnAppLanguageChanged()
    {
        _dispatch(() =>
        {
            if (_detached)
            {
                return;
            }
            T = UiStrings.For(UiCulture.Lang);
            FlowDirection = UiCulture.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // An empty property name tells bindings that every property changed, which re-reads
            // all localized text at once.
            Raise(string.Empty);
        });
    }

    public event Action? CloseRequested;
    public event Action<ulong>? CompleteDialogRequested;
    public event Action<string>? ClipboardRequested;

    public RelayCommand PrimaryCommand { get; }
    public RelayCommand HideCommand { get; }

    public DownloadItemViewModel? Target
    {
        get => _target;
        private set
        {
            if (Set(ref _target, value))
            {
                Raise(nameof(HasTarget));
                RaiseStateDerived();
            }
        }
    }

    public bool HasTarget => Target is not null;
    public bool HasSegments => Segments.Count > 0;
    public bool IsFileMissing => Target?.IsFileMissing == true;
    public bool ShowsCompleted => Target?.ShowsCompleted == true;

    public string PrimaryActionLabel
    {
        get
        {
            if (IsFileMissing)
            {
                return T.CmRedownload;
            }
            return Target?.Status switch
            {
                "downloading" => T.PgPause,
                "paused" => IsMedia
                    ? T.PgResume
                    : (Target?.ResumeCapable == true ? T.PgResume : T.ProgRestart),
                "queued" => _store.Queue.QueueSuspended && !_explicitStartContext
                    ? T.ProgResumeQueue
                    : T.ProgStartNow,
                "failed" => T.CmRetryNow,
                _ => T.PgPause,
            };
        }
    }

    public string PrimaryActionTone
    {
        get
        {
            if (IsFileMissing)
            {
                return "go";
            }
            return Target?.Status switch
            {
                "downloading" => "stop",
                "paused" or "queued" or "failed" => "go",
                _ => "accent",
            };
        }
    }

    public bool IsStopTone => PrimaryActionTone == "stop";
    /// <summary>
    /// Any tone other than "stop", including "accent", counts as go.
    /// </summary>
    public bool IsGoTone => PrimaryActionTone != "stop";
    public bool HasPrimaryAction =>
        Target?.Status is "downloading" or "paused" or "queued" or "failed"
        || IsFileMissing;
    public bool HasCancelAction =>
        Target?.Status is "downloading" or "queued" or "paused" or "failed"
        && !IsFileMissing;

    public string QueueHint
    {
        get
        {
            if (Target?.Status != "queued")
            {
                return "";
            }
            return _store.Queue.QueueSuspended && !_explicitStartContext
                ? T.ProgQueueSuspended
                : T.ProgWaitingSlot;
        }
    }

    public bool HasQueueHint => QueueHint.Length > 0;

    // The probe HEAD only fires once the row leaves "queued". Before that the
    // daemon has not asked the origin anything about Accept-Ranges, and showing
    // "no segmenting" at that point is a false negative that reads as broken.
    private bool IsProbed => Target is not null && Target.Status != "queued";

    public string RangeCapabilityCode
    {
        get
        {
            if (Target is not null && IsProbed)
            {
                return Target.SupportsRange ? "yes" : "no";
            }
            return "unknown";
        }
    }

    public bool HasNoRangeHint
    {
        get
        {
            if (IsMedia || !IsProbed || Target is null || Target.SupportsRange)
            {
                return false;
            }
            // zero-byte "downloads" (error pages saved as files) have no use for it.
            return Target.TotalBytes > 0 || Target.DownloadedBytes > 0;
        }
    }

    public string NoRangeHint => HasNoRangeHint ? T.ProgNoRange : "";

    public int TotalSegmentCount
    {
        get
        {
            if (Segments.Count > 0)
            {
                // After trimming, Segments can hold fewer entries than planned, for example when
                // only unfinished rows remain. Taking the maximum keeps the plan visible.
                return Math.Max(Segments.Count, _barsConnections);
            }
            var plannedOnItem = Target?.SegmentCount ?? 0L;
            // A plan of 0 or 1, or no target at all, counts as a single connection.
            return plannedOnItem > 1 ? (int)plannedOnItem : 1;
        }
    }

    // The daemon's state vocabulary is "downloading"; "active"/"pending" are
    // accepted too since spec copies of this shape have used them.
    private static bool IsActiveSegment(SegmentBarViewModel segment)
    {
        return segment.Status is "active" or "downloading" or "pending";
    }

    public int ActiveSegmentCount => Segments.Count(IsActiveSegment);

    // The one place the connections value is aggregated. Progress dialog,
    // row tooltip and (through the same DTO fields) the extension panel all
    // read from TotalSegmentCount / ActiveSegmentCount, so the numbers agree
    // as long as both the REST segment list and the row's SegmentCount are
    // refreshed from the same source — they are (this dialog polls ListSegments
    // every 2 s; the row only gets recomputed by the worker's coordinator event).
    public string ConnectionsText => UiCulture.Digits(ConnectionsDisplay);

    public string ConnectionsDisplay
    {
        get
        {
            if (Segments.Count == 0)
            {
                // No segments and no row plan: a single 1 here is a guess, and on a
                // download that simply has not been probed yet it is a wrong guess.
                var targetNoSegments = Target;
                if (targetNoSegments is null || !IsProbed)
                {
                    return "—";
                }
                // A server that cannot segment shows a single connection even if the row planned
                // more.
                if (!targetNoSegments.SegmentCapable || TotalSegmentCount <= 1)
                {
                    return "1";
                }
                return $"{TotalSegmentCount}";
            }

            var total = TotalSegmentCount;
            if (total <= 1)
            {
                return "1";
            }

            var active = ActiveSegmentCount;
            // The active/total form is shown only while downloading and at least one bar is live.
            // Otherwise only the total appears, e.g. "3 / 8" while running and "8" when paused.
            if (Target?.Status == "downloading" && active > 0)
            {
                return $"{active} / {total}";
            }
            return $"{total}";
        }
    }

    public string DownloadedTotalText
    {
        get
        {
            var t = Target;
            if (t is null)
            {
                return "—";
            }
            var done = UiCulture.Digits(Formatting.Bytes(t.DownloadedBytes));
            // A null TotalBytes means the size is unknown, which is different from a size of 0
            // bytes.
            var total = t.TotalBytes is { } b ? UiCulture.Digits(Formatting.Bytes(b)) : T.CapSizeUnknown;
            return $"{done} / {total}";
        }
    }

    private bool _openFolderWhenDone;
    public bool OpenFolderWhenDone
    {
        get => _openFolderWhenDone;
        set
        {
            if (Set(ref _openFolderWhenDone, value))
            {
                _log.Log("progress_open_folder_after_complete_toggled", value ? "true" : "false");
            }
        }
    }

    public void Detach()
    {
        // The flag is set before unsubscribing, so callbacks already queued through _dispatch see
        // it and return.
        _detached = true;
        _store.DownloadsChanged -= OnDownloadsChanged;
        _store.Queue.PropertyChanged -= OnQueuePropertyChanged;
        UiCulture.LanguageChanged -= OnAppLanguageChanged;
        if (_target is not null)
        {
            _target.PropertyChanged -= OnTargetPropertyChanged;
        }
    }

    private string _tab = "status";

    public string Tab
    {
        get => _tab;
        private set
        {
            if (Set(ref _tab, value))
            {
                Raise(nameof(IsStatusTab));
                Raise(nameof(IsLimitTab));
                Raise(nameof(IsDoneTab));
            }
        }
    }

    public bool IsStatusTab => Tab == "status";
    public bool IsLimitTab => Tab == "limit";
    public bool IsDoneTab => Tab == "done";
    public RelayCommand SetStatusTabCommand { get; }
    public RelayCommand SetLimitTabCommand { get; }
    public RelayCommand SetDoneTabCommand { get; }
    public RelayCommand CancelCommand { get; }

    private void SetTab(string tab)
    {
        Tab = tab;
        _log.Log("progress_tab_selected", tab);
    }

    private readonly double[] _speedHistory = new double[40];
    private int _speedCount;

    private void PushSpeedSample(double bytesPerSecond)
    {
        // The history is a fixed 40-slot window: the oldest sample is shifted out and the newest
        // goes in the last slot. Negative speeds are clamped to 0.
        Array.Copy(_speedHistory, 1, _speedHistory, 0, _speedHistory.Length - 1);
        _speedHistory[^1] = Math.Max(0, bytesPerSecond);
        // _speedCount stops at the window length; the spark drawing always plots all 40 slots
        // whatever its value.
        if (_speedCount < _speedHistory.Length) _speedCount++;
        Raise(nameof(SparkLine));
        Raise(nameof(SparkArea));
    }

    public Geometry? SparkLine => BuildSpark(false);
    public Geometry? SparkArea => BuildSpark(true);

    private Geometry? BuildSpark(bool closeArea)
    {
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            var n = _speedHistory.Length;
            // Peak speed plus 15 % headroom keeps the top of the line below the 34-unit height.
            // The floor of 1 avoids dividing by zero while every sample is 0; e.g. a peak of 1000
            // B/s gives a scale of 1150.
            var max = Math.Max(1, _speedHistory.Take(n).DefaultIfEmpty(0).Max()) * 1.15;
            // The 40 samples span 150 units of width, so point i sits at i*150/39.
            double X(int i) => n > 1 ? (i * 150.0) / (n - 1) : 0;
            double Y(int i) => 34 - (_speedHistory[i] / max) * 34;
            g.BeginFigure(new Point(X(0), Y(0)), closeArea);
            for (var i = 1; i < n; i++) g.LineTo(new Point(X(i), Y(i)));
            // Dropping to the bottom corners turns the line into a filled area under the curve.
            if (closeArea)
            {
                g.LineTo(new Point(150, 34));
                g.LineTo(new Point(0, 34));
            }
            g.EndFigure(closeArea);
        }
        return geo;
    }

    private void RebuildChunks()
    {
        Chunks.Clear();
        var t = Target;
        if (t is null)
        {
            return;
        }
        // Fill fraction follows the overall progress percent, so a queued row
        // reads as empty while the bar says 0 %.
        // A deterministic ~18 % sprinkle simulates "active segments in flight".
        var filledCells = t.ProgressPercent / 100.0 * 48;
        var fillColor = t.Status == "failed" ? "#ff5d6c"
            : t.Status == "completed" ? "#34d27e"
            : "#5b86f7";
        // Empty cells are dimmed only while the row is paused.
        var emptyOpacity = t.Status == "paused" ? 0.45 : 1.0;
        for (var i = 0; i < 48; i++)
        {
            double fill;
            if (i < filledCells - 1.0) fill = 1.0;               // fully filled
            else if (i < filledCells) fill = filledCells - i;    // fractional tail
            else fill = t is { Status: "downloading", SegmentCapable: true }
                     && Math.Sin(i * 3.7 + t.Id * 13.0) > 0.82
                ? 0.9 : 0.0;                                     // in-flight spark
            Chunks.Add(new ChunkViewModel(fill > 0 ? fillColor : null, fill, emptyOpacity));
        }
        Raise(nameof(HasChunks));
    }

    public bool HasChunks => Chunks.Count > 0;

    public string HeaderSizeText => Target is { SizeStr.Length: > 0 } t ? t.SizeStr : "—";
    public string RateText => Target is { SpeedStr.Length: > 0 } t ? t.SpeedStr : "—";
    public string EtaText => Target is { EtaStr.Length: > 0 } t ? t.EtaStr : "—";
    public string PercentText => UiCulture.Digits((Target?.ProgressPercent ?? 0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%");

    private bool _slEnabled;
    private bool _slLoading;

    public bool SlEnabled
    {
        get => _slEnabled;
        set
        {
            if (Set(ref _slEnabled, value))
            {
                Raise(nameof(SlFieldOpacity));
                // _slLoading marks the updates made while loading the stored limit, so loading
                // does not write the value straight back to the daemon.
                if (!_slLoading)
                {
                    _log.Log("progress_speed_limit_toggled", value ? "on" : "off");
                    _ = ApplySpeedLimitAsync();
                }
            }
        }
    }

    public double SlFieldOpacity => SlEnabled ? 1.0 : 0.45;

    private string _slMaxKbps = "512";

    public string SlMaxKbps
    {
        get => _slMaxKbps;
        set
        {
            if (Set(ref _slMaxKbps, value) && SlEnabled && !_slLoading)
            {
                _ = ApplySpeedLimitAsync();
            }
        }
    }

    private async Task LoadSpeedLimitAsync()
    {
        try
        {
            var bps = await _client.GetDownloadSpeedLimitAsync(_downloadId).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (_detached) return;
                // SlMaxKbps is set before SlEnabled. When the enabled flag flips, the field
                // already holds the loaded value.
                _slLoading = true;
                if (bps > 0)
                {
                    // The daemon limit is in bytes per second and the field shows KiB/s rounded;
                    // e.g. 524288 B/s shows as 512.
                    SlMaxKbps = ((ulong)Math.Round(bps / 1024.0)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    SlEnabled = true;
                }
                else
                {
                    SlEnabled = false;
                }
                _slLoading = false;
            });
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // Daemon without the capability or mid-restart: the per-download limit UI
            // simply stays at its default.
        }
    }

    private async Task ApplySpeedLimitAsync()
    {
        // A bps of 0 is sent when the limit is switched off.
        ulong bps = 0;
        if (SlEnabled)
        {
            if (!double.TryParse(SlMaxKbps, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var kbps) || kbps <= 0)
            {
                // Text that is not a positive number leaves the daemon's current limit unchanged.
                // The field is not reset.
                return;
            }
            // KiB/s back to bytes per second; e.g. 1.5 becomes 1536.
            bps = (ulong)Math.Round(kbps * 1024.0);
        }

        try
        {
            await _client.SetDownloadSpeedLimitAsync(_downloadId, bps).ConfigureAwait(false);
            _log.Log("progress_speed_limit_applied", bps.ToString());
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // The worker applies whatever it managed; nothing for the UI to recover in place.
        }
    }

    private string _onCompleteAction = "close";
    private bool _scanVirusWhenDone = true;
    private bool _virusScanAvailable = PlatformCapabilities.SystemVirusScan;

    public string OnCompleteAction
    {
        get => _onCompleteAction;
        set
        {
            if (Set(ref _onCompleteAction, value))
            {
                Raise(nameof(OcIsNothing));
                Raise(nameof(OcIsOpen));
                Raise(nameof(OcIsFolder));
                Raise(nameof(OcIsClose));
                _log.Log("progress_on_complete_action", value);
            }
        }
    }
    public bool OcIsNothing => OnCompleteAction == "nothing";
    public bool OcIsOpen => OnCompleteAction == "open";
    public bool OcIsFolder => OnCompleteAction == "folder";
    public bool OcIsClose => OnCompleteAction == "close";
    public RelayCommand SetOnCompleteCommand { get; }

    private DateTime _lastUpdateLogUtc = DateTime.MinValue;

    public bool ScanVirusWhenDone
    {
        get => _scanVirusWhenDone;
        set => Set(ref _scanVirusWhenDone, value);
    }

    public bool VirusScanAvailable
    {
        get => _virusScanAvailable;
        set => Set(ref _virusScanAvailable, value);
    }

    private void BindTarget()
    {
        var target = _store.Downloads.FirstOrDefault(d => d.Id == _downloadId);
        // Returns while the row is absent from the store, and when it is already bound, so
        // repeated store change events never stack handlers.
        if (target is null || ReferenceEquals(target, _target))
        {
            return;
        }
        if (_target is not null)
        {
            _target.PropertyChanged -= OnTargetPropertyChanged;
        }
        Target = target;
        target.PropertyChanged += OnTargetPropertyChanged;
        // The probe finished during an earlier handoff; this dialog instance
        // never sees that transition, so pull once on bind.
        _ = LoadArchivePasswordAsync();
        // Seed the previous status from the first bound row so only a transition
        // seen by this window counts as completion. A later rebind keeps the
        // running value.
        _prevStatus ??= target.Status;
    }

    private void OnDownloadsChanged()
    {
        if (_detached)
        {
            return;
        }
        BindTarget();
        HandleUpdate();
    }

    private void OnTargetPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_detached)
        {
            return;
        }
        // A status event means the daemon accepted our transition; stop holding
        // the primary button disabled against the recovery timer.
        if (e.PropertyName == nameof(DownloadItemViewModel.Status))
        {
            ClearTransitionPending();
        }
        switch (e.PropertyName)
        {
            case nameof(DownloadItemViewModel.Status):
            case nameof(DownloadItemViewModel.DownloadedBytes):
            case nameof(DownloadItemViewModel.TotalBytes):
            case nameof(DownloadItemViewModel.SupportsRange):
            case nameof(DownloadItemViewModel.ResumeCapable):
            case nameof(DownloadItemViewModel.SegmentCapable):
            case nameof(DownloadItemViewModel.TotalFragments):
            case nameof(DownloadItemViewModel.DownloadedFragments):
            case nameof(DownloadItemViewModel.IsMerging):
            case nameof(DownloadItemViewModel.ProbeMs):
            case nameof(DownloadItemViewModel.FileMissing):
                HandleUpdate();
                break;
        }
    }

    private string? _lastSeenStatus;

    private void HandleUpdate()
    {
        var seenStatus = Target?.Status;
        if (seenStatus is not null && seenStatus != _lastSeenStatus)
        {
            _lastSeenStatus = seenStatus;
            ClearTransitionPending();
        }
        RaiseStateDerived();
        var target = Target;
        if (target is { Status: "downloading" })
        {
            PushSpeedSample(target.SpeedBps);
        }
        RebuildChunks();
        var status = Target?.Status;
        if (status is not null && status != _lastLoggedStatus)
        {
            _lastLoggedStatus = status;
            _log.Log("progress_window_status_updated", status);
        }
        // Logged at most once per refresh interval so a long download does not
        // flood the log; status changes are logged above.
        var nowUtc = DateTime.UtcNow;
        // Shares the 2 s interval with segment polling, so the heartbeat log entry appears at most
        // once per interval.
        if (nowUtc - _lastUpdateLogUtc >= SegmentRefreshInterval)
        {
            _lastUpdateLogUtc = nowUtc;
            _log.Log("progress_dialog_update_received", null);
        }

        // Completion actions run only on the edge into "completed". _prevStatus is updated right
        // after, so later updates that are still "completed" do nothing.
        var turnedCompleted = status == "completed" && _prevStatus != "completed";
        _prevStatus = status;
        if (turnedCompleted)
        {
            // Pull the archive password the moment the transition lands instead of
            // waiting for a manual window re-open.
            _ = LoadArchivePasswordAsync();
            ApplyOnCompletion();
            // On completion the throttled segment poll is skipped here; ApplyOnCompletion
            // refreshes only if the window stays open.
            return;
        }
        // Live transitions within a session (Queued -> Downloading, segment
        // progress) still poll on the 2 s cadence instead of every event.
        _ = RefreshSegmentsAsync(force: false);
    }

    // Show the archive-extraction password inline once the row is a Completed
    // archive, so the user can copy it before unpacking. The password itself stays
    // an ASCII string the user can paste straight into 7-Zip / WinRAR / The Unarchiver.
    private string? _archivePassword;
    public string? ArchivePassword
    {
        get => _archivePassword;
        private set
        {
            if (Set(ref _archivePassword, value))
            {
                Raise(nameof(HasArchivePassword));
            }
        }
    }

    public bool HasArchivePassword => !string.IsNullOrEmpty(ArchivePassword);

    private RelayCommand? _copyArchivePasswordCommand;
    public RelayCommand CopyArchivePasswordCommand => _copyArchivePasswordCommand ??= new RelayCommand(_ =>
    {
        var text = ArchivePassword;
        if (text is { Length: > 0 })
        {
            ClipboardRequested?.Invoke(text);
            _log.Log("archive_password_copied");
        }
    });

    private async Task LoadArchivePasswordAsync()
    {
        var row = Target;
        // A row that is not eligible clears any shown password, so a rebind to a non-archive row
        // never keeps the old one.
        if (row is null || row.IsMedia || !row.IsArchiveFile || !ShowsCompleted)
        {
            _dispatch(() => ArchivePassword = null);
            return;
        }
        try
        {
            var json = await _client.GetDownloadArchivePasswordAsync(row.Id).ConfigureAwait(false);
            string? password = null;
            // A missing or non-string "password" field leaves the password null, which hides the
            // copy control.
            if (json.TryGetProperty("password", out var p) && p.ValueKind == JsonValueKind.String)
            {
                password = p.GetString();
            }
            // Re-check Target inside dispatch: the window might have rebound to a
            // different row by the time the HTTP roundtrip lands.
            var forId = row.Id;
            _dispatch(() =>
            {
                // The result is applied only if the window is still bound to the row it was
                // fetched for.
                if (Target is { Id: var id } && id == forId)
                {
                    ArchivePassword = password;
                    if (password is not null)
                    {
                        _log.Log("archive_password_shown");
                    }
                }
            });
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // Best effort: without a password the row stays usable.
        }
    }

    private void ApplyOnCompletion()
    {
        if (ScanVirusWhenDone && VirusScanAvailable)
        {
            _log.Log("progress_completed_virus_scan_requested");
            _ = ScanAsync();
        }

        var revealHandled = false;
        // "open" and the folder reveal are separate. The reveal also runs whenever
        // OpenFolderWhenDone is set, whatever the action.
        if (OnCompleteAction == "open")
        {
            _log.Log("progress_completed_open_file_requested");
            _ = OpenFileAsync();
        }
        else if (OnCompleteAction == "folder" || OpenFolderWhenDone)
        {
            revealHandled = true;
        }

        if (!revealHandled && OpenFolderWhenDone && OnCompleteAction != "folder")
        {
            revealHandled = true;
        }
        // _revealedOnComplete limits the reveal to once per window instance.
        if (revealHandled && !_revealedOnComplete)
        {
            // Select the finished file in a file manager.
            _revealedOnComplete = true;
            _log.Log("progress_completed_open_folder_requested");
            _ = RevealAsync();
        }

        // Hand the finished download over to the completion dialog.
        if (OnCompleteAction is "close" or "nothing")
        {
            _log.Log("progress_completed_dialog_requested", OnCompleteAction);
            CompleteDialogRequested?.Invoke(_downloadId);
        }

        if (OnCompleteAction is "close" or "folder")
        {
            _log.Log("progress_window_autoclosed_on_complete");
            CloseRequested?.Invoke();
        }
        else
        {
            _ = RefreshSegmentsAsync(force: false);
        }
    }

    private async Task RevealAsync()
    {
        try
        {
            await _client.RevealDownloadFileAsync(_downloadId).ConfigureAwait(false);
            // The badge is acknowledged only after the reveal succeeds.
            _dispatch(() => _store.AcknowledgeAiBadge(_store.RowById(_downloadId)));
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // No shell to select the file in; the completed state already shows
            // where it was saved, so there is nothing else to do here.
        }
    }

    private async Task OpenFileAsync()
    {
        try
        {
            await _client.OpenDownloadFileAsync(_downloadId).ConfigureAwait(false);
            _dispatch(() => _store.AcknowledgeAiBadge(_store.RowById(_downloadId)));
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // Reporting the shell's exit status is the daemon's concern, not
            // something to surface here.
        }
    }

    private async Task ScanAsync()
    {
        try
        {
            await _client.ScanDownloadFileAsync(_downloadId).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // Nothing to recover here.
        }
    }

    /// <summary>
    /// Rows shown in the progress panel: connections in segment-offset order,
    /// renumbered so bars read 0,1,2,.... When the segment list is longer than
    /// the planned connection count (probe-failure / mirror-drop restarts left
    /// stale completed rows behind), every completed row is dropped unless that
    /// would empty the view; all-completed lists show the planned count.
    /// </summary>
    public static IReadOnlyList<SegmentSummaryDto> BarsFor(
        IReadOnlyList<SegmentSummaryDto> rows,
        long plannedConnections)
    {
        // Sorting by byte offset puts the bars in file order; SegmentIndex only breaks ties
        // between rows that start at the same byte.
        var ordered = rows.OrderBy(r => r.ByteFrom).ThenBy(r => r.SegmentIndex).ToList();
        // Bars never exceed 16. With a planned count above 1 the plan wins, otherwise every row is
        // shown up to the cap; e.g. 7 rows with plannedConnections 0 gives planned 7, and 20 rows
        // with planned 4 gives 4.
        var planned = (int)Math.Min(16, plannedConnections > 1 ? plannedConnections : ordered.Count);
        IEnumerable<SegmentSummaryDto> selected = ordered;
        if (ordered.Count > planned)
        {
            // Only when there are more rows than planned are completed rows dropped. If every row
            // is completed, the first planned rows in offset order are kept so the view is never
            // empty.
            var unfinished = ordered.Where(r => r.Status != "completed").ToList();
            selected = (unfinished.Count > 0 ? unfinished : ordered).Take(planned);
        }
        // The with-expression copies each record, so the indices run 0..n-1 on the displayed list
        // and the caller's rows keep their values.
        return selected.Select((r, i) => r with { SegmentIndex = i }).ToList();
    }

    private IReadOnlyList<SegmentSummaryDto> _segmentRows = Array.Empty<SegmentSummaryDto>();
    private long _barsPlanned = -1;
    private int _barsConnections;

    private void ApplyBars()
    {
        // The planned count is recorded here so RaiseStateDerived can tell when the row's
        // SegmentCount changes and the bars need rebuilding.
        _barsPlanned = Target?.SegmentCount ?? 0;
        // _barsConnections is nonzero only when stale rows outnumber the plan. TotalSegmentCount
        // then reports the plan instead of dropping below it; e.g. 9 rows with a plan of 4 gives
        // 4.
        _barsConnections = _barsPlanned > 1 && _segmentRows.Count > _barsPlanned
            ? (int)Math.Min(16, _barsPlanned)
            : 0;
        // The collection is rebuilt from scratch on every call, so the bars always mirror the
        // latest _segmentRows.
        Segments.Clear();
        foreach (var dto in BarsFor(_segmentRows, _barsPlanned))
        {
            Segments.Add(new SegmentBarViewModel(dto, T.PgConnLabel));
        }
    }

    private async Task RefreshSegmentsAsync(bool force)
    {
        var nowUtc = DateTime.UtcNow;
        // Unforced calls within 2 s of the last one return immediately. The timestamp is taken
        // before the await, so concurrent callers in the window are coalesced even while a fetch
        // is in flight.
        if (!force && nowUtc - _lastSegmentRefreshUtc < SegmentRefreshInterval)
        {
            // Coalesced: one significant change in a burst triggers one fetch,
            // and steady downloads ride the 2 s floor.
            return;
        }
        _lastSegmentRefreshUtc = nowUtc;

        try
        {
            var segments = await _client.ListSegmentsAsync(_downloadId).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (_detached)
                {
                    return;
                }
                _segmentRows = segments;
                ApplyBars();
                Raise(nameof(HasSegments));
                Raise(nameof(ConnectionsDisplay));
                Raise(nameof(ConnectionsText));
                Raise(nameof(TotalSegmentCount));
                Raise(nameof(ActiveSegmentCount));
                RebuildChunks();
                _log.Log("progress_segments_received", Segments.Count.ToString());
                _log.Log("progress_connection_count_displayed", ConnectionsDisplay);
                _log.Log("progress_segment_capability", RangeCapabilityCode);
            });
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // Live progress still shows whole-file bytes.
        }
    }

    private bool _transitionPending;
    // Counts primary clicks, so a recovery timer only clears the flag its own click set.
    private int _transitionClick;

    /// <summary>
    /// True while no transition is in flight. Bound by the primary button so a
    /// rapid double-click cannot fire two transitions against a status event
    /// that has not arrived yet (which shows up as a button that ignores clicks).
    /// </summary>
    public bool IsPrimaryActionReady => !_transitionPending;

    private void ClearTransitionPending()
    {
        if (_transitionPending)
        {
            _transitionPending = false;
            PrimaryCommand.RaiseCanExecuteChanged();
        }
    }

    private RelayCommand? _downloadAsNewCommand;

    public RelayCommand DownloadAsNewCommand => _downloadAsNewCommand
        ??= RelayCommand.FromAsync(DownloadAsNewAsync);

    private async Task DownloadAsNewAsync()
    {
        var target = Target;
        if (target is null || !target.IsDestinationExistsFailure || string.IsNullOrEmpty(target.SourceUrl))
        {
            return;
        }
        _log.Log("progress_download_as_new_clicked");
        try
        {
            var add = await _client.AddUrlAsync(target.SourceUrl, target.SavePath).ConfigureAwait(false);
            // A response without a numeric capture_id ends the flow and keeps this window open.
            if (!add.TryGetProperty("capture_id", out var captureEl) || captureEl.ValueKind != JsonValueKind.Number)
            {
                return;
            }
            var captureId = captureEl.GetUInt64();
            // overwrite: false makes the confirmed download a separate file rather than replacing
            // the existing one.
            var confirmed = await _client.ConfirmDownloadAsync(captureId, overwrite: false).ConfigureAwait(false);
            if (confirmed.TryGetProperty("download_id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
            {
                try
                {
                    await _client.StartDownloadNowAsync(idEl.GetUInt64()).ConfigureAwait(false);
                }
                catch (DaemonErrorException)
                {
                    _log.Log("download_as_new_start_already_running");
                }
            }
            _dispatch(() => CloseRequested?.Invoke());
        }
        catch (Exception)
        {
            _log.Log("download_as_new_failed");
        }
    }

    private async Task CancelAsync()
    {
        _log.Log("progress_cancel_download_clicked");
        try
        {
            // Closing happens only after the daemon accepts the cancel. On an error the window
            // stays open.
            await _client.CancelDownloadAsync(_downloadId, true).ConfigureAwait(false);
            _dispatch(() => CloseRequested?.Invoke());
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // Already terminal, already removed, or the daemon went away.
        }
    }

    /// <summary>
    /// Routes the primary action by the daemon's status vocabulary.
    /// </summary>
    private async Task PrimaryActionAsync()
    {
        var row = Target;
        if (row is null)
        {
            return;
        }
        // This guards callers that bypass CanExecute; the bound button is already disabled while
        // the flag is set.
        if (_transitionPending)
        {
            _log.Log("progress_primary_action_ignored_in_transition");
            return;
        }
        // The flag is set before any await, so a second click on the UI thread sees it at once.
        _transitionPending = true;
        var click = ++_transitionClick;
        PrimaryCommand.RaiseCanExecuteChanged();
        // Property-change-driven recovery can miss a transition the daemon
        // redirects (the running item ignores the resume and the row ends up
        // back in paused via its worker redispatch loop); the button has to
        // come back regardless. A later click's flag is left to its own timer.
        _ = Task.Delay(TransitionRecovery)
            .ContinueWith(_ => _dispatch(() => { if (click == _transitionClick) ClearTransitionPending(); }), TaskScheduler.Default);
        // The action string is only logged. The call actually made is chosen by the status again
        // below.
        var action = IsFileMissing ? "redownload" : row.Status switch
        {
            "downloading" => "pause",
            "paused" => row.ResumeCapable ? "resume" : "restart",
            "queued" => _store.Queue.QueueSuspended && !_explicitStartContext ? "resume_queue" : "start_now",
            "failed" => "retry",
            _ => "none",
        };
        _log.Log("progress_primary_action_clicked", action);
        try
        {
            if (IsFileMissing)
            {
                await _client.RedownloadDownloadAsync(_downloadId).ConfigureAwait(false);
                // Optimistic local flip: clearing the flag here keeps the Redownload
                // button from sitting there doing nothing during the round-trip.
                _dispatch(() => { row.FileMissing = false; });
                return;
            }
            switch (row.Status)
            {
                case "downloading":
                    await _client.PauseDownloadAsync(_downloadId).ConfigureAwait(false);
                    return;
                case "paused":
                    await _client.ResumeDownloadNowAsync(_downloadId).ConfigureAwait(false);
                    return;
                case "queued":
                    // With the queue suspended and no explicit-start context, the click resumes
                    // the whole queue rather than this item.
                    if (_store.Queue.QueueSuspended && !_explicitStartContext)
                    {
                        await _client.ResumeQueueAsync().ConfigureAwait(false);
                        return;
                    }
                    // An explicit-start context calls the start-now endpoint; otherwise the item
                    // is started through the regular queue path.
                    if (_explicitStartContext)
                    {
                        await _client.StartDownloadNowAsync(_downloadId).ConfigureAwait(false);
                        return;
                    }
                    await _client.StartDownloadAsync(_downloadId).ConfigureAwait(false);
                    return;
                case "failed":
                    await _client.RetryDownloadNowAsync(_downloadId).ConfigureAwait(false);
                    return;
            }
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // On a daemon error no status event will arrive, so the button is re-enabled here
            // instead of waiting for the 5 s timer. A successful call leaves the flag for the
            // status event to clear.
            _dispatch(ClearTransitionPending);
        }
    }
}
