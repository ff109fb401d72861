using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;
public partial class MainWindowViewModel : ViewModelBase
{

    /// <summary>
    /// Byte-weighted fraction done across the given statuses. Items with an
    /// unknown or zero total are skipped. No bytes at all -> -1 (indeterminate).
    /// </summary>
    private double QueueProgress(params string[] statuses) {
        long done = 0, total = 0;
        foreach (DownloadItemViewModel d in Downloads) {
            // Only items in one of the given statuses with a known positive total count; e.g. 50
            // of 100 bytes plus 0 of 300 gives 50/400 = 0.125.
            if (System.Array.IndexOf(statuses, d.Status) < 0 ||
                d.TotalBytes is not { } t || t <= 0) continue;
            // Clamped to the total so a row that reports more bytes than its size can't push the
            // fraction above 1.
            done += System.Math.Min(d.DownloadedBytes, t);
            total += t;
        }

        // The -1 sentinel keeps "nothing measurable" apart from a real 0% progress.
        return total > 0 ? (double) done / total : -1;
    }

    // ---- Tray status ----

    /// <summary>Holds a transient tray icon state until now + linger, then
    /// refreshes the icon once the linger has passed.</summary>
    private void TrayLinger(ref DateTime until, TimeSpan linger) {
        // Each call pushes the deadline out from the current tray clock, so a repeated transient
        // state extends the linger instead of stacking.
        until = TrayClock() + linger;
        Raise(nameof(TrayIcon));
        // Without timers the icon only re-evaluates on the next raise, which keeps tests
        // deterministic.
        if (_useTimers) {
            // The 80 ms margin makes the one-shot refresh land after the deadline has passed, so
            // the icon getter sees the state as expired and drops it.
            DispatcherTimer.RunOnce(() => Raise(nameof(TrayIcon)),
                linger + TimeSpan.FromMilliseconds(80));
        }
    }

    /// Bound by the emulated tray flyout — the same tooltip text the real tray uses.
    public string TrayStatusText {
        get {
            int active = ActiveCount;
            // With nothing active the tooltip is just the app name, and no speed is shown.
            if (active == 0) return "ALVAVAN";
            return $"ALVAVAN — {active} {T.TrayActive} — " +
                   Alvavan.UI.Services.Formatting.Speed(_store.TotalSpeedBps);
        }
    }

    /// <summary>
    /// Visibility of the real system tray icon (General: ShowTrayIcon).
    /// </summary>
    public bool ShowTrayIcon => _uiSettings.ShowTrayIcon;

    /// <summary>
    /// Whether ALVAVAN starts hidden into the tray (General: StartMinimizedToTray).
    /// Acted on by the view layer.
    /// </summary>
    public bool StartMinimizedToTray => _uiSettings.StartMinimizedToTray;

    /// <summary>The close/minimize/restore operations, supplied by the view.</summary>
    public void AttachWindow(IWindowController window) {
        // Replaced on every attach; the pickers below are only filled when still unset, so an
        // explicitly injected picker or saver keeps priority.
        _window = window;
        // Folder/file pickers: prefer the same controller when it also provides them.
        if (_folderPicker == null && window is IFolderPicker combined)
            _folderPicker = combined;
        if (window is IFileSaver combinedSaver && _fileSaver == null)
            _fileSaver = combinedSaver;
    }

    /// <summary>`false` during an explicit exit flow or when the window can't
    /// live in the tray — otherwise a close hides the window instead.</summary>
    public bool ShouldHideOnClose() => !_exitRequested && CanLiveInTray;

    /// <summary>
    /// Declared at attach time by the view, not derived from ShowTrayIcon: with
    /// no host, hiding would leave the window unreachable.
    /// </summary>
    public bool TrayHostAvailable { get; set; }

    /// <summary>
    /// Close-to-tray applies only with the icon shown AND a host live —
    /// otherwise a hide would leave no way back.
    /// </summary>
    public bool CanLiveInTray => _uiSettings.ShowTrayIcon && TrayHostAvailable;

    /// <summary>
    /// Whether minimizing should hide to tray: only with the setting on and a
    /// live tray host, so there's always a way back.
    /// </summary>
    public bool ShouldHideOnMinimize() => CanLiveInTray && _uiSettings.MinimizeToTray;

