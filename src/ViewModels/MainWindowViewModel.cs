using System.Collections.ObjectModel;
using System.Diagnostics;
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
namespace Alvavan.UI.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        private readonly DaemonClient _client;
        private readonly AppStateStore _store;
        private readonly Action<Action> _dispatch;
        private readonly IUiSettingsStore _uiSettingsStore;
        private EventStreamClient _events;
        /// <summary>Factory for the ConnectLoop's event-stream client. Constructed via
        /// <c>new</c> in production; tests supply a factory closed over an idle stream clone
        /// (see ConnectLoop_swapping_eventStreamFactory_changes_which_stream_client_is_used:
        /// a real factory that builds an actual daemon client opens a live Named Pipe the
        /// moment ConnectLoop tries to open the event stream, so the next ConnectLoop
        /// iteration's RequestRefresh — armed immediately after that connect attempt,
        /// before any retry delay — would fire RefreshRequested/GetSnapshotAsync while an
        /// unrelated later test was still in flight on the same client).</summary>
        private readonly Func<EventStreamClient> _eventStreamFactory;
        /// <remarks>Manual-retry signal: between failed attempts the connect loop waits on this
        /// as well as its 5-second delay, so RetryConnection can wake it early — see ConnectLoopAsync.</remarks>
        private TaskCompletionSource? _retrySignal;
        private int _connectLoopRunning;
        private readonly DispatcherTimer _graphTimer;
        private readonly List<double> _speedHistory = new();
        // Window control (start-hidden-to-tray, close-to-tray, unified exit path).
        private IWindowController? _window;
        private bool _exitRequested;
        private UiSettings _uiSettings;
        private readonly INotificationService _notifications;
        private readonly bool _useTimers;
        private IFolderPicker? _folderPicker;
        private readonly IFileLauncher _fileLauncher = new FallbackFileLauncher();
        /// <remarks>Last queried file-existence pair. The key captures EVERYTHING the queried
        /// subset depends on — filter, sort, and the identity+path of every downloaded row — so a key
        /// mismatch always means the on-screen subset changed and the set must refresh. Including keys is
        /// belt-and-braces against any future filter that reads properties the count+path key misses.</remarks>
        private string _lastFileCheckKey = "";
        private HashSet<ulong> _missingFiles = new();
        private readonly IUiLogService _uiLog;
        private readonly BugReportService _bugReport;
        private IFileSaver? _fileSaver;
        private readonly IBrowserIntegrationChecker _browserChecker;
        private readonly IBrowserRegistrar _browserRegistrar;
        private readonly IDaemonAutoStarter _daemonAutoStart;
        private readonly DownloadListView _listView;
        private UiLang _lang;
        private bool _isDark;
        private string _fontScale = "normal";
        private bool _hideCategories;
        private bool _toolbarVisible = true;
        private ConnectionState _connection = ConnectionState.Connecting;
        private volatile bool _hasConnectedOnce;
        private bool _isDemoMode;
        private string _currentView = "all";
        private string _searchQuery = "";
        // Clears when the user continues typing during the debounce window.
        private System.Threading.CancellationTokenSource? _smartSearchCts;
        private DownloadItemViewModel? _selected;
        // Anchor for ctrl+Space / shift+Space.
        private DownloadItemViewModel? _selectionAnchor;
        private bool _isEmpty;
        private string _totalSpeedStr = "";
        private IList<Point>? _graphPoints;
        private IList<Point>? _graphAreaPoints;
        private DateTime _trayCompleteUntil = DateTime.MinValue;
        private DateTime _trayErrorUntil = DateTime.MinValue;
        private readonly IOsToastService _osToast = IOsToastService.NoOp;
        /// <summary>Newest-first cap on retained toasts. Guards against the broadcast backlog a
        /// long-suspended (App-Nap'd) UI catches up on as it drains in a burst at resume.</summary>
        private const int MaxNotifications = 4;
        private string? _activeModal;
        private bool _isStandaloneAddUrlVisible;
        private bool _isPropsWindowVisible;
        // Per-download Smart-Mode badge seen-set, session only (a restart
        // intentionally re-announces). Tracks download ids whose "connection now reshaping"
        // notice already fired, so it fires exactly once per id.
        private HashSet<string> _aiBadgeSeen = new();
        /// <remarks>Shows the smart-categories intro at most once per launch, even before the saved
        /// SmartIntroSeen setting persists; that setting is the one flag PER APP to never be nagged again. Never reset.</remarks>
        private bool _smartIntroShownThisSession;
        private RelayCommand? _smartIntroOkCommand;
        private RelayCommand? _smartIntroSettingsCommand;
        private DownloadItemViewModel? _correctTarget;
        private RelayCommand? _changeCategoryCommand;
        private RelayCommand? _applyCorrectionCommand;
        /// <remarks>The rule offered by <see cref="ApplyCorrectionAsync"/> after a
        /// "This site always → X" correction, awaiting the 5-second askRule card. Null when no
        /// card is pending. Not persisted, not localized — discarded on close.</remarks>
        private SiteRuleDto? _pendingRule;
        private RelayCommand? _siteRuleYesCommand;
        private RelayCommand? _siteRuleNoCommand;
        /// <remarks>Whether the connected daemon supports the automatic self-learning
        /// model. False for a daemon predating build 123 (no get_learning response); the
        /// learned-corrections UI below stays hidden in that case, matching the site rules' silent
        /// degradation (its site-rule list already hides itself the same way).</remarks>
        private bool _learningSupported;
        /// <remarks>How many host-pattern corrections this device has learned. Refreshed
        /// on Settings-section load (LoadLearningAsync), not pushed live — matches the
        /// OpenSettings-triggered site_rules fetch.</remarks>
        private long _learnedCorrections;
        /// <remarks>Two-click confirmation state for "Reset all default categories" —
        /// flips the inline empty-state from the normal message to an Are-you-sure warning
        /// with Cancel/Confirm buttons on the first click. Plain state, no timer: confirming
        /// commits immediately (the action is reversible via the Recycle Bin), cancel or
        /// navigating away simply drops back to the normal message.</remarks>
        private bool _isResetLearningConfirming;
        private RelayCommand? _deleteSiteRuleCommand;
        private RelayCommand? _resetLearningCommand;
        private RelayCommand? _cancelResetLearningCommand;
        private RelayCommand? _confirmResetLearningCommand;
        private string _addUrlDestinationText = "";
        private int _addUrlPreviewVersion;
        private string _addUrlText = "";
        private bool _addUrlQueueOnly;
        private string _addUrlUser = "";
        private string _addUrlPass = "";
        private Func<UiStrings, string>? _actionErrorText;
        private RelayCommand? _exportReportCsvCommand;
        private DownloadItemViewModel? _detailsTarget;
        private int _editMaxConcurrent = 3;
        private int _editMaxConnections = 8;
        public const string DefaultCaptureFileTypes =
            "3GP 7Z AAC APK AVI BIN BZ2 DEB DMG EXE FLAC GZ IMG ISO M4A M4V MKV MOV MP3 MP4 " +
            "MPEG MPG MSI MSU OGG OGV PDF PPS PPT PPTX RAR RPM TAR TIF TIFF WAV WEBM WMA WMV " +
            "XZ Z ZIP";

        private string _editCaptureFileTypes = DefaultCaptureFileTypes;
        public const string DefaultCaptureSiteExclusions =
            "*.update.microsoft.com download.windowsupdate.com *.download.windowsupdate.com " +
            "siteseal.thawte.com ecom.cimetz.com *.voice2page.com";

        private string _editCaptureSiteExclusions = DefaultCaptureSiteExclusions;
        private long _editSpeedLimitKb;
        private bool _editQueueSuspended;
        private bool _editDefaultAutoRetry;
        private long _editDefaultMaxRetries = 5;
        private bool _editMinimizeToTray;
        private bool _editStartMinimized;
        private bool _editShowTrayIcon = true;
        private UpdateService? _updateService;
        private string? _updateBadgeVersion;
        private readonly HashSet<string> _announcedThisSession = new(StringComparer.Ordinal);
        private RelayCommand? _showUpdateOfferCommand;
        private RelayCommand? _setUpdateChannelCommand;
        private RelayCommand? _openStorePageCommand;
        /// <remarks>Key rather than string so a language switch rebuilds it; blank means hidden.</remarks>
        private Func<UiStrings, string>? _updateStatusText;
        private string? _updateDownloadUrl;
        private RelayCommand? _checkUpdatesCommand;
        private bool _updateCheckInFlight;
        private bool _lastCheckWasManual;
        private CancellationTokenSource? _updateCheckCts;
        private UpdateManifest? _pendingManifest;
        private CancellationTokenSource? _updateCts;
        private bool _updateDownloadInFlight;
        private UpdateState _updatePhase = UpdateState.None;
        private RelayCommand? _cancelUpdateCheckCommand;
        private bool? _updateAutoCheckEnabled;
        private bool _updatedOkNotice;
        private bool _updateFailureIsDownload;
        private bool _updateNotesAreRtl;
        private string _updatePackageMeta = "";
        private double _updateProgressFraction;
        private string? _updateProgressText;
        private string _readyVersion = "";
        private string _readyFilename = "";
        private string _readySize = "";
        private string _readySha256 = "";
        private string _readyPath = "";
        private RelayCommand? _downloadUpdateCommand;
        private RelayCommand? _cancelUpdateCommand;
        private RelayCommand? _retryUpdateCommand;
        private RelayCommand? _openUpdateFolderCommand;
        private string _readyPackageType = "";
        private RelayCommand? _installUpdateCommand;
        private bool _installLaunched;
        // The two LastCheckStatus card timestamps are UTC — auto-check
        // cadence decisions, including the cached offer's TTL, need a clock that can't jump
        // with the user's. Nullable rather than DateTime.MinValue so "haven't checked yet"
        // is the type itself, and plain nullable arithmetic in the cadence helper.
        private DateTime? _lastSuccessfulCheckUtc;
        private DateTime? _lastFailedAttemptUtc;
        private int _sessionFailures;
        /// <remarks>The store-relative package fields are captured at offer time rather than read
        /// from <see cref="_pendingManifest"/> when they're needed. The direct channel promotes the
        /// store's dynamic package into the manifest's package field, so re-reading it once the
        /// offer is accepted would make a store-hosted installer look like a direct download.
        /// </remarks>
        private string _updateNewVersion = "";
        private bool _updateIsCritical;
        private long? _updatePublishedAtMs;
        private string _updatePackageBadge = "";
        private string _updatePackageSizeText = "";
        private bool _updateHasSha;
        private string _updateDownloadFilename = "";
        private string _updatePercentText = "";
        private string _updateSpeedText = "";
        private string _updateEtaText = "";
        private long _updateSpeedSampleBytes;
        private long _updateSpeedSampleTicks;
        private double _updateSpeedBps;
        private RelayCommand? _openWebsiteCommand;
        private RelayCommand? _openTelegramCommand;
        private RelayCommand? _openHelpTopicsCommand;
        private RelayCommand? _openUpdatePageCommand;
        /// <remarks>The category whose folder the category settings section is editing — toggled like the other two settings panels' tabs.</remarks>
        private string _saveCategory = SaveCategories.General;
        /// <remarks>Full informational catalogue (all 15 categories): the Save tab shows three of
        /// them, but every category's cached Folder is preserved verbatim when saving, its toggle
        /// included, so editing one toggle never clobbers a category's other fields.</remarks>
        private readonly Dictionary<string, CategoryInfoDto> _settingsCategories = new(StringComparer.Ordinal);
        // Per-category folder rules, applied by the daemon on EVERY add path — the
        // extension and the +URL dialog included (LinkFirst clears a requested destination).
        private bool _categoryFoldersSupported;
        private bool _editCategoryFoldersOn;
        /// <remarks>The toggle's persisted value — the UI shows the EFFECTIVE state (also ON when
        /// download_dir is empty, nothing to route into), so clicking it while it shows ON off an
        /// empty folder must still count as a change.</remarks>
        private bool _loadedCategoryFoldersOn;
        private RelayCommand? _browseCategoryFolderCommand;
        private RelayCommand? _resetCategoryFolderCommand;
        private RelayCommand? _setSaveCategoryCommand;
        private readonly Dictionary<string, string> _catTypeEdits = new(StringComparer.Ordinal);
        private RelayCommand? _browseDefaultDirCommand;
        /// <remarks>DefaultCaptureBrowsers is the canonical chromium-family set
        /// every add-browser button in Settings writes into.</remarks>
        private bool _editFolderFollowsLast;
        private bool _editAutoStartOnAdd = true;
        private bool _editResumeEnabled = true;
        private bool _editBrowserIntegration = true;
        private bool _editConfirmDelete = true;
        private bool _editDoubleClickOpens;
        private bool _editShowCompleteDialog = true;
        private bool _editLaunchAtStartup;
        private bool _editClipboardMonitor = true;
        public const string DefaultCaptureBrowsers = "chrome edge firefox safari brave";
        private RelayCommand? _addBrowserInfoCommand;
        private bool _editCapChrome = true;
        private bool _editCapEdge = true;
        private bool _editCapFirefox = true;
        private bool _editCapBrave;
        /// <remarks>Captured from the loaded settings and re-emitted with every Save: a firefox-only install
        /// still gets one browsers button per known browser (e.g. brave, which isn't installed), and a save
        /// must never drop browsers the current UI doesn't expose — compression-tool aliases land here.</remarks>
        private string[] _preservedCaptureBrowsers = Array.Empty<string>();
        private ExtensionPresenceReport? _extensionPresence;
        private RelayCommand? _openChromeStore;
        private RelayCommand? _openFirefoxStore;
        private RelayCommand? _openProxyHelp;
        private bool _editNotificationsEnabled = true;
        private bool _editNotifyCompleted = true;
        private bool _editNotifyFailed = true;
        private bool _editNotifyDisconnect = true;
        /// <remarks>The settings-page tab the General/Network/Notifications settings are shown under.</remarks>
        private string _settingsCategory = SettingsCategories.General;
        private RelayCommand? _setSettingsCategoryCommand;
        private string _editProxyMode = ProxyModes.System;
        private string _editProxyUrl = "";
        private string _editProxyUser = "";
        private string _editProxyBypass = "";
        /// <remarks>The daemon reports whether credentials are stored but never returns
        /// the password itself, so the box takes only what the user types into it. Null means
        /// "leave the stored password untouched"; an empty string is an explicit clear.</remarks>
        private bool _proxyHasStoredPassword;
        private string? _editProxyPassword;
        private bool _editDomesticRouting;
        private string _routingListSummary = "";
        private bool _routingListsLoaded;
        private RelayCommand? _setProxyModeCommand;
        /// <remarks>What the settings page currently SHOWS for the two panels that read
        /// their config outside the snapshot — domestic routing from get_session_intelligence,
        /// the proxy config from get_network_config. Null before any resolution.</remarks>
        private bool? _routingLoaded;
        private (string Key, bool HasPassword)? _proxyLoaded;
        // The bug-report dialog's capture, taken when it opens and frozen until Close. Never
        // repopulated — no UI is wired to a live source, so the dialog is a view of that snapshot.
        private string _bugReportPreview = "";
        private IReadOnlyDictionary<string, string> _bugReportEntries = new Dictionary<string, string>();
        private DownloadItemViewModel? _removeTarget;
        private bool _deleteFileChecked;
        // Unchecking "remove partial file" offers an honest trash-vs-purge
        // choice instead of silently permanent-deleting.
        private bool _deletePermanent;
        // The separate checkbox that also clears the item from the queue.
        private bool _removeFromQueue;
        // Rename-in-place and the SHA-256 verifier, like RemoveTarget this modal's subject.
        private DownloadItemViewModel? _renameTarget;
        private string _renameText = "";
        private DownloadItemViewModel? _hashTarget;
        private string _hashExpectedText = "";
        private string _hashComputedText = "";
        // The dialog's algorithm cell is relabelled whenever a fresh
        // capture lands, so it can never disagree with the digest beneath it
        // (the frozen top item decides the dialog's algorithm — see StartHashDialogAsync).
        private string _hashAlgorithmLabel = "SHA-256";
        // "Matches"/"Does not match" once an Expected hash and the
        // corresponding lane's Computed hash are both present.
        private string _hashVerdict = "";
        /// Drives the inline "Computing hash…" state
        /// while the dialog computes off-thread.
        private bool _isHashComputing;
        /// Full inline SHA-256 failure copy shown inside the dialog. The matching
        /// user-flow row remains the durable audit entry.
        private string _hashDialogError = "";
        /// Renew-link target — the item whose subprocess/legacy-YouTube
        /// download the dialog is renewing, plus its in-flight/error/destination-conflict state.
        private DownloadItemViewModel? _renewLinkTarget;
        private string _renewLinkText = "";
        private bool _isRenewLinkBusy;
        private Func<UiStrings, string>? _renewLinkErrorText;
        private bool _isRenewDestConflict;
        // Site-rule password prompt state (this modal's subject is the host being granted
        // the rule) and input. Never shown after a content rejection — see CanSavePasswordRule.
        private string _sitePassHost = "";
        private string _sitePassText = "";
        /// <remarks>Per-download bandwidth cap, bytes/sec. A list-row dropdown sits beside the
        /// settings dialog; the cap and its kb/MB unit are both durable per user decisions (KB default).</remarks>
        private DownloadItemViewModel? _speedLimitTarget;
        private string _speedLimitText = "";
        /// False (default) = the field is in KB and the commit value is KB*1024; true = MB*1048576. The
        /// daemon's column stores raw bytes/sec with no unit, so this is purely a UI-only choice now.
        private bool _speedLimitUnitIsMb;
        // The marquee select-all checkbox header (visible-filtered-set semantics).
        private RelayCommand? _toggleSelectAllCommand;

        // The column picker is coordinated by DownloadListView.

        // --- Help → Feedback & support ------------------------------------------------
        /// <remarks>Every user-visible string the feature shows goes through
        /// <see cref="UiStrings"/> and reaches every language table.</remarks>
        private readonly AppFeedbackService _feedback = new();
        private FeedbackKind _feedbackKind = FeedbackKind.Idea;
        private RelayCommand? _setFeedbackKindCommand;
        /// <remarks>The submit gate's minimum body length — mirrors the site form's rule.</remarks>
        public const int FeedbackMinChars = 10;
        private RelayCommand? _toggleFeedbackDiagCommand;
        private bool _feedbackSent;
        private FeedbackKind _feedbackSentKind;
        private RelayCommand? _feedbackAnotherCommand;
        // Plain strings rather than the site form's reactive-every-keystroke validator: this
        // modal is low-stakes, short, and has no AI-assist flow to coordinate with, so the
        // feature-scoped rule "validate on submit, show it as a status line" holds here too —
        // no per-keystroke revalidation or keyboard-focus workarounds needed anywhere below.
        private string _feedbackMessage = "";
        private string _feedbackEmail = BugReportEmail.LoadRemembered();
        private bool _feedbackAttachDiagnostics;
        private bool _feedbackSending;
        private Func<UiStrings, string>? _feedbackStatusText;
        private RelayCommand? _openFeedbackCommand;
        private RelayCommand? _sendFeedbackCommand;
        private PlaylistDialogViewModel? _playlist;
        private RelayCommand? _addUrlWholePlaylist;

        /// <remarks>Set (and restored in <see cref="OpenAddUrlAsync"/>) when the user picks
        /// "just this video" — inference only reads the text box, so without this the probe below
        /// would still see the playlist hint, and re-running inference would clobber the user's
        /// explicit choice. We compare against the EXACT URL probed, not a boolean: a plain `= null`
        /// on navigation would bring back a bug (reopening the dialog later would
        /// wrongly bypass the hint for a genuinely different URL).</remarks>
        private string? _suppressPlaylistRouting;

        // --- Paste-many-links intake ------------------------------------
        /// <remarks>Empty string means a plain (unfiltered) import — the raw textbox contents
        /// typed in are accepted as the page title too, matching the old behavior of storing
        /// whatever the user typed as the job's title.</remarks>
        private string? _batchPageTitle;
        private string _batchFilter = "";
        private bool _batchShowAll;
        private RelayCommand? _batchToggleShowAllCommand;
        private RelayCommand? _batchSelectAllCommand;
        private RelayCommand? _batchSelectNoneCommand;
        private RelayCommand? _confirmBatchLinksCommand;
        private ImportContext? _batchImport;
        /// <remarks>Cancellation source for the batch dialog's background page-scrape probe.</remarks>
        private CancellationTokenSource? _batchProbeCts;
        private string _batchSaveDir = "";
        private bool _batchMakeFolder;
        private RelayCommand? _importLinksFromFileCommand;
        private RelayCommand? _addBatchToQueueCommand;
        private RelayCommand? _browseBatchFolderCommand;
        private bool _batchSaveDirChosen;
        
        // --- Retry-this-download dialog --------------------------------------
        /// <remarks>The daemon retries only its original 5-attempt, ~17-hour run; the dialog lets the user
        /// widen the window, switch mode/condition, or renew the failure cap.</remarks>
        private DownloadItemViewModel? _retryPolicyTarget;
        private bool _retryPolicyEnabled;
        private long _retryPolicyMaxRetries;
        private long _retryPolicyRetryCount;
        private string _retryPolicyNextRetryStr = "";
        // --- Move-to-folder picker -------------------------------------------
        /// <remarks>Table-scoped actions against named folders, the delete pattern applied
        /// to the table, where the remove dialog's "delete file + queue" isn't enough: the library's point is
        /// organizing files, and per-file drag-and-drop/Properties renames base-row by base-row.</remarks>
        private DownloadItemViewModel? _moveTarget;
        private AllowedFolderDto? _selectedMoveFolder;
        private bool _moveIsBulk;
        private Func<UiStrings, string>? _folderActionMsgText;
        
        // --- Browser-setup first-launch wizard ----------------------------------
        /// <remarks>An unsigned-install trip through Chrome's
        /// Manage-extensions page needs enabling a toggle on the row — closing the page and losing
        /// your place. So it's a modal, not a long dismissed-marker-only checklist, even though a per-device
        /// fingerprint marker still governs the AUTO-DISPLAY (the wizard re-opens automatically once after a
        /// MANIFEST version change) without re-nagging an already-dismissed device.</remarks>
        private string _browserExtensionId = BrowserExtensionIdentity.ResolveDevelopmentId();
        private bool _browserChecking;
        private bool _browserHealthy;
        private string _browserStatusLabel = "";
        private string _browserSummary = "";
        private RelayCommand? _runSetupWizardCommand;
        private RelayCommand? _onboardingSetupCommand;
        private RelayCommand? _onboardingDismissCommand;
        /// <remarks>A localization-resource KEY resolved against <see cref="T"/> at display time, not
        /// the resolved string itself. A VM property is set once per state change and stored; calling T here
        /// at assignment time would freeze that moment's language forever — every other status label in this
        /// file already follows the "key + Func" shape for exactly this reason.</remarks>
        private Func<UiStrings, string>? _browserActionMsgText;
        private RecommendedFix? _browserFix;
        private bool _canRegisterUser;
        private bool _requiresAdminFix;
        private BrowserIntegrationReport? _lastBrowserReport;
        private bool _browserSnapPermissionMissing;
        /// <remarks>Scheduler card: 2-hour presets + custom HH:mm, orphan-process cleanup on startup</remarks>
        private string _scheduleTimeText = "";
        private bool _scheduleRepeatDaily = true;
        public const string UiStartTaskName = "ui-sched-start";
        public const string UiStopTaskName = "ui-sched-stop";
        private bool _schedViewLoaded;
        private bool _schedEnabled;
        private string _schedMode = SchedMode.Schedule;
        private int _schedStartMin;
        private int _schedStopMin;
        private int _schedDaysMask;
        private string _schedWhenDone = SchedWhenDone.Nothing;
        private RelayCommand? _toggleSchedulerOnCommand;
        private RelayCommand? _setSchedModeCommand;
        private RelayCommand? _bumpSchedTimeCommand;
        private RelayCommand? _toggleSchedDayCommand;
        private RelayCommand? _setSchedPresetCommand;
        private RelayCommand? _setWhenDoneCommand;
        private RelayCommand? _schedToggleQueueRunCommand;
        private RelayCommand? _schedQueueUpCommand;
        private RelayCommand? _schedQueueDownCommand;
        private RelayCommand? _schedQueueDropCommand;
        private bool _queueDoneArmed;
        private int _queueDonePausedAtArm;
        /// <summary>Shared with the bug-report dialog so it can batch-write ONE file.</summary>
        public IUiSettingsStore UiSettingsStore => _uiSettingsStore;
        /// <summary>The same launcher used for direct row activation, reused for the terminal dialog's
        /// Open / folder actions so all three launch paths resolve the same platform implementation.</summary>
        public IFileLauncher FileLauncher => _fileLauncher;
        /// <summary>Re-reads the shared settings file — the one the Preferences panel reaches,
        /// so a bug report opened right after a preference change reflects it.</summary>
        public void ReloadUiSettings() => _uiSettings = _uiSettingsStore.Load();
        /// <summary>
        /// Each row's flag is written from the current set, so a row not in the set is cleared
        /// rather than left stale. It runs over the whole Downloads list, not just the visible
        /// rows.
        /// </summary>
        private void ApplyMissingFiles()
        {
            foreach (var download in Downloads)
                download.FileMissing = _missingFiles.Contains(download.Id);
        }
        /// <summary>
        /// The parameterless constructor wires the production pieces: dispatch goes through
        /// Dispatcher.UIThread.Post, so store updates from the connect loop land on the UI thread.
        /// </summary>
        public MainWindowViewModel() : this(
            new DaemonClient(),
            new AppStateStore(a => Dispatcher.UIThread.Post(a)), true,
            a => Dispatcher.UIThread.Post(a), new UiSettingsStore(),
            null, null, new UiLogService(null), null, null, null, null, null, null, null, null)
        {
        }

        public AppStateStore Store => _store;

        public ObservableCollection<DownloadItemViewModel> Downloads => _store.Downloads;
        public Alvavan.UI.Services.DownloadCollection VisibleDownloads => _listView.Rows;
        public QueueStatusViewModel Queue => _store.Queue;
        public SettingsSnapshotViewModel Settings => _store.Settings;

        private bool _isFa => _lang == UiLang.Fa;
        private UiLanguageInfo _langInfo => UiLanguages.Info(_lang);
        private bool _isRtl => _langInfo.IsRtl;

        private void ApplyLanguageToCulture(bool refreshDisplay = true)
        {
            // UiCulture.Lang is set before anything is re-rendered, because the digit and date
            // formatting used below reads it.
            UiCulture.Lang = _lang;
            var app = Avalonia.Application.Current;
            if (app is not null)
            {
                app.Resources["AlvavanFlowDirection"] = FlowDirection;
                // Languages with Persian digits take the number font from AlvavanFont, and all others
                // take it from AlvavanMono. If the chosen resource is missing, AlvavanNumberFont keeps its
                // previous value.
                if (app.Resources.TryGetResource(
                        _langInfo.UsesPersianDigits ? "AlvavanFont" : "AlvavanMono", null, out var fontResource)
                    && fontResource is not null)
                    app.Resources["AlvavanNumberFont"] = fontResource;
            }

            // Callers that pass false update only the culture and resources, for example before
            // the rows and sidebar exist, and skip the passes over the list below.
            if (!refreshDisplay)
                return;

            // Re-render the localized relative-time text of rows already shown (the daemon
            // sends finished_at pre-formatted in one language). A language change is rare,
            // so a full pass over the list is acceptable.
            foreach (var download in Downloads)
                download.RefreshLocalizedTexts();
            // Sidebar counts/totals likewise carry one language each.
            foreach (var nav in NavMain.Concat(NavCats))
                nav.RefreshLocalizedCount();
            RefreshDerivedState();
            // A total speed of zero or less shows as an empty string rather than a formatted "0"
            // speed.
            TotalSpeedStr = _store.TotalSpeedBps > 0 ? UiCulture.Digits(Formatting.Speed(_store.TotalSpeedBps)) : "";
            Raise(nameof(TrayStatusText));
            RaiseFeedbackTexts();
            Raise(nameof(FeedbackDiagItems));
            _playlist?.RefreshLanguage();
            // The update notes are rebuilt only while an offer is pending; with no manifest, just
            // the note groups and offer texts are refreshed.
            if (_pendingManifest is { } offer)
                FillUpdateNotes(offer);
            RebuildUpdateNoteGroups();
            RefreshUpdateOfferTexts();
        }

        public UiStrings T => UiStrings.For(_lang);
        public string LangLabel => _langInfo.MenuLabel;
        public bool IsLatinUi => _langInfo.IsLatinScript;

        public string LangMenuHeader => T.MLang;

        public FlowDirection FlowDirection => _isRtl
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

        /// <summary>
        /// In RTL these insets move to the right edge, so the indent and accent follow the reading
        /// direction.
        /// </summary>
        public Thickness SubIndent => _isRtl ? new Thickness(0, 0, 20, 0) : new Thickness(20, 0, 0, 0);
        public Thickness RowAccentThickness => _isRtl ? new Thickness(0, 0, 3, 0) : new Thickness(3, 0, 0, 0);
        public Thickness HeaderSelectBoxMargin => _isRtl ? new Thickness(0) : new Thickness(3, 0, 0, 0);
        public Thickness HeaderLabelInset => _isRtl ? new Thickness(0) : new Thickness(3, 0, 0, 0);

        public bool IsDark
        {
            get => _isDark;
            private set => Set(ref _isDark, value);
        }

        private void ToggleTheme()
        {
            // The flag flips first so that bindings see the new value, and the theme variant is
            // applied only when an Application exists, as in tests.
            IsDark = !IsDark;
            if (Avalonia.Application.Current is not null)
                Avalonia.Application.Current.RequestedThemeVariant =
                    IsDark ? ThemeVariant.Dark : ThemeVariant.Light;
        }

        private void ToggleLang()
        {
            // UiLanguages.Next decides the cycle order, and the change then goes through
            // SetLanguage, so it is saved and logged like a direct choice.
            var next = UiLanguages.Next(_lang);
            SetLanguage(next.Code);
        }

        public bool IsFa => _lang == UiLang.Fa;
        public bool IsEn => _lang == UiLang.En;
        public bool IsAr => _lang == UiLang.Ar;
        public bool IsDe => _lang == UiLang.De;
        /// <remarks>Drives the colon-region selected state
        /// (Language popover + Settings → Preferences) off the actual current
        /// language, same family as IsFa/IsEn/IsAr/IsDe above.</remarks>
        public bool IsTr => _lang == UiLang.Tr;
        public bool IsRtlUi => _isRtl;
        public RelayCommand SetFontScaleCommand { get; }

        public double FontScaleFactor => _fontScale switch
        {
            "small" => 0.9,
            "large" => 1.1,
            _ => 1.0
        };

        public bool IsFontSmall => _fontScale == "small";
        /// <summary>
        /// "normal" is worded as "neither small nor large", so an unknown stored value still shows
        /// as normal and matches FontScaleFactor's fallback of 1.0.
        /// </summary>
        public bool IsFontNormal => _fontScale is not ("small" or "large");
        public bool IsFontLarge => _fontScale == "large";

        private void SetFontScale(object? parameter)
        {
            // Any parameter other than "small" or "large", including null, becomes "normal", which
            // keeps the stored value to one of three strings that FontScaleFactor maps to 0.9, 1.0
            // or 1.1.
            var next = parameter is "small" or "large" ? (string)parameter : "normal";
            // Re-selecting the current scale returns early, so nothing is saved, logged or raised.
            if (next == _fontScale) return;
            _uiLog.Log("font_scale_changed", _fontScale + "->" + next);
            _fontScale = next;
            _uiSettings = _uiSettings with { FontScale = next };
            _uiSettingsStore.Save(_uiSettings);
            Raise(nameof(FontScaleFactor));
            Raise(nameof(IsFontSmall));
            Raise(nameof(IsFontNormal));
            Raise(nameof(IsFontLarge));
        }

        /// <summary>Toggles the sidebar categories' visibility; the choice is persisted.</summary>
        public RelayCommand ToggleHideCategoriesCommand { get; }
        /// <summary>Global status-strip visibility. <c>false</c> keeps only list filling the window.</summary>
        public RelayCommand SetToolbarVisibleCommand { get; }
        public bool HideCategories => _hideCategories;

        public bool AreCategoriesVisible => !_hideCategories;
        public bool IsToolbarShown => _toolbarVisible;
        public bool IsToolbarHidden => !_toolbarVisible;
        /// <summary>
        /// The band stays visible while rows are checked even with the toolbar hidden, so the
        /// actions for the checked rows remain reachable.
        /// </summary>
        public bool IsToolbarBandVisible => _toolbarVisible || HasCheckedRows;

        private void ToggleHideCategories()
        {
            _hideCategories = !_hideCategories;
            _uiLog.Log("categories_visibility_changed", _hideCategories ? "hidden" : "shown");
            _uiSettings = _uiSettings with { HideCategories = _hideCategories };
            _uiSettingsStore.Save(_uiSettings);
            Raise(nameof(HideCategories));
            Raise(nameof(AreCategoriesVisible));
            // Hiding the categories AT a category view used to leave that view's
            // status buttons alone, painting the whole list with its own category badge.
            if (_hideCategories && IsCategoryView(CurrentView))
                SetView("all");
        }

        /// <summary>
        /// These names have to match the sidebar's category view keys; a view not listed here is
        /// not redirected when categories are hidden.
        /// </summary>
        private static bool IsCategoryView(string view) =>
            view is "compressed" or "documents" or "music" or "programs" or "video"
                or "pictures";

        private void SetToolbarVisible(object? parameter)
        {
            // Only the exact string "hide" hides the toolbar; null or any other parameter shows
            // it.
            var next = parameter as string != "hide";
            if (next == _toolbarVisible)
                return;
            _toolbarVisible = next;
            _uiLog.Log("toolbar_visibility_changed", next ? "shown" : "hidden");
            _uiSettings = _uiSettings with { ToolbarVisible = next };
            _uiSettingsStore.Save(_uiSettings);
            RaiseToolbarState();
        }

        private void RaiseToolbarState()
        {
            Raise(nameof(IsToolbarShown));
            Raise(nameof(IsToolbarHidden));
            Raise(nameof(IsToolbarBandVisible));
        }

        /// <summary>Sorts the list by Added, Name, Size or Status; picking the current mode again
        /// flips its direction.</summary>
        public RelayCommand SetSortCommand { get; }

        /// <summary>
        /// Any unknown or null mode falls back to "added", so the sort mode saved in settings is
        /// always one of four values.
        /// </summary>
        private static string NormalizeSortMode(string? mode)
            => mode is "name" or "size" or "status" ? mode : "added";

        public bool IsSortAdded => _listView.SortMode == "added";
        public bool IsSortName => _listView.SortMode == "name";
        public bool IsSortSize => _listView.SortMode == "size";
        public bool IsSortStatus => _listView.SortMode == "status";
        public string SortArrow => _listView.SortDescending ? "↓" : "↑";

        private void SetSort(object? parameter)
        {
            var target = NormalizeSortMode(parameter as string);
            // Picking the mode already in use flips its direction; a new mode starts descending
            // only for "added" and "size", so switching to "name" or "status" always starts
            // ascending.
            bool descending = target == _listView.SortMode
                ? !_listView.SortDescending
                // Added/Size share an initial descending (newest/biggest first) —
                // Size sits alongside the pre-existing Added default; Name/Status
                // still default ascending (A-Z / Pause-first respectively).
                : target is "added" or "size";
            _uiLog.Log(
                "sort_changed",
                $"{_listView.SortMode}:{(_listView.SortDescending ? "desc" : "asc")}->{target}:{(descending ? "desc" : "asc")}");
            _listView.SortMode = target;
            _listView.SortDescending = descending;
            _uiSettings = _uiSettings with { SortMode = target, SortDescending = descending };
            _uiSettingsStore.Save(_uiSettings);
            Raise(nameof(IsSortAdded));
            Raise(nameof(IsSortName));
            Raise(nameof(IsSortSize));
            Raise(nameof(IsSortStatus));
            Raise(nameof(SortArrow));
            // The stopwatch starts before RefreshDerivedState, and the log entry is posted at
            // Background priority, so the logged time covers the re-sort plus the work already
            // queued ahead of it on the UI thread.
            var settle = System.Diagnostics.Stopwatch.StartNew();
            RefreshDerivedState();
            Dispatcher.UIThread.Post(() =>
                    _uiLog.Log("sort_applied", $"settled={settle.Elapsed.TotalMilliseconds:F0}ms rows={Downloads.Count}"),
                Avalonia.Threading.DispatcherPriority.Background);
        }

        private void SetLanguage(object? parameter)
        {
            // A bool parameter is the two-language toggle (true is Persian, false is English), a
            // string is parsed as a language code, and anything else keeps the current language,
            // so the guard below turns that into a no-op.
            var next = parameter switch
            {
                bool isPersian => isPersian ? UiLang.Fa : UiLang.En,
                string code => UiCulture.Parse(code),
                _ => _lang
            };
            if (next == _lang) return;
            var oldCode = UiCulture.Code(_lang);
            _lang = next;
            _uiSettings = _uiSettings with { Language = UiCulture.Code(_lang) };
            _uiSettingsStore.Save(_uiSettings);
            _uiLog.Log("language_changed", oldCode + "->" + UiCulture.Code(_lang));
            // The culture and the app-wide resources have to switch before bindings re-read, so
            // that the full-property raise below picks up the new flow direction and number font.
            ApplyLanguageToCulture();
            // Raising with an empty name tells bindings that every property may have changed,
            // since nearly every label reads through T and the new language.
            Raise(string.Empty);
            Report.Refresh();
            BuildSidebar();
            RefreshDerivedState();
        }

        public ConnectionState Connection
        {
            get => _connection;
            private set
            {
                // The overlay properties are raised only when the state actually changes, because
                // Set reports whether the value was different.
                if (Set(ref _connection, value))
                {
                    Raise(nameof(IsOverlayVisible));
                    Raise(nameof(IsReconnecting));
                    Raise(nameof(IsConnectingOverlay));
                    Raise(nameof(IsDisconnectedOverlay));
                    Raise(nameof(ConnectingStatusText));
                }
            }
        }

        /// <summary>
        /// The overlay covers the window in every state except Connected, Connecting and
        /// Disconnected alike.
        /// </summary>
        public bool IsOverlayVisible => Connection != ConnectionState.Connected;
        public bool IsReconnecting => Connection == ConnectionState.Connecting;
        public bool IsConnectingOverlay => Connection == ConnectionState.Connecting;
        public bool IsDisconnectedOverlay => Connection == ConnectionState.Disconnected;

        /// <summary>
        /// Before the first successful connection the overlay reads "Preparing", and after that it
        /// reads "Reconnecting". The flag is volatile because the connect loop runs on a pool
        /// thread.
        /// </summary>
        public string ConnectingStatusText => _hasConnectedOnce
            ? T.Reconnecting
            : T.Preparing;

        public bool IsDemoMode
        {
            get => _isDemoMode;
            private set => Set(ref _isDemoMode, value);
        }

        public void Start() => EnsureConnectLoop();

        public void StartDemo()
        {
            IsDemoMode = true;
            // Demo getters are synchronous, so seed the same store a snapshot response would fill.
            var snapshot = DemoData.CreateSnapshot();
            _store.LoadSnapshot(snapshot);
            SetTasks(snapshot.SchedulerTasks);
            Connection = ConnectionState.Connected;
            // After the store's own dispatch has filled the rows.
            _dispatch(() =>
            {
                foreach (var d in Downloads)
                {
                    // Only downloads that have an entry in the demo speed table get a speed; the
                    // others keep the speed from the snapshot.
                    if (DemoData.ActiveSpeeds.TryGetValue(d.Id, out var spd))
                        d.SpeedBps = spd;
                }
                RefreshDerivedState();
            });
        }

        private void EnsureConnectLoop()
        {
            // CompareExchange flips the flag from 0 to 1 atomically, so only the first caller
            // starts ConnectLoopAsync; later calls while the flag stays 1 do nothing, and a second
            // loop never runs on the same client.
            if (Interlocked.CompareExchange(ref _connectLoopRunning, 1, 0) == 0)
                _ = Task.Run(ConnectLoopAsync);
        }
    }
}
