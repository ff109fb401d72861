using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// Main window state.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Background connect/retry loop: connect event stream, load snapshot, autostart daemon when unreachable.</summary>
    private async Task ConnectLoopAsync()
    {
        var uiLinux = OperatingSystem.IsLinux();
        if (uiLinux)
        {
            EventStreamClient.Trace = ln => _uiLog.Log(ln);
        }
        try
        {
            while (true)
            {
                Dispatcher.UIThread.Post(() => Connection = ConnectionState.Connecting);
                EventStreamClient? events = null;
                try
                {
                    // Subscribe the transport first, connect, snapshot, then mark the store connected.
                    events = _eventStreamFactory();
                    // Handlers are attached before ConnectAsync so that no event or disconnect
                    // raised during connect is lost.
                    events.EventReceived += _store.ApplyEvent;
                    events.Disconnected += OnEventStreamDisconnected;
                    await events.ConnectAsync().ConfigureAwait(false);
                    var snapshot = await _client.GetAppSnapshotAsync().ConfigureAwait(false);
                    // The stream is stored only after the snapshot has loaded; if the snapshot
                    // fails, the exception skips this line, the failed stream is detached and
                    // closed, and the loop builds a fresh stream on the next pass.
                    _events = events;
                    _store.LoadSnapshot(snapshot);
                    _store.SetConnected(true);
                    _hasConnectedOnce = true;
                    Dispatcher.UIThread.Post(() =>
                    {
                        Connection = ConnectionState.Connected;
                        RefreshDerivedState();
                    });
                    await CollectPendingBatchLinksAsync().ConfigureAwait(false);
                    // Returning ends the loop, and the finally block clears the running flag, so a
                    // later disconnect can start a new loop through EnsureConnectLoop.
                    return; // connected; event stream now drives the view
                }
                catch (Exception ex)
                {
                    // A stream left from a failed pass must not apply events or report its end,
                    // and its connection is closed.
                    if (events is not null)
                    {
                        events.EventReceived -= _store.ApplyEvent;
                        events.Disconnected -= OnEventStreamDisconnected;
                        events.Dispose();
                    }
                    _store.SetConnected(false);
                    if (uiLinux) _uiLog.Log("connect_loop_retry", ex.GetType().Name);
                    if (ex is not DaemonUnavailableException) _uiLog.Log("connect_loop_error", ex.GetType().Name);
                    // UI-thread hop, not a synchronous dispatch: this runs on the pool during connect.
                    Dispatcher.UIThread.Post(() => Connection = ConnectionState.Connecting);

                    // Unreachable: try to autostart the daemon, then keep retrying while it comes up.
                    bool started = false;
                    try { started = await _daemonAutoStart.TryStartAsync().ConfigureAwait(false); }
                    catch (Exception startEx) { _uiLog.Log("daemon_autostart_error", startEx.GetType().Name); }
                    // After a successful autostart the loop retries at once with no delay, so the
                    // connect attempts run while the daemon is still starting.
                    if (!started)
                    {
                        Dispatcher.UIThread.Post(() => Connection = ConnectionState.Disconnected);
                        // Wake early on the retry signal; the 5 s backoff caps the wait.
                        await Task.WhenAny(_retrySignal.Task, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
                        // The signal is replaced after every wait because a completed
                        // TaskCompletionSource stays completed; reusing it would turn every later
                        // wait into an immediate retry.
                        _retrySignal = new TaskCompletionSource();
                    }
                }
            }
        }
        finally
        {
            // This clears the flag even when the loop ends by an exception, so EnsureConnectLoop
            // is never blocked by a loop that has already exited.
            Interlocked.Exchange(ref _connectLoopRunning, 0);
        }
    }

    /// <summary>Transport disconnect (user context): reset daemon state, show it, reconnect.</summary>
    private void OnEventStreamDisconnected()
    {
        var linux = OperatingSystem.IsLinux();
        if (linux) _uiLog.Log("daemon_disconnect_seen");
        _store.SetConnected(false);
        Dispatcher.UIThread.Post(() => Connection = ConnectionState.Disconnected);
        if (!IsDemoMode)
        {
            // Only on Linux is a failure of the notification caught; on other platforms an
            // exception from the banner propagates and EnsureConnectLoop below is not reached.
            if (linux)
            {
                // The banner is a user convenience; it must never abort the reconnect.
                try { _notifications.ShowDaemonDisconnected(); }
                catch (Exception ex) { _uiLog.Log("daemon_disconnect_notify_error", ex.GetType().Name); }
            }
            else
            {
                _notifications.ShowDaemonDisconnected();
            }
        }
        if (linux) _uiLog.Log("daemon_reconnect_requested");
        EnsureConnectLoop();
    }

    /// <summary>Main navigation entries (All / Unfinished / Finished) — data-driven sidebar.</summary>
    public ObservableCollection<SidebarItemViewModel> NavMain { get; }

    /// <summary>Category entries (Compressed, Documents, …) — data-driven sidebar.</summary>
    public ObservableCollection<SidebarItemViewModel> NavCats { get; }

    public string CurrentView
    {
        get => _currentView;
        private set
        {
            if (Set(ref _currentView, value))
            {
                Raise(nameof(IsListVisible));
                Raise(nameof(IsSchedulerVisible));
                Raise(nameof(IsReportVisible));
                Raise(nameof(IsSchedulerActive));
                Raise(nameof(IsReportActive));
            }
        }
    }

    public bool IsListVisible => CurrentView is not ("scheduler" or "report");
    public bool IsSchedulerVisible => CurrentView == "scheduler";
    public bool IsReportVisible => CurrentView == "report";
    public bool IsSchedulerActive => CurrentView == "scheduler";

    /// <summary>Usage report; navigating to it refreshes it so the numbers are current on open.</summary>
    public UsageReportViewModel Report { get; }

    public bool IsReportActive => CurrentView == "report";

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (Set(ref _searchQuery, value))
            {
                // New query: hits for the old one are stale — clear synchronously (before the
                // derived refresh), debounce, then query.
                _listView.SmartHits = NoSmartHits;
                // Hits are cleared before the refresh so the list is never filtered by hits that
                // belong to the old query.
                RefreshDerivedState();
                ScheduleSmartSearch(value);
            }
        }
    }

    /// <summary>Debounce + stale-guard lifecycle for smart search: each new query
    /// cancels the previous pass; an empty query makes no daemon call.</summary>
    private void ScheduleSmartSearch(string text)
    {
        // The previous pass is cancelled before the early return, so clearing the box also drops a
        // search that is still in flight.
        _smartSearchCts?.Cancel();
        _smartSearchCts = null;
        if (IsDemoMode || string.IsNullOrWhiteSpace(text)) return;
        var cts = new CancellationTokenSource();
        _smartSearchCts = cts;
        _ = RunSmartSearchAsync(text, cts.Token);
    }

    private async Task RunSmartSearchAsync(string text, CancellationToken ct)
    {
        SearchDownloadsDto? dto;
        try
        {
            await Task.Delay(SmartSearchDelay, ct).ConfigureAwait(false);
            dto = await _client.SearchDownloadsAsync(text.Trim(), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is DaemonUnavailableException or DaemonErrorException) { return; }
        // The cancellation is checked again after the await because the search call can complete
        // after the token was cancelled.
        if (dto == null || ct.IsCancellationRequested) return;

        var hits = new Dictionary<ulong, SearchHitDto>(dto.Hits.Count);
        foreach (var h in dto.Hits) hits[h.DownloadId] = h;
        _dispatch(() =>
        {
            // Stale guard: the typed text is the truth.
            if (ct.IsCancellationRequested || SearchQuery != text) return;
            _listView.SmartHits = hits;
            RefreshDerivedState();
            _uiLog.Log("smart_search_applied", hits.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        });
    }

    private void SetView(string view)
    {
        CurrentView = view;
        foreach (var item in NavMain) item.IsActive = item.Key == view;
        foreach (var item in NavCats) item.IsActive = item.Key == view;
        RefreshDerivedState();
        if (view == "report")
        {
            _uiLog.Log("report_opened");
            Report.Refresh();
        }
        // Reopening recovers from a failed load.
        if (view == "scheduler")
        {
            EnsureSchedulerViewState();
            _ = LoadSchedulerTasksAsync();
        }
    }

    // Category colors — six entry keys: compressed, documents, music,
    // programs, video, pictures.
    private static IBrush CategoryBrush(string hex) => new SolidColorBrush(Color.Parse(hex));
    private void BuildSidebar()
    {
        NavMain.Clear();
        NavMain.Add(new SidebarItemViewModel
        {
            Key = "all", Label = T.All,
            IconData = "M4,6 L20,6 M4,12 L20,12 M4,18 L20,18"
        });
        NavMain.Add(new SidebarItemViewModel
        {
            Key = "unfinished", Label = T.Unfinished,
            IconData = "M12,3.8 A8.2,8.2 0 1 0 12,20.2 A8.2,8.2 0 1 0 12,3.8 M12,8 L12,12 L15,14"
        });
        NavMain.Add(new SidebarItemViewModel
        {
            Key = "finished", Label = T.Finished,
            IconData = "M12,3.8 A8.2,8.2 0 1 0 12,20.2 A8.2,8.2 0 1 0 12,3.8 M8.5,12.2 L10.9,14.6 L15.5,9.6"
        });

        NavCats.Clear();
        NavCats.Add(new SidebarItemViewModel
        {
            Key = "compressed", Label = T.Compressed, Dot = CategoryBrush("#e0902a"),
            IconData = "M6,3 H18 V21 H6 Z M10,3 L10,5 L14,5 M10,7 H14 M10,9 H14 M10,11 H14 M10,13 H14 M10.4,15 H13.6 V19 H10.4 Z"
        });
        NavCats.Add(new SidebarItemViewModel
        {
            Key = "documents", Label = T.Documents, Dot = CategoryBrush("#e2483b"),
            IconData = "M13,3 H7 A1.5,1.5 0 0 0 5.5,4.5 V19.5 A1.5,1.5 0 0 0 7,21 H17 A1.5,1.5 0 0 0 18.5,19.5 V8.5 Z M13,3 V8.5 H18.5 M8.5,13 H15.5 M8.5,16.5 H15.5"
        });
        NavCats.Add(new SidebarItemViewModel
        {
            Key = "music", Label = T.Music, Dot = CategoryBrush("#16b4c8"),
            IconData = "M9,18 V6 L19,4 V15 M3.9,18 A2.6,2.6 0 1 0 9.1,18 A2.6,2.6 0 1 0 3.9,18 M13.9,15.5 A2.6,2.6 0 1 0 19.1,15.5 A2.6,2.6 0 1 0 13.9,15.5"
        });
        NavCats.Add(new SidebarItemViewModel
        {
            Key = "programs", Label = T.Programs, Dot = CategoryBrush("#3b6ef5"),
            IconData = "M3.5,5 H20.5 V17 H3.5 Z M8,21 H16 M12,17 L12,21 M7.5,12 L9.5,10 L7.5,8 M11.5,12.5 H14.5"
        });
        NavCats.Add(new SidebarItemViewModel
        {
            Key = "video", Label = T.Video, Dot = CategoryBrush("#e23b6e"),
            IconData = "M3,6 H16 V18 H3 Z M16,10 L21,7.5 V16.5 L16,14 Z"
        });
        NavCats.Add(new SidebarItemViewModel
        {
            Key = "pictures", Label = T.Pictures, Dot = CategoryBrush("#8b5cf6"),
            IconData = "M4,5 H20 V19 H4 Z M4,16 L9,11 L13,15 L16,12 L20,16 M15,8.5 A1.5,1.5 0 1 0 15.01,8.5"
        });

        foreach (var item in NavMain.Concat(NavCats)) item.IsActive = item.Key == CurrentView;
    }

    /// <summary>Single-selection compatibility property; tracks the selected row's state changes.</summary>
    public DownloadItemViewModel? Selected
    {
        get => _selected;
        private set
        {
            var previous = _selected;
            if (Set(ref _selected, value))
            {
                // The handler is moved from the old row to the new one, so can-execute state
                // follows only the current row's status changes.
                if (previous != null) previous.PropertyChanged -= OnSelectedRowPropertyChanged;
                if (value != null) value.PropertyChanged += OnSelectedRowPropertyChanged;
                RaiseSelectedActionState();
            }
        }
    }

    private void OnSelectedRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DownloadItemViewModel.Status) or nameof(DownloadItemViewModel.ResumeCapable))
            RaiseSelectedActionState();
    }

    private void RaiseSelectedActionState()
    {
        Raise(nameof(HasSelection));
        Raise(nameof(HasCheckedRows));
        Raise(nameof(CheckedCount));
        Raise(nameof(CheckedCountBadge));
        Raise(nameof(IsToolbarBandVisible));
        Raise(nameof(HasSingleSelection));
        Raise(nameof(CanResumeSelected));
        Raise(nameof(CanPauseSelected));
        Raise(nameof(CanRemoveSelected));
        Raise(nameof(CanRetrySelected));
        Raise(nameof(CanAdvanceSelected));
        Raise(nameof(SelectionDebugText));
        ResumeSelectedCommand?.RaiseCanExecuteChanged();
        AdvanceSelectedCommand?.RaiseCanExecuteChanged();
        PauseSelectedCommand?.RaiseCanExecuteChanged();
        RemoveSelectedCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>Refreshes the global pause/resume/queue command state and the queue
    /// status properties.</summary>
    private void RaiseGlobalActionState()
    {
        Raise(nameof(CanPauseAll));
        Raise(nameof(CanResumeAll));
        Raise(nameof(CanSuspendQueue));
        Raise(nameof(CanResumeQueue));
        Raise(nameof(PausedCount));
        PauseAllCommand?.RaiseCanExecuteChanged();
        ResumeAllCommand?.RaiseCanExecuteChanged();
        SuspendQueueCommand?.RaiseCanExecuteChanged();
        ResumeQueueCommand?.RaiseCanExecuteChanged();
        Raise(nameof(SchedQueueRunning));
        Raise(nameof(SchedQueueRunLabel));
        Raise(nameof(SchedQueueStateLabel));
        Raise(nameof(SchedConcurrent));
        Raise(nameof(SchedConcurrentStr));
    }

    /// <summary>Count of paused downloads (content-header meta, bulk-command gating).</summary>
    public int PausedCount => Downloads.Count(d => d.Status == "paused");

    /// <summary>Pause All is offered while any download is actively downloading — the sole
    /// gate. Paused/queued rows don't enable it.</summary>
    public bool CanPauseAll => ActiveCount > 0;

    /// <summary>Resume All is offered while something could resume: paused rows, or a
    /// suspended queue holding queued rows.</summary>
    public bool CanResumeAll => PausedCount > 0 || (Settings.QueueSuspended && QueuedCount > 0);

    /// <summary>Suspend Queue is offered only while the queue is not yet suspended.</summary>
    public bool CanSuspendQueue => !Settings.QueueSuspended;

    /// <summary>Resume Queue is offered while suspended or while there are
    /// queued rows to start; a non-suspended empty queue leaves it disabled.</summary>
    public bool CanResumeQueue => Settings.QueueSuspended || QueuedCount > 0;
    public bool CanRetrySelected => ActionTarget(null) is { CanRetry: true };

    // Advance: paused → resume-now, queued → start-now, failed (retryable) → retry-now.
    public bool CanAdvanceSelected => CanAdvance(ActionTarget(null));
    private static bool CanAdvance(DownloadItemViewModel? t)
        => t != null && (t.Status is "paused" or "queued" || (t.Status == "failed" && t.CanRetry));

    private Task AdvanceSelectedAsync(object? parameter) => RowActionAsync(
        parameter,
        row => row.Status switch
        {
            "paused" => _client.ResumeDownloadNowAsync(row.Id),
            "queued" => _client.StartDownloadNowAsync(row.Id),
            "failed" => _client.RetryDownloadNowAsync(row.Id),
            _ => Task.CompletedTask,
        });

    public bool ShowSelectionDebug { get; } = false;

    public string SelectionDebugText
    {
        get
        {
            var s = Selected;
            return $"Selected: {s?.Id.ToString() ?? "-"} | " +
                   $"Status: {s?.Status ?? "-"} | Count: {SelectedCount} | " +
                   $"Single: {HasSingleSelection} | Resume: {CanResumeSelected} | " +
                   $"Pause: {CanPauseSelected} | Remove: {CanRemoveSelected} | " +
                   $"Retry: {CanRetrySelected}";
        }
    }

    public bool HasSingleSelection => SelectedCount == 1;

    /// <summary>Whether any row is selected.</summary>
    public bool HasSelection => Selected != null;

    private DownloadItemViewModel? ActionTarget(object? parameter)
    {
        // Explicit parameter wins (e.g. a context-menu command bound to a row).
        if (parameter is DownloadItemViewModel p) return p;
        // With several rows selected there is no single target, so the per-row actions are
        // disabled.
        if (!HasMultiSelection) return Selected;
        return null;
    }

    public bool CanResumeSelected => ActionTarget(null) is { Status: "paused" };
    public bool CanPauseSelected => ActionTarget(null) is { Status: "downloading" };
    public bool CanRemoveSelected => ActionTarget(null) is { } t && t.Status != "downloading";

    // ---- Multi-selection state ----

    private void ReconcileSelection()
    {
        var prev = Selected;
        if (prev != null && !Downloads.Contains(prev))
            Selected = Downloads.FirstOrDefault(d => d.Id == prev.Id);

        var anchor = _selectionAnchor;
        if (anchor != null && !Downloads.Contains(anchor))
            _selectionAnchor = Downloads.FirstOrDefault(d => d.Id == anchor.Id);

        RaiseSelectionState();
    }

    private void PromoteSelectionToChecked()
    {
        foreach (var d in Downloads)
            if (d.IsSelected) d.IsChecked = true;
    }

    private void SelectRow(DownloadItemViewModel row)
    {
        foreach (var d in Downloads)
        {
            d.IsSelected = ReferenceEquals(d, row);
            d.IsChecked = false;
        }
        Selected = row;
        _selectionAnchor = row;
        RaiseSelectionState();
    }

    public void HandleRowClick(DownloadItemViewModel row, bool ctrl, bool shift)
    {
        if (row == null) return;

        if (shift)
        {
            var anchor = _selectionAnchor;
            if (anchor != null)
            {
                // The range is taken over the visible rows only, so hidden rows between the anchor
                // and the clicked row are never selected.
                var vis = VisibleDownloads;
                int anchorIndex = vis.IndexOf(anchor), rowIndex = vis.IndexOf(row);
                // If the anchor is no longer visible, the shift-click falls through to a
                // ctrl-click or a plain click.
                if (anchorIndex >= 0 && rowIndex >= 0)
                {
                    int lo = Math.Min(anchorIndex, rowIndex), hi = Math.Max(anchorIndex, rowIndex);
                    foreach (var d in Downloads)
                    {
                        d.IsSelected = false;
                        d.IsChecked = false;
                    }
                    for (int i = lo; i <= hi; i++)
                    {
                        vis[i].IsSelected = true;
                        vis[i].IsChecked = true;
                    }
                    Selected = row;
                    RaiseSelectionState();
                    return;
                }
            }
        }

        if (ctrl)
        {
            // Before toggling, the current highlight is promoted to checked, so the first
            // ctrl-click keeps the row that was selected on its own.
            PromoteSelectionToChecked();
            row.IsSelected = !row.IsSelected;
            row.IsChecked = row.IsSelected;
            // When a row is unselected, Selected keeps its previous value, unless that was the row
            // just unselected: then the first remaining selection takes its place.
            Selected = row.IsSelected ? row : ReferenceEquals(Selected, row) ? SelectedRows.FirstOrDefault() : Selected;
            _selectionAnchor = row;
            RaiseSelectionState();
            return;
        }

        SelectRow(row);
    }

    private void ClearSelection()
    {
        foreach (var d in Downloads)
        {
            d.IsSelected = false;
            d.IsChecked = false;
        }
        Selected = null;
        _selectionAnchor = null;
        RaiseSelectionState();
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => Set(ref _isEmpty, value);
    }

    private void RefreshDerivedState()
    {
        // Selection is reconciled first: rows may have been replaced by new instances with the
        // same Id, and the selection and anchor are moved to them before visibility is computed.
        ReconcileSelection();

        // The scheduler page has no list filter of its own, so the list behind it uses the "all"
        // view.
        _listView.View = CurrentView == "scheduler" ? "all" : CurrentView;
        _listView.Query = SearchQuery;
        var visible = _listView.Refresh(Downloads);

        var visibleIds = new HashSet<ulong>(visible.Count);
        foreach (var d in visible) visibleIds.Add(d.Id);

        int i = 0;
        foreach (var d in Downloads)
        {
            d.IsVisible = visibleIds.Contains(d.Id);
            d.IsSmartMatch = d.IsVisible && _listView.IsSmartOnly(d);
        }
        // Queue numbers run 1, 2, 3… over the visible unfinished rows in display order; finished
        // rows get an empty string and do not use up a number.
        foreach (var d in visible)
            d.QStr = d.IsUnfinished ? UiCulture.Digits((++i).ToString(System.Globalization.CultureInfo.InvariantCulture)) : "";

        IsEmpty = visible.Count == 0;

        // Sidebar counts, derived from Downloads.
        foreach (var item in NavMain)
            item.Count = item.Key switch
            {
                "unfinished" => Downloads.Count(d => d.IsUnfinished),
                "finished" => Downloads.Count(d => d.Status == "completed"),
                _ => Downloads.Count
            };
        foreach (var item in NavCats)
            // Category counts include completed rows.
            item.Count = Downloads.Count(d => d.Category == item.Key);

        Raise(nameof(ActiveCount));
        Raise(nameof(DoneCount));
        Raise(nameof(QueuedCount));
        Raise(nameof(ActiveCountStr));
        Raise(nameof(DoneCountStr));
        Raise(nameof(QueuedCountStr));
        Raise(nameof(SchedulerQueueRows));
        Raise(nameof(SchedulerQueueEmpty));
        Raise(nameof(SchedulerQueueCountStr));

        MaybeRunQueueDoneAction();
        Raise(nameof(TrayStatusText));
        Raise(nameof(TrayIcon));

        // Pause-all / resume-all / suspend-queue / resume-queue command surface.
        RaiseGlobalActionState();

        // Bulk action command can-execute (checked-row set changed → re-evaluate).
        RaiseBulkActionState();
    }

    public int ActiveCount => Downloads.Count(d => d.Status == "downloading");
    public int DoneCount => Downloads.Count(d => d.Status == "completed");
    public int QueuedCount => Downloads.Count(d => d.Status == "queued");

    public string ActiveCountStr => UiCulture.Digits(ActiveCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public string DoneCountStr => UiCulture.Digits(DoneCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public string QueuedCountStr => UiCulture.Digits(QueuedCount.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Queue page rows: every unfinished download, ordered priority-desc then id-asc;
    /// 1-based position, whether the row can move up or down, and whether it is among
    /// the rows the running queue is currently serving. Rebuilt on every read.
    /// </summary>
    public IReadOnlyList<SchedulerQueueRowViewModel> SchedulerQueueRows
    {
        get
        {
            var ordered = Downloads
                .Where(d => d.IsUnfinished)
                .OrderByDescending(d => d.Priority)
                .ThenBy(d => d.Id)
                .ToList();
            var rows = new List<SchedulerQueueRowViewModel>(ordered.Count);
            for (int i = 0; i < ordered.Count; i++)
                rows.Add(new SchedulerQueueRowViewModel(
                    ordered[i], i + 1,
                    i > 0, i < ordered.Count - 1,
                    SchedQueueRunning && i < SchedConcurrent));
            return rows;
        }
    }

    public bool SchedulerQueueEmpty => !Downloads.Any(d => d.IsUnfinished);

    /// <summary>
    /// "N in queue" footer string: the unfinished count followed by the queue
    /// page's localized "in queue" label (digits localized via UiCulture.Digits).
    /// </summary>
    public string SchedulerQueueCountStr =>
        UiCulture.Digits(Downloads.Count(d => d.IsUnfinished)
            .ToString(System.Globalization.CultureInfo.InvariantCulture)) + " " + T.ScInQueue;

    public string TotalSpeedStr
    {
        get => _totalSpeedStr;
        private set => Set(ref _totalSpeedStr, value);
    }

    // Pre-projected sparkline geometry:
    // max = Max(points, 1.0) * 1.15, x = i * (120/(N-1)), y = 30 - v/max*30.
    public IList<Point> GraphPoints
    {
        get => _graphPoints;
        private set => Set(ref _graphPoints, value);
    }

    public IList<Point> GraphAreaPoints
    {
        get => _graphAreaPoints;
        private set => Set(ref _graphAreaPoints, value);
    }

    private void SampleSpeed()
    {
        var speed = _store.TotalSpeedBps;
        // The history buffer is fixed-length: dropping the oldest sample before appending keeps
        // its count constant, so the sparkline x spacing stays the same. An empty history would
        // throw here and a single sample would divide by zero below.
        _speedHistory.RemoveAt(0);
        _speedHistory.Add(speed);
        TotalSpeedStr = speed > 0 ? UiCulture.Digits(Formatting.Speed(speed)) : "";

        // Sparkline geometry only:
        // max = Max(points, 1.0) * 1.15, x = i * (120/(SpeedSamples-1)), y = 30 - v/max*30.
        double max = Math.Max(_speedHistory.Max(), 1.0) * 1.15;
        // Example: with 60 samples, dx = 120 / 59 ≈ 2.03, so the last point lands exactly at x =
        // 120, the right edge of the graph.
        double dx = 120.0 / (_speedHistory.Count - 1);
        var line = new List<Point>(_speedHistory.Count);
        for (int i = 0; i < _speedHistory.Count; i++)
            line.Add(new Point(i * dx, 30 - _speedHistory[i] / max * 30));
        // The area polygon is the line closed along the baseline, bottom-right then bottom-left,
        // so it can be filled under the curve.
        var area = new List<Point>(line) { new Point(120, 30), new Point(0, 30) };
        GraphPoints = line;
        GraphAreaPoints = area;
        Raise(nameof(ActiveCount));
        Raise(nameof(DoneCount));
        Raise(nameof(QueuedCount));
        Raise(nameof(ActiveCountStr));
        Raise(nameof(DoneCountStr));
        Raise(nameof(QueuedCountStr));
        Raise(nameof(TrayStatusText));
    }

    // ---- Tray icon truth ----

    /// <summary>Injectable clock for the tray state: tests can advance it
    /// without touching the wall-clock deadlines.</summary>
    public Func<DateTime> TrayClock { get; set; } = () => DateTime.UtcNow;

    /// <summary>Tray icon state + 0..1 queue progress. Priority: a download failure
    /// (until cleared) → an active download shows Downloading with queue progress
    /// → the completion flash → a paused queue shows Paused with its aggregate
    /// progress → otherwise Idle.</summary>
    public (TrayIconState State, double Progress) TrayIcon
    {
        get
        {
            var now = TrayClock();
            // The error window wins over everything else, so an active download does not hide a
            // recent failure until its deadline passes.
            if (now < _trayErrorUntil) return (TrayIconState.Error, 1.0);
            // Downloading is checked before the completion flash, so the flash appears only once
            // nothing is active.
            if (ActiveCount > 0) return (TrayIconState.Downloading, QueueProgress("downloading", "queued"));
            if (now < _trayCompleteUntil) return (TrayIconState.Complete, 1.0);
            if (Downloads.Any(d => d.Status == "paused")) return (TrayIconState.Paused, QueueProgress("paused"));
            return (TrayIconState.Idle, 0.0);
        }
    }

}