    /// <summary>Exits the UI unless an update install is in progress.</summary>
    private void ExitUi() {
        // An exit during an install is dropped, not queued: _exitRequested stays false, so a later
        // close still hides to tray.
        if (IsExitBlockedByInstall()) {
            _uiLog.Log("exit_ui_deferred_install_in_progress");
            return;
        }

        // Set before asking the window to exit, so ShouldHideOnClose returns false and the close
        // that follows really closes.
        _exitRequested = true;
        _window?.ExitUi();
    }

    /// <summary>True while an update install is in flight (Linux only).</summary>
    private bool IsExitBlockedByInstall() {
        // A test override, when set, wins over the platform check entirely, including on non-Linux
        // hosts.
        bool? forced = InstallInProgressForTests;
        return forced ?? (OperatingSystem.IsLinux()
                          && LinuxUpdateApplier.InstallInProgress);
    }

    /// <summary>Test seam: null = derive from the real applier (Linux only).</summary>
    public bool? InstallInProgressForTests { get; set; }

    // ---- Shell commands & modals ----

    public event Action<ulong>? ProgressWindowRequested;

    // ---- Instance / second-launch hooks (driven by App/Program) ----

    public void HandleInstanceSignal(InstanceSignal signal) {
        // Capture is not a second-launch action.
        if (signal.Kind == InstanceSignalKind.Capture) return;
        // A progress signal never shows or focuses the main window; it only forwards the id so the
        // view can focus that download's window.
        if (signal.Kind == InstanceSignalKind.Progress) {
            // Focus the already-open progress window — never a duplicate
            if (signal.ProgressDownloadId is { } progressId) {
                _uiLog.Log("progress_dialog_open_requested_signal");
                ProgressWindowRequested?.Invoke(progressId);
            }
            return;
        }

        // Any other second launch brings the main window forward; only AddUrl with a non-blank URL
        // also opens the modal.
        _window?.ShowAndFocus();
        if (signal.Kind == InstanceSignalKind.AddUrl && !string.IsNullOrWhiteSpace(signal.Url)) {
            AddUrlText = signal.Url;
            ActiveModal = "addurl";
        }
    }

    /// <summary>Integrated-browser signal delivery: pre-fill and open the
    /// Add URL modal. Malformed input → modal open with inline error.</summary>
    public void PrefillAddUrl(string url) {
        // Blank input is ignored; any other text opens the modal, and validation reports a
        // malformed link inline.
        if (string.IsNullOrWhiteSpace(url)) return;
        AddUrlText = url;
        ActiveModal = "addurl";
    }

    // ---- Notifications ----

    /// <summary>During-session notifications — up to 4, enter/exit transitions.</summary>
    public ObservableCollection<NotificationItemViewModel> Notifications { get; }
    /// <summary>
    /// Raised by hand wherever the collection changes, because the count isn't observed on its own.
    /// </summary>
    public bool HasNotifications => Notifications.Count > 0;

    /// <summary>
    /// Built fresh on each call, so the templates follow the current UI language.
    /// </summary>
    private NotificationStrings NotificationTemplates() =>
        new(T.NtCompletedTitle, T.NtCompletedBody,
            T.NtFailedTitle, T.NtFailedBody,
            T.NtDisconnectTitle, T.NtDisconnectBody);

    /// <summary>Delivery of one notification: the UI's own overlay always, plus
    /// the OS-native toast when the window isn't visible — on Linux the toast
    /// goes through the dispatcher.</summary>
    private void DispatchNotification(NotificationItem item) {
        // The overlay copy is always pushed, whatever the window state and whether the OS toast
        // succeeds.
        PushNotification(item);
        if (OperatingSystem.IsLinux())
            _dispatch(() => ShowOsToastIfHidden(item));
        else
            ShowOsToastIfHidden(item);
    }

    private void ShowOsToastIfHidden(NotificationItem item) {
        // A toast appears when the item asks for one always, or when a window is attached and not
        // visible; with no window attached, only AlwaysOs items get a toast.
        if (!item.AlwaysOs && _window is not { IsWindowVisible: false }) return;
        if (_osToast.TryShow(item.Title, item.Message))
            _uiLog.Log("os_toast_shown");
        else
            _uiLog.Log("os_toast_unavailable");
    }

