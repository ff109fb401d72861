/*
 * Turns store, settings and row events into UI reactions: property-change notifications, tray
 * linger windows, toasts and persisted user-settings flags. Command handlers route toolbar, tray
 * and modal actions to client calls through RowActionAsync, BulkAsync or GuardAsync, each paired
 * with a can-execute predicate that compares row status strings. In demo mode, toasts, settings
 * writes, batch links and browser-capture callbacks are skipped, while property notifications and
 * tray lingers still run. The file also defines small records for correction targets, site rules
 * and update-note groups, plus a table that maps localized update-note headings to group kinds.
 */
using System.Collections.Concurrent;

using System.ComponentModel;




using System.Text.Json;

using Avalonia.Controls;

using Avalonia.Threading;

using Alvavan.UI.Models;

using Alvavan.UI.Services;



namespace Alvavan.UI.ViewModels;



public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Static and settable, so a change here applies to every view-model instance.
    /// </summary>
    public static TimeSpan SmartSearchDelay { get; set; } = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// A single shared empty map, used where a search yields no hits.
    /// </summary>
    private static readonly IReadOnlyDictionary<ulong, SearchHitDto> NoSmartHits = new Dictionary<ulong, SearchHitDto>();

    /// <summary>
    /// These durations are passed to TrayLinger. Error state stays one second longer than
    /// completion state: six seconds against five.
    /// </summary>
    public static readonly TimeSpan TrayCompleteLinger = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan TrayErrorLinger = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan NotificationLifetime = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The categories a user may pick when correcting a download's classification.
    /// </summary>
    public static readonly string[] CorrectionClasses =
        ["series", "movie", "course", "clip", "music", "podcast", "book", "document", "software", "image", "archive"];

    private void Log(string e) => _uiLog?.Log(e);

    private NotificationStrings CurrentNotificationStrings() => NotificationTemplates();

    private void OnDownloadProgressed() => Raise(nameof(TrayIcon));

    private void UsageChanged()
    {
        if (IsReportActive) Report.Refresh();
    }

    private void OnCheckMissingFilesRequested() => CheckMissingFilesAsync();

    private void OnStorePropertyChanged(object? sender, PropertyChangedEventArgs e) => RaiseGlobalActionState();

    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to CategoryFoldersMode can bring up the intro. All other settings changes
        // are ignored here.
        if (e.PropertyName == "CategoryFoldersMode") MaybeShowSmartIntro();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e) => RaiseGlobalActionState();

    private void OnBatchLinks(BatchLinksDto dto)
    {
        if (!IsDemoMode) BeginBatchLinks(dto);
    }

    private void OnActiveCaptureChanged()
    {
        Raise(nameof(HasCapture));
        Raise(nameof(HasInlineCapture));
        Raise(nameof(CaptureName));
        Raise(nameof(CaptureUrlDisplay));

        if (!IsDemoMode)
        {
            // Subscribers receive the store's active capture even when it is null. The extension
            // presence check runs only when a capture exists.
            BrowserCaptureChanged?.Invoke(_store.ActiveCapture);
            if (_store.ActiveCapture is not null) RefreshExtensionPresence();
        }
    }

    private void OnRowCompleted(DownloadItemViewModel row)
    {
        // The completion linger starts only when nothing is active or queued, so it follows the
        // last finished download rather than each one.
        if (ActiveCount == 0 && QueuedCount == 0) TrayLinger(ref _trayCompleteUntil, TrayCompleteLinger);
        if (!IsDemoMode) _notifications.ShowDownloadCompleted(row.Filename);
    }

    private void OnAiBadgeSeen(DownloadItemViewModel row)
    {
        // HashSet.Add returns false for a key already seen, so a repeat sighting neither rewrites
        // settings nor logs.
        if (IsDemoMode || !_aiBadgeSeen.Add(row.AiBadgeKey)) return;
        // A null persisted list counts as empty before the new key is appended.
        var list = (_uiSettings.AiBadgeSeen ?? []).Append(row.AiBadgeKey).ToArray();
        // Keeps only the newest 2000 keys. With 2001 entries, the oldest is dropped. The in-memory
        // set is rebuilt so it matches the trimmed list. Below the cap, the set already holds the
        // key from the Add above.
        if (list.Length > 2000) { list = list[^2000..]; _aiBadgeSeen = new HashSet<string>(list, StringComparer.Ordinal); }
        // The record is copied with the new list, then the copy is saved and becomes the current
        // settings.
        _uiSettings = _uiSettings with { AiBadgeSeen = list };
        _uiSettingsStore.Save(_uiSettings);
        _uiLog.Log("ai_badge_seen");
    }

    private void OnCategorised(DownloadItemViewModel row)
    {
        // This is a one-time notice. A row without a category returns early and leaves the flag
        // unset. The flag is saved before the toast is shown.
        if (IsDemoMode || _uiSettings.AiFirstNoticeShown || row.Category is not { } cat) return;
        _uiSettings = _uiSettings with { AiFirstNoticeShown = true };
        _uiSettingsStore.Save(_uiSettings);
        _uiLog.Log("ai_first_notice_shown", cat);
        _notifications.ShowInfo(T.AiNoticeTitle, string.Format(T.AiNoticeBodyFmt, row.Filename, CategoryLabelFor(cat, T)));
    }

    /// <summary>Security warning toast for a transfer whose content is disguised behind a decoy
    /// type (title + decoy label). No-op in demo mode and for non-disguised transfers.</summary>
    private void OnDisguised(DownloadItemViewModel row)
    {
        if (IsDemoMode) return;
        var code = DownloadItemViewModel.DisguisedDecoyOf(row.CategoryReason);
        // Both a decoy code and a localized decoy name for the current strings are needed. If the
        // lookup gives null, no warning is shown or logged.
        if (code is null || DownloadItemViewModel.DecoyNameFor(code, T) is not { } decoy) return;
        _uiLog.Log("disguised_file_warned", DownloadItemViewModel.DisguisedDecoyOf(row.CategoryReason));
        _notifications.ShowSecurityWarning(T.DisguisedTitle, string.Format(T.DisguisedBodyFmt, row.Filename, decoy));
    }
    private void OnRowFailed(DownloadItemViewModel row)
    {
        // The error linger starts even in demo mode. Only the toast is suppressed there.
        TrayLinger(ref _trayErrorUntil, TrayErrorLinger);
        if (!IsDemoMode) _notifications.ShowDownloadFailed(row.Filename, row.ErrorCodeToast, row.ErrorMessageToast);
    }

    private void OnGraphTimerTick(object? sender, EventArgs e) => SampleSpeed();

    private void ShowAddUrlModal()
    {
        // The form is reset before the modal opens, so earlier input is not shown. The clipboard
        // prefill then runs without being awaited.
        ResetAddUrlForm();
        ActiveModal = "addurl";
        TryPrefillAddUrlFromClipboardAsync();
    }

    private void CloseModal() => ActiveModal = null;

    private void CloseAddUrlModal() => IsStandaloneAddUrlVisible = false;

    private void ShowAbout() => ActiveModal = "about";

    /// <summary>AddDownload Download: queue and start right away.</summary>
    private Task SubmitAddUrlAddDownloadAsync() => SubmitAddUrlAsync(confirm: true);

    /// <summary>
    /// Queue-now and queue-only submission share the same submittable check.
    /// </summary>
    private bool CanAddUrlAddDownload() => IsAddUrlSubmittable;

    /// <summary>AddDownload Queue: added without starting.</summary>
    private Task SubmitAddUrlAddQueueAsync() => SubmitAddUrlAsync(confirm: false);

    private bool CanAddUrlAddQueue() => IsAddUrlSubmittable;

    private Task ResumeDownloadAsync(object? parameter) => RowActionAsync(parameter, r =>
        _client.ResumeDownloadNowAsync(r.Id));

    /// <summary>
    /// The status string must match exactly. A null target gives false because null never equals
    /// "paused".
    /// </summary>
    private bool CanResume(object? parameter) => ActionTarget(parameter)?.Status == "paused";

    private Task PauseDownloadAsync(object? parameter) => RowActionAsync(parameter, r =>
        _client.PauseDownloadAsync(r.Id));

    private bool CanPause(object? parameter) => ActionTarget(parameter)?.Status == "downloading";

    private Task StartDownloadAsync(object? parameter) => RowActionAsync(parameter, r =>
        _client.StartDownloadAsync(r.Id));

    private Task CancelDownloadAsync(object? parameter) => RowActionAsync(parameter, r =>
        _client.CancelDownloadAsync(r.Id));

    /// <summary>
    /// Priority moves in steps of ten, up or down.
    /// </summary>
    private Task ChangePriorityUpAsync(object? parameter) => ChangePriorityAsync(parameter, 10);

    private Task ChangePriorityDownAsync(object? parameter) => ChangePriorityAsync(parameter, -10);

    /// <summary>
    /// Opens the properties window for the resolved row.
    /// </summary>
    private void ShowProperties(object? parameter)
    {
        var row = Resolve(parameter);
        if (row is null) return;
        DetailsTarget = row;
        IsPropsWindowVisible = true;
        PropertiesWindowRequested?.Invoke();
    }

    private void ClosePropertiesWindow() => IsPropsWindowVisible = false;

    private Task GlobalPauseAllAsync() => GuardAsync(() => _client.PauseAllAsync());

    private bool CanGlobalPauseAll() => CanPauseAll;

    private Task GlobalResumeAllAsync() => GuardAsync(() => _client.ResumeAllAsync());

    private bool CanGlobalResumeAll() => CanResumeAll;

    private Task GlobalPauseQueueAsync() => GuardAsync(() => _client.SuspendQueueAsync());

    private bool CanPauseQueue() => CanSuspendQueue;

    private Task GlobalResumeQueueAsync() => GuardAsync(() => _client.ResumeQueueAsync());

    private bool CanGlobalResumeQueue() => CanResumeQueue;

    /// <summary>Toolbar guard: Start/Resume becomes available only when the target row can advance.</summary>
    private bool CanAdvanceTarget(object? parameter) => CanAdvance(ActionTarget(parameter));

    /// <summary>
    /// Any resolved row may be removed unless it is downloading. With no target, removal is
    /// disabled.
    /// </summary>
    private bool CanRemoveRow(object? parameter) =>
        ActionTarget(parameter) is { } r && r.Status != "downloading";

    private bool CanRetryRow() => AnySelected(r => r.CanRetry);

    private void CopyComputedHash()
    {
        // An empty hash text raises no clipboard request.
        if (HashComputedText.Length > 0) ClipboardRequested?.Invoke(HashComputedText);
    }

    /// <summary>Renew Link behind the confirmation dialog; the second variant downloads the new link as a new file.</summary>
    private Task RenewLinkConfirmAsync() => ConfirmRenewLinkAsync(downloadAsNew: false);

    private Task RenewLinkAsNewAsync() => ConfirmRenewLinkAsync(downloadAsNew: true);

    private Task BulkPauseAsync() => BulkAsync(CanBulkPause, r => _client.PauseDownloadAsync(r.Id));

    private bool CanBulkPauseSelection() => AnySelected(CanBulkPause);

    private Task BulkResumeAsync() => BulkAsync(CanBulkResume, r => _client.ResumeDownloadNowAsync(r.Id));

    private bool CanBulkResumeSelection() => AnySelected(CanBulkResume);

    private Task BulkCancelAsync() => BulkAsync(CanBulkCancel, r => _client.CancelDownloadAsync(r.Id));

    private bool CanBulkCancelSelection() => AnySelected(CanBulkCancel);

    private bool CanBulkRemoveSelection() => AnySelected(CanBulkRemove);

    /// <summary>Remove selection window, pure mapping: file deletion applies to completed rows
    /// only, with the Recycle-Bin vs permanent choice carried per row.</summary>
    private Task BulkRemoveAsync() => BulkAsync(CanBulkRemove,
        r =>
        {
            // Example: a paused row with DeleteFileChecked set gives deleteFile false and mode
            // "none". A completed row with both boxes set gives "permanent".
            var deleteFile = DeleteFileChecked && r.Status == "completed";
            return _client.RemoveDownloadAsync(r.Id, deleteFile,
                deleteFile ? DeletePermanent ? "permanent" : "trash" : "none");
        }, removeOnSuccess: true, closeModal: true);

    private Task CreateStartQueueTaskAsync() => CreateTaskAsync("start_queue");

    private Task CreatePauseActiveTaskAsync() => CreateTaskAsync("pause_active");

    private void ResetEditExtensionsDefaults() => EditCaptureFileTypes = DefaultCaptureFileTypes;

    private void ResetEditSiteExclusionsDefaults() => EditCaptureSiteExclusions = DefaultCaptureSiteExclusions;

    /// <summary>
    /// A hidden toolbar is revealed first, then the search box takes focus.
    /// </summary>
    private void ToggleSearchFocus()
    {
        // The toolbar is shown before focus is requested, so the search box is visible when it
        // receives focus.
        if (!_toolbarVisible)
        {
            _uiLog.Log("toolbar_shown_for_search");
            SetToolbarVisible("show");
        }

        FocusSearchRequested?.Invoke();
    }

    private void ShowMainWindow() => _window?.ShowAndFocus();

    /// <summary>
    /// Tray-menu entry point for the standalone Add-URL window.
    /// </summary>
    private void ShowAddUrlFromTray()
    {
        // An open in-window Add URL modal is closed before the standalone window is used.
        if (IsAddUrlVisible) ActiveModal = null;
        // If the standalone window is already visible, its form contents are kept and only
        // TrayAddUrlRequested fires again.
        if (!IsStandaloneAddUrlVisible)
        {
            // Fresh, empty, unclassified Add URL before the window shows.
            ResetAddUrlForm();
            IsStandaloneAddUrlVisible = true;
            TryPrefillAddUrlFromClipboardAsync();
        }
        TrayAddUrlRequested?.Invoke();
    }

    private void OpenSettingsFromTray()
    {
        // The main window is shown and focused first, so the settings open in a visible window.
        _window?.ShowAndFocus();
        OpenSettings();
    }

    private void DismissNotification(object? parameter)
    {
        // HasNotifications is raised only when something was actually removed. Parameters that are
        // not notifications are ignored.
        if (parameter is NotificationItemViewModel n && Notifications.Remove(n)) Raise(nameof(HasNotifications));
    }

    private void RetryConnection()
    {
        // TrySetResult completes the retry signal without throwing if it is already completed.
        // EnsureConnectLoop then makes sure a connect loop is running.
        _retrySignal.TrySetResult();
        EnsureConnectLoop();
    }

    /// <summary>
    /// A null or non-string parameter falls back to the "all" view.
    /// </summary>
    private void SelectView(object? parameter) => SetView((parameter as string) ?? "all");

    /// <summary>
    /// A parameter that is not a row is passed on as null.
    /// </summary>
    private void SelectRowFromParameter(object? parameter) => SelectRow(parameter as DownloadItemViewModel);

    public sealed record CorrectionTarget(string Class, string Label, string CategoryLabel);

    public sealed record SiteRuleRow(string Host, string Text);

    /// <summary>One tag-headed group of an update note, with its kind, tag text, count text and items.</summary>
    public sealed partial record UpdateNoteGroup(string Kind, string Tag, string CountText, IReadOnlyList<string>? Items)
    {
        /// <summary>
        /// Each flag is an exact, case-sensitive match on Kind. HasTag is true for every kind other
        /// than "note", including unlisted kinds.
        /// </summary>
        public bool IsNew => Kind == "new";
        public bool IsImp => Kind == "imp";
        public bool IsFix => Kind == "fix";
        public bool IsSec => Kind == "sec";
        public bool IsAi => Kind == "ai";
        public bool IsNote => Kind == "note";
        public bool HasTag => Kind != "note";
    }

    /// <summary>
    /// Update-note heading prefixes (English, Persian, Arabic, German and Turkish) mapped to
    /// their group kind.
    /// </summary>
    private static readonly (string Prefix, string Kind)[] UpdateNotePrefixes =
    [
        ("new", "new"), ("added", "new"), ("جدید", "new"), ("جديد", "new"), ("neu", "new"), ("yeni", "new"),
        ("improved", "imp"), ("improvement", "imp"), ("بهبود", "imp"), ("تحسين", "imp"),
        ("verbessert", "imp"), ("verbesserung", "imp"),
        ("iyileştirme", "imp"), ("İyileştirme", "imp"), ("iyileştirildi", "imp"), ("İyileştirildi", "imp"),
        ("fix", "fix"), ("fixed", "fix"), ("رفع اشکال", "fix"), ("رفع باگ", "fix"), ("إصلاح", "fix"),
        ("behoben", "fix"), ("fehlerbehebung", "fix"), ("düzeltme", "fix"), ("düzeltildi", "fix"),
        ("security", "sec"), ("امنیت", "sec"), ("امنیتی", "sec"), ("أمان", "sec"), ("sicherheit", "sec"), ("güvenlik", "sec"),
        ("ai", "ai"), ("هوش مصنوعی", "ai"), ("ذكاء اصطناعي", "ai"), ("ki", "ai"), ("yapay zekâ", "ai"), ("yapay zeka", "ai"),
    ];
}