    /// <summary>
    /// Copies the app icon asset to local app data once and returns its path
    /// for use in toasts; null when that fails.
    /// </summary>
    private static string? ExtractToastIcon() {
        // Any failure, whether a folder, asset or file error, is swallowed, and callers get null
        // and show the toast without an icon.
        try {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALVAVAN");
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, "toast-icon.ico");
            // Written only once; an existing file is reused as-is, even if it is stale or partly
            // written from an earlier failed copy.
            if (!File.Exists(dest)) {
                using Stream asset = Avalonia.Platform.AssetLoader.Open(
                    new Uri("avares://alvavan-ui/Assets/AppIcon.ico"));
                using FileStream fs = File.Create(dest);
                asset.CopyTo(fs);
            }
            return dest;
        } catch {
            return null; // no icon
        }
    }

    private void PushNotification(NotificationItem item) {
        // Collection changes are marshalled through _dispatch because bound collections must
        // change on the UI thread.
        _dispatch(() => {
            var vm = new NotificationItemViewModel(item, DismissNotificationCommand);
            // Newest first, so trimming from the end removes the oldest.
            Notifications.Insert(0, vm);
            while (Notifications.Count > MaxNotifications)
                Notifications.RemoveAt(Notifications.Count - 1);   // drop oldest visible
            Raise(nameof(HasNotifications));
            // Each notification gets its own one-shot timer; a card already trimmed out makes
            // Remove a no-op.
            if (_useTimers) {
                var timer = new DispatcherTimer { Interval = NotificationLifetime }; // transient lifetime
                timer.Tick += (_, _) => {
                    // Stopped first so the removal runs only once.
                    timer.Stop();
                    Notifications.Remove(vm);                      // real exit transition fires
                    Raise(nameof(HasNotifications));
                };
                timer.Start();
            }
        });
    }

    // ---- Modal state ----

    /// <summary>The open modal key (null = none). Leaving the playlist modal
    /// abandons its draft.</summary>
    public string? ActiveModal {
        get => _activeModal;
        private set {
            // Captured before Set, because afterwards _activeModal already holds the new value.
            string? previous = _activeModal;
            // Every derived visibility and animation flag must be raised here; a flag left out of
            // this list goes stale in the view.
            if (Set(ref _activeModal, value)) {
                // Runs only on a real change away from "playlist"; setting "playlist" again keeps
                // the draft.
                if (previous == "playlist") _playlist?.Abandon();
                Raise(nameof(IsPlaylistVisible));
                Raise(nameof(IsModalVisible));
                Raise(nameof(ModalBlurRadius));
                Raise(nameof(IsAddUrlVisible));
                Raise(nameof(IsAboutVisible));
                Raise(nameof(IsSettingsVisible));
                Raise(nameof(BrowserPulseAnimating));
                Raise(nameof(IsDetailsVisible));
                Raise(nameof(IsSmartIntroVisible));
                Raise(nameof(IsCategoryCorrectVisible));
                Raise(nameof(IsSiteRuleAskVisible));
                Raise(nameof(IsRemoveConfirmVisible));
                Raise(nameof(IsRenameVisible));
                Raise(nameof(IsHashVerifyVisible));
                Raise(nameof(IsRenewLinkVisible));
                Raise(nameof(IsSitePassVisible));
                Raise(nameof(IsMoveVisible));
                Raise(nameof(IsBulkRemoveConfirmVisible));
                Raise(nameof(IsBatchLinksVisible));
                Raise(nameof(IsFeedbackVisible));
                Raise(nameof(FeedbackSendingAnimating));
                Raise(nameof(FeedbackSentAnimating));
                Raise(nameof(IsSpeedLimitVisible));
                Raise(nameof(IsRetryPolicyVisible));
                Raise(nameof(IsBugReportVisible));
                Raise(nameof(IsUpdateVisible));
                RaiseUpdateAnimationGates();
                Raise(nameof(IsUpdateFailedPhase));
                Raise(nameof(IsUpdateUpToDatePhase));
                Raise(nameof(IsUpdateCheckingPhase));
            }
        }
    }

    /// <summary>
    /// True while any modal overlay is showing.
    /// </summary>
    public bool IsModalVisible => ActiveModal != null;

    /// <summary>
    /// Backdrop blur radius: non-zero only while a modal owns the surface.
    /// </summary>
    public double ModalBlurRadius => IsModalVisible ? 4 : 0;

    public bool IsAddUrlVisible => ActiveModal == "addurl";

    public bool IsPlaylistVisible => ActiveModal == "playlist";

    /// <summary>Visibility of the standalone Add URL window.</summary>
    public bool IsStandaloneAddUrlVisible {
        get => _isStandaloneAddUrlVisible;
        private set => Set(ref _isStandaloneAddUrlVisible, value);
    }

    public bool IsAboutVisible => ActiveModal == "about";
    public bool IsSettingsVisible => ActiveModal == "settings";
    public bool IsDetailsVisible => ActiveModal == "details";

    /// <summary>Visibility of the separate properties window.</summary>
    public bool IsPropsWindowVisible {
        get => _isPropsWindowVisible;
        private set => Set(ref _isPropsWindowVisible, value);
    }

    /// <summary>Details button / double-click: the view opens the properties window.</summary>
    public event Action? PropertiesWindowRequested;

    public bool IsRemoveConfirmVisible => ActiveModal == "removeconfirm";

    // ---- Smart-categories onboarding + per-item category correction ----

    public bool IsSmartIntroVisible => ActiveModal == "smartintro";

    /// <summary>AI badges: marks rows whose badge key was already seen.</summary>
    private void ApplyAiBadgeSeen() {
        // Skip the scan while nothing has been seen yet.
        if (_aiBadgeSeen.Count == 0) return;
        foreach (DownloadItemViewModel d in _store.Downloads) {
            // Only flips false to true for AI-decided rows; a seen badge never reverts here.
            if (!d.AiBadgeSeen && d.IsAiDecided && _aiBadgeSeen.Contains(d.AiBadgeKey))
                d.AiBadgeSeen = true;
        }
    }

    /// <summary>
    /// Shows the smart-categories intro once, when the category folders mode is
    /// "ask" or "on", the intro wasn't seen yet and no other modal is open.
    /// </summary>
    private void MaybeShowSmartIntro() {
        // The session flag stops it showing twice in one session even before the saved setting
        // persists.
        if (IsDemoMode || _uiSettings.SmartIntroSeen || _smartIntroShownThisSession ||
            ActiveModal != null) return;
        string mode = Settings.CategoryFoldersMode;
        if (mode is not ("ask" or "on")) return;  // daemon setting unavailable: no prompt, no flips
        // Marked shown before the modal opens, so a re-entrant call can't open it again.
        _smartIntroShownThisSession = true;
        _uiLog.Log("smart_intro_shown", Settings.CategoryFoldersMode);
        ActiveModal = "smartintro";
    }

    public RelayCommand SmartIntroOkCommand =>
        _smartIntroOkCommand ??= RelayCommand.FromAsync(() => AnswerSmartIntroAsync(false));

    public RelayCommand SmartIntroSettingsCommand =>
        _smartIntroSettingsCommand ??= RelayCommand.FromAsync(() => AnswerSmartIntroAsync(true));

    private async Task AnswerSmartIntroAsync(bool openSettings) {
        // Saved as seen before the daemon call, so the intro won't show again even if that call
        // fails.
        _uiSettings = _uiSettings with { SmartIntroSeen = true };
        _uiSettingsStore.Save(_uiSettings);
        _uiLog.Log("smart_intro_answered", openSettings ? "settings" : "ok");
        // Only "ask" moves to "on"; an existing "on" mode is left alone.
        if (Settings.CategoryFoldersMode == "ask") {
            await GuardAsync(() =>
                _client.SetCategorySuggestionsModeAsync("on")).ConfigureAwait(false);
        }
        // The modal is switched on the UI thread, since the await above continued off it.
        _dispatch(() => {
            ActiveModal = null;
            if (openSettings) { OpenSettings(); SettingsCategory = "notify"; }
        });
    }

    // ---- correction (per item + site rule ask) ----

    /// <summary>Daemon category keys for the correction classes;
    /// empty = "generic" (no category folder).</summary>
    public static string CategoryKeyOfClass(string cls) => cls switch {
        "series" or "course" or "movie" or "clip" or "subtitle" => "video",
        "music" or "podcast" => "music",
        "book" or "document" => "documents",
        "software" => "programs",
        "image" => "pictures",
        "archive" => "compressed",
        _ => "",
    };

    public static string CategoryLabelFor(string key, UiStrings t) => key switch {
        "compressed" => t.Compressed, "documents" => t.Documents, "music" => t.Music,
        "programs" => t.Programs, "video" => t.Video, "pictures" => t.Pictures,
        _ => key,
    };

    /// <summary>The correction target list, localized, in the class list's order.</summary>
    public IReadOnlyList<CorrectionTarget> CorrectionTargets => CorrectionClasses
        .Select(c => new CorrectionTarget(c, CapitalizeFirst(DownloadItemViewModel.ClassNameFor(c, T) ?? c),
                                          CategoryLabelFor(CategoryKeyOfClass(c), T)))
        .ToList();

    /// <summary>Uppercases only the first letter ("series" -> "Series").</summary>
    public static string CapitalizeFirst(string s) =>
        s.Length == 0 || !char.IsLower(s[0]) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public bool IsCategoryCorrectVisible => ActiveModal == "categorycorrect";
    public bool IsSiteRuleAskVisible => ActiveModal == "siteruleask";

    /// <summary>Modal target: fixed when the modal opens so it stays stable while the
    /// user reads it, even if the table selection changes underneath.</summary>
    public string CorrectTargetName => _correctTarget?.Filename ?? "";

    /// <summary>
    /// Correction applies to exactly one row; a multi-selection sets an error and opens nothing.
    /// </summary>
    public RelayCommand ChangeCategoryCommand => _changeCategoryCommand ??= new RelayCommand(p => {
        if (HasMultiSelection) {
            SetActionError(t => t.SingleOnlyMsg);
            return;
        }
        DownloadItemViewModel? item = Resolve(p);
        if (item == null) return;
        // Pinned here so the modal and the later apply keep acting on this row even when the
        // selection changes.
        _correctTarget = item;
        Raise(nameof(CorrectTargetName));
        // Raised on each open so the list is localized with the current strings.
        Raise(nameof(CorrectionTargets));
        ActiveModal = "categorycorrect";
    });

    public RelayCommand ApplyCorrectionCommand => _applyCorrectionCommand ??=
        RelayCommand.FromAsync(p => ApplyCorrectionAsync(p as string));

    /// <summary>The site-rule question for the pending rule's host and category.</summary>
    public string SiteRuleAskText => _pendingRule is { } r
        ? string.Format(T.RuleAskBodyFmt, r.Host, CategoryLabelFor(r.Category, T))
        : "";

    public async Task ApplyCorrectionAsync(string? cls) {
        DownloadItemViewModel? row = _correctTarget;
        // Unknown class keys are rejected before any daemon call.
        if (row == null || string.IsNullOrEmpty(cls)
                        || Array.IndexOf(CorrectionClasses, cls) < 0) {
            return;
        }

        CorrectCategoryResultDto? result = null;
        // GuardAsync turns a failure into the action error, leaving result null; both are checked
        // before anything is applied.
        await GuardAsync(async () => {
            result = await _client.CorrectDownloadCategoryAsync(row.Id, cls).ConfigureAwait(false);
        }).ConfigureAwait(false);
        _dispatch(() => {
            // On failure the modal stays open and the action-error bar carries the reason.
            if (HasActionError || result == null) return; // daemon-phrased reason
            row.Apply(result.Download);
            RefreshDerivedState();
            _uiLog.Log("category_corrected", cls);
            _notifications.ShowInfo(T.CorrectDoneTitle, string.Format(T.CorrectDoneFmt, row.Filename, CategoryLabelFor(CategoryKeyOfClass(cls), T)));

            // A suggested site rule chains straight into the ask modal; otherwise the flow ends
            // here.
            if (result.SuggestRule is { } rule) {
                _pendingRule = rule;
                Raise(nameof(SiteRuleAskText));
                ActiveModal = "siteruleask";
            } else {
                ActiveModal = null;
            }
        });
    }

    public RelayCommand SiteRuleYesCommand => _siteRuleYesCommand ??=
        RelayCommand.FromAsync(() => AnswerSiteRuleAsync(true));

    public RelayCommand SiteRuleNoCommand => _siteRuleNoCommand ??=
        RelayCommand.FromAsync(() => AnswerSiteRuleAsync(false));

    public async Task AnswerSiteRuleAsync(bool accept) {
        SiteRuleDto? rule = _pendingRule;
        // With no pending rule, a second click is a no-op.
        if (rule == null) return;
        await GuardAsync(() =>
            _client.AnswerSiteRuleAsync(rule.Host, rule.Category, accept)).ConfigureAwait(false);
        _uiLog.Log("category_site_rule_answered", accept ? "yes" : "no");
        _dispatch(() => {
            // The pending rule and the modal are cleared even when the daemon call failed.
            _pendingRule = null;
            ActiveModal = null;
        });
    }

    // ---- Learning state (settings card "what ALVAVAN learned") ----

    /// <summary>Installed site-rule rows as of the last load/delete/reset.</summary>
    public ObservableCollection<SiteRuleRow> SiteRules { get; } = [];

    /// <summary>False once the daemon couldn't answer the learning summary:
    /// the card shows a note instead of a false empty state.</summary>
    public bool LearningSupported {
        get => _learningSupported;
        private set => Set(ref _learningSupported, value);
    }

    /// <summary>"Applied N times" — ALVAVAN's own applied-correction tally; the
    /// "none" text when neither corrections nor rules are known.</summary>
    public string LearningCountText => _learnedCorrections <= 0 && SiteRules.Count <= 0
        ? T.SvLearnNone
        : string.Format(T.SvLearnCountFmt, Alvavan.UI.Services.UiCulture.Digits(_learnedCorrections.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>True when any corrections or rules are known.</summary>
    public bool HasLearning => _learnedCorrections > 0 || SiteRules.Count > 0;

    /// <summary>Inline confirm for resetting everything ALVAVAN learned.</summary>
    public bool IsResetLearningConfirming {
        get => _isResetLearningConfirming;
        private set => Set(ref _isResetLearningConfirming, value);
    }

    private void ApplyLearning(LearningSummaryDto? summary) {
        // A null summary from a failed guarded call leaves the shown state as it was.
        if (summary == null) return;
        _dispatch(() => {
            // Any good answer marks learning as supported again.
            LearningSupported = true;
            _learnedCorrections = summary.Corrections;
            // The rows are rebuilt fully from the daemon's answer, not merged.
            SiteRules.Clear();
            foreach (SiteRuleDto rule in summary.Rules) {
                SiteRules.Add(new SiteRuleRow(rule.Host,
                    string.Format(T.SvLearnRuleFmt, rule.Host, CategoryLabelFor(rule.Category, T))));
            }
            Raise(nameof(LearningCountText));
            Raise(nameof(HasLearning));
        });
    }

    /// <summary>Loads the learning summary. When the daemon is unavailable or
    /// answers with an error, the card is marked unsupported.</summary>
    private async Task LoadLearningAsync() {
        if (IsDemoMode) return;

        try {
            LearningSummaryDto summary =
                await _client.GetLearningAsync().ConfigureAwait(false);
            ApplyLearning(summary);
        } catch (Exception ex) when (ex is DaemonUnavailableException or DaemonErrorException) {
            _dispatch(() => LearningSupported = false);
        }
    }

    public RelayCommand DeleteSiteRuleCommand => _deleteSiteRuleCommand ??=
        RelayCommand.FromAsync(async p => {
            // A non-string or empty parameter is ignored.
            if (p is not string host || host.Length == 0) return;
            LearningSummaryDto? summary = null;
            await GuardAsync(async () => summary = await _client.DeleteSiteRuleAsync(host).ConfigureAwait(false)).ConfigureAwait(false);
            ApplyLearning(summary);
        });

    public RelayCommand ResetLearningCommand => _resetLearningCommand ??=
        new RelayCommand(_ => IsResetLearningConfirming = true);

    public RelayCommand CancelResetLearningCommand => _cancelResetLearningCommand ??=
        new RelayCommand(_ => IsResetLearningConfirming = false);

    public RelayCommand ConfirmResetLearningCommand => _confirmResetLearningCommand ??=
        RelayCommand.FromAsync(async () => {
            LearningSummaryDto? summary = null;
            await GuardAsync(async () => summary = await _client.ResetLearningAsync().ConfigureAwait(false)).ConfigureAwait(false);
            _uiLog.Log("smart_categories_learning_reset");
            // The inline confirm closes even if the reset failed.
            _dispatch(() => IsResetLearningConfirming = false);
            ApplyLearning(summary);
        });

    // ---- Add URL: queue + advanced + single-app ----

    /// <summary>"Will save to: X — Reason" (Add URL modal): preview of the
    /// destination for the current URL.</summary>
    public string AddUrlDestinationText {
        get => _addUrlDestinationText;
        private set {
            if (Set(ref _addUrlDestinationText, value))
                Raise(nameof(HasAddUrlDestination));
        }
    }

    public bool HasAddUrlDestination => _addUrlDestinationText.Length > 0;

    /// <summary>Preview for the current URL + category override, version-tagged
    /// so a slower answer for an older state can no longer overwrite
    /// the newer one.</summary>
    public async Task RefreshAddUrlDestinationAsync() {
        // Bumped at the start, so any preview already in flight is stale from this point on.
        int version = ++_addUrlPreviewVersion;
        string url = AddUrlText.Trim();
        // An invalid URL clears the line at once, and no request is sent.
        if (IsDemoMode || !UrlValidation.IsDownloadableUrl(url)) {
            AddUrlDestinationText = "";
            return;
        }
        string category = AddUrlCatKey;
        DestinationPreviewDto? preview = null;
        try {
            preview = await _client.PreviewDestinationAsync(
                url, null, category, null, null, null).ConfigureAwait(false);
        } catch (Exception ex) when (ex is DaemonUnavailableException or DaemonErrorException) {
            // Best-effort preview: offline or unsupported -> just no line.
        }
        _dispatch(() => {
            // Only the newest request may write; an older answer that arrives late is dropped.
            if (version != _addUrlPreviewVersion) return;
            AddUrlDestinationText = preview is null
                ? ""
                : DestinationLine(preview.Folder, preview.Reason);
        });
    }

    /// <summary>Folder + localized reason (same mapping the inspector uses), e.g.
    /// "C:\...\Video — detected as video".</summary>
    private string DestinationLine(string folder, string? reason) {
        var path = SettingsSnapshotViewModel.StripExtendedPrefix(folder);
        var why = DownloadItemViewModel.CategoryReasonTextFor(reason, T);
        return why == null ? path : path + " — " + why;
    }

    // Debounced (400 ms) preview on URL edits: only the latest edit's preview lands.
    private async Task DebouncedAddUrlDestinationAsync() {
        // Each edit claims a version; only the edit still newest after 400 ms requests a preview.
        int version = ++_addUrlPreviewVersion;
        // Resumes on the UI thread, where the edits bump the version and the preview line is bound.
        await Task.Delay(400);
        if (version != _addUrlPreviewVersion) return;  // a newer edit won
        // This bumps the version again, which is harmless because only this call's continuation
        // compares against it afterwards.
        await RefreshAddUrlDestinationAsync().ConfigureAwait(false);
    }
    public string AddUrlText {
        get => _addUrlText;
        set {
            if (Set(ref _addUrlText, value)) {
                Raise(nameof(AddUrlError));
                Raise(nameof(HasAddUrlError));
                Raise(nameof(IsAddUrlSubmittable));
                Raise(nameof(AddUrlIsInsidePlaylist));
                // The commands are created after the constructor may first set AddUrlText, hence
                // the null checks.
                StartAddedUrlCommand?.RaiseCanExecuteChanged();
                AddUrlLaterCommand?.RaiseCanExecuteChanged();
                // Fire-and-forget; without timers no preview is requested on edits.
                if (_useTimers) DebouncedAddUrlDestinationAsync();
            }
        }
    }

    /// <summary>Inline URL error under the field (none for empty text).</summary>
    public string AddUrlError => UrlValidation.Validate(AddUrlText) switch {
        UrlValidation.UrlError.None => "",
        UrlValidation.UrlError.Empty => "",   // nothing typed yet: no nagging
        UrlValidation.UrlError.UnsupportedScheme => T.AuErrScheme,
        _ => T.AuErrInvalid,
    };

    public bool HasAddUrlError => AddUrlError.Length > 0;

    /// <summary>Start/Later enabled only for a downloadable (http/https) link.</summary>
    public bool IsAddUrlSubmittable => UrlValidation.IsDownloadableUrl(AddUrlText);

    /// <summary>Clipboard reader injected by the view (Avalonia clipboard);
    /// null in unit tests — then prefill silently does nothing.</summary>
    public Func<Task<string?>>? ClipboardReader { get; set; }

    /// <summary>Raised after a successful auto-paste so the view can select the
    /// whole field. Only the paste case: typed or shortcut-prefilled input is
    /// not selected.</summary>
    public event Action? AddUrlPrefilledFromClipboard;

    /// <summary>While the dialog is opening, exactly one valid http/https clipboard
    /// link pre-fills the field — applied only when the field is still empty
    /// (the user always wins the race).</summary>
    public async Task TryPrefillAddUrlFromClipboardAsync() {
        Func<Task<string?>>? reader = ClipboardReader;
        if (reader == null) return;
        string? clip = null;
        // Any clipboard failure counts the same as an empty clipboard.
        try { clip = await reader().ConfigureAwait(false); } catch { }
        string? link = UrlValidation.SingleLinkForPrefill(clip);
        if (link == null) return;
        _dispatch(() => {
            if (UrlValidation.Validate(AddUrlText) == UrlValidation.UrlError.Empty) {
                AddUrlText = link;
                // The URL itself is left out of the log.
                _uiLog.Log("addurl_prefilled_from_clipboard");             // no URL value
                AddUrlPrefilledFromClipboard?.Invoke();
            }
        });
    }

    /// <summary>
    /// Queue-only mode: the primary button reads "Add to queue" instead of "Start now".
    /// </summary>
    public bool AddUrlQueueOnly {
        get => _addUrlQueueOnly;
        set {
            if (Set(ref _addUrlQueueOnly, value))
                Raise(nameof(AddUrlPrimaryLabel));
        }
    }

    public string AddUrlPrimaryLabel => _addUrlQueueOnly ? T.AuAddToQueue : T.StartNow;

    /// <summary>
    /// Advanced: server username / password for the new download.
    /// </summary>
    public string AddUrlUser {
        get => _addUrlUser;
        set => Set(ref _addUrlUser, value);
    }

    public string AddUrlPass {
        get => _addUrlPass;
        set => Set(ref _addUrlPass, value);
    }

    private void ResetAddUrlForm() {
        AddUrlText = "https://";
        AddUrlQueueOnly = false;
        AddUrlUser = "";
        AddUrlPass = "";
        ClearAddUrlCategory();
    }

    // ---- Shortcuts + Capture ----

    public event Action? FocusSearchRequested;

    /// <summary>Request the view to open Add URL as a window against the tray.</summary>
    public event Action? TrayAddUrlRequested;

    /// <summary>
    /// Stored as a function of the strings, so the message follows a language change.
    /// </summary>
    public string? ActionError => _actionErrorText?.Invoke(T);

    private void SetActionError(Func<UiStrings, string> text) {
        _actionErrorText = text;
        Raise(nameof(ActionError));
        Raise(nameof(HasActionError));
    }

    /// <summary>The bar shows only a non-empty message.</summary>
    public bool HasActionError => !string.IsNullOrEmpty(ActionError);

    // ---- Browser capture import ----

    /// <summary>True when there is a pending browser capture to confirm or hand off.</summary>
    public bool HasCapture => _store.ActiveCapture != null;

    /// <summary>True only when the pending capture is NOT from a known browser.</summary>
    public bool HasInlineCapture => _store.ActiveCapture is { } c && !IsBrowserCaptureSource(c.Source);

    /// <summary>Classification by the closed set of browser keys (case-insensitive);
    /// anything else counts as not a browser.</summary>
    public static bool IsBrowserCaptureSource(string? source) =>
        source?.ToLowerInvariant() is "chrome" or "edge" or "brave" or "firefox";

    /// <summary>
    /// Raised after the capture transition settles.
    /// </summary>
    public event Action<BrowserCaptureDto?>? BrowserCaptureChanged;

    /// <summary>Filename if the browser sent one, otherwise the URL with its query
    /// redacted (can be long/noisy).</summary>
    public string CaptureName {
        get {
            // Only the URL fallback is redacted; a suggested filename is shown as it came.
            return _store.ActiveCapture?.SuggestedFilename ?? RedactQuery(_store.ActiveCapture?.Url ?? "");
        }
    }

    public string CaptureUrlDisplay => RedactQuery(_store.ActiveCapture?.Url ?? "");

    /// <summary>URL with any `?query` redacted (can carry a token/signature) before
    /// it reaches the card/log text.</summary>
    public static string RedactQuery(string url) {
        // Cuts at the first '?'; a fragment without a query is kept.
        int i = url.IndexOf('?');
        return i < 0 ? url : url[..i];
    }

    public RelayCommand AddUrlCommand { get; }
    public RelayCommand CloseModalCommand { get; }

    /// <summary>Closes the standalone Add URL window (not the inline modal).</summary>
    public RelayCommand CloseStandaloneAddUrlCommand { get; }
    public RelayCommand AboutCommand { get; }

    public RelayCommand StartAddedUrlCommand { get; }

    public RelayCommand AddUrlLaterCommand { get; }

    public RelayCommand ResumeSelectedCommand { get; }
    public RelayCommand AdvanceSelectedCommand { get; }
    public RelayCommand PauseSelectedCommand { get; }
    public RelayCommand StartSelectedCommand { get; }

    public RelayCommand CancelSelectedCommand { get; }

    public RelayCommand RaisePriorityCommand { get; }
    public RelayCommand LowerPriorityCommand { get; }
}
