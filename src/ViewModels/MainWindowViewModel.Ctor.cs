/*
 * Builds the main window's view model. It stores the daemon client, store and services, fills each
 * unset optional one with a default, and loads the saved UI settings once into _uiSettings. From
 * those settings it restores the sort order, language, font scale, layout flags and column widths,
 * then creates the empty collections and the commands. Only after the language is applied and the
 * sidebar built does it subscribe to the store's events, row changes and settings changes. It then
 * calls RefreshDerivedState so the view matches the store from the start. A one-second timer feeds
 * the speed sparkline and starts only when timers are enabled.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia.Styling;
using Avalonia.Threading;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Samples the speed sparkline holds; SampleSpeed keeps the history at this length.</summary>
    private const int SpeedSamples = 60;

    /// <summary>
    /// Wires the view model to its daemon client and store. Every nullable argument left null gets
    /// the production piece: the notification service feeding <see cref="Notifications"/>, the
    /// Windows toast (no toast elsewhere), the bug-report builder, the integration checker and
    /// registrar, the daemon auto-starter and a fresh event stream per connect attempt. Pickers
    /// and the file saver left null are taken from the window in <see cref="AttachWindow"/>.
    /// </summary>
    /// <param name="useTimers">False keeps every timer off (the speed sampler, toast lifetimes,
    /// tray lingers, the add-URL preview debounce), so tests run deterministically.</param>
    /// <param name="dispatch">Runs an action on the UI thread.</param>
    public MainWindowViewModel(
        DaemonClient client,
        AppStateStore store,
        bool useTimers,
        Action<Action> dispatch,
        IUiSettingsStore uiSettingsStore,
        INotificationService? notifications,
        IOsToastService? osToast,
        IUiLogService uiLog,
        BugReportService? bugReport,
        IFolderPicker? folderPicker,
        IFileSaver? fileSaver,
        IFileLauncher? fileLauncher,
        IBrowserIntegrationChecker? browserChecker,
        IBrowserRegistrar? browserRegistrar,
        IDaemonAutoStarter? daemonAutoStart,
        Func<EventStreamClient>? eventStreamFactory)
    {
        // Stored first, because the defaults and handlers set up below read these fields.
        _client = client;
        _store = store;
        _useTimers = useTimers;
        _dispatch = dispatch;
        _uiSettingsStore = uiSettingsStore;
        _uiLog = uiLog;
        // Loaded once. The notification settings, sort, language, layout flags and column widths
        // below all come from this snapshot, so it must be read before any of them.
        _uiSettings = uiSettingsStore.Load();

        // On Windows an unset toast service becomes a WindowsToastService that uses
        // ExtractToastIcon. On other platforms it falls back to IOsToastService.NoOp.
        _osToast = osToast
                   ?? (OperatingSystem.IsWindows() ? new WindowsToastService(ExtractToastIcon) : IOsToastService.NoOp);
        // The default service is created with DispatchNotification and CurrentNotificationStrings
        // and starts with settings derived from the loaded UI settings. A supplied service keeps
        // whatever settings it already has.
        _notifications = notifications
                         ?? new NotificationService(DispatchNotification, CurrentNotificationStrings)
                         {
                             Settings = NotificationSettings.FromUiSettings(_uiSettings),
                         };
        // The default bug-report builder shares this instance's daemon client and UI log.
        _bugReport = bugReport ?? new BugReportService(client, uiLog);
        _folderPicker = folderPicker;
        _fileSaver = fileSaver;
        // Unlike the other services, a null launcher leaves whatever value _fileLauncher already
        // holds instead of creating a new one here.
        _fileLauncher = fileLauncher ?? _fileLauncher;
        _browserChecker = browserChecker ?? new BrowserIntegrationChecker(client);
        _browserRegistrar = browserRegistrar ?? new BrowserRegistrar();
        _daemonAutoStart = daemonAutoStart ?? new DaemonAutoStart();
        // A factory rather than a single client: each call yields a new EventStreamClient.
        _eventStreamFactory = eventStreamFactory ?? (() => new EventStreamClient());
        _retrySignal = new TaskCompletionSource();

        // The saved layout and language, before anything is derived from them.
        _listView = new DownloadListView
        {
            SortMode = NormalizeSortMode(_uiSettings.SortMode),
            SortDescending = _uiSettings.SortDescending,
        };
        // The saved language string is parsed once into _lang, which ApplyLanguageToCulture acts
        // on further down.
        _lang = UiCulture.Parse(_uiSettings.Language);
        _fontScale = _uiSettings.FontScale;
        _hideCategories = _uiSettings.HideCategories;
        _toolbarVisible = _uiSettings.ToolbarVisible;
        // Application.Current is null outside a running app, for example in tests. The comparison
        // is then false and the view model starts in the light theme.
        _isDark = Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        // A null saved list gives an empty set. Ids compare ordinally, so case differences count
        // and duplicates collapse into one entry.
        _aiBadgeSeen = new HashSet<string>(_uiSettings.AiBadgeSeen ?? [], StringComparer.Ordinal);
        // The browser extension starts as Unknown, with no details.
        _extensionPresence = new ExtensionPresenceReport(ExtensionPresenceState.Unknown, null, null);
        _updateBadgeVersion = "";
        // The four saved extension lists go to Formatting before RefreshDerivedState runs below,
        // so the first derived state already uses them.
        Formatting.SetCategoryOverrides(
            _uiSettings.CatExtCompressed, _uiSettings.CatExtDocuments, _uiSettings.CatExtMusic, _uiSettings.CatExtVideo);

        // Created empty here, before BuildSidebar and the first refresh, both of which run further
        // down.
        NavMain = new ObservableCollection<SidebarItemViewModel>();
        NavCats = new ObservableCollection<SidebarItemViewModel>();
        Notifications = new ObservableCollection<NotificationItemViewModel>();
        BatchLinks = new ObservableCollection<BatchLinkItemViewModel>();
        SettingsFolders = new ObservableCollection<AllowedFolderDto>();
        BrowserRows = new ObservableCollection<BrowserRegistrationStatus>();
        SchedulerTasks = new ObservableCollection<SchedulerTaskItemViewModel>();
        // The usage report shares the store, the settings store and the log with this view model.
        Report = new UsageReportViewModel(store, uiSettingsStore, uiLog);
        Columns = new ColumnLayoutViewModel();
        // Widths are loaded before PersistColumnWidths is attached, so any Changed event raised
        // during Load itself is not written back.
        Columns.Load(_uiSettings);
        Columns.Changed += PersistColumnWidths;

        UpdateDistribution = DistributionDetector.Detect();
        // The extension probe queries the same daemon client as the rest of the view model.
        ExtensionProbe = new DaemonExtensionPresenceProbe(client);

        // Shell, modals and add URL.
        AddUrlCommand = new RelayCommand(ShowAddUrlModal);
        CloseModalCommand = new RelayCommand(CloseModal);
        CloseStandaloneAddUrlCommand = new RelayCommand(CloseAddUrlModal);
        AboutCommand = new RelayCommand(ShowAbout);
        StartAddedUrlCommand = RelayCommand.FromAsync(SubmitAddUrlAddDownloadAsync, CanAddUrlAddDownload);
        AddUrlLaterCommand = RelayCommand.FromAsync(SubmitAddUrlAddQueueAsync, CanAddUrlAddQueue);
        SelectAddUrlCatCommand = new RelayCommand(SelectAddUrlCategory);
        ShowAlvavanCommand = new RelayCommand(ShowMainWindow);
        ExitUiCommand = new RelayCommand(ExitUi);
        TrayAddUrlCommand = new RelayCommand(ShowAddUrlFromTray);
        TraySettingsCommand = new RelayCommand(OpenSettingsFromTray);
        FocusSearchCommand = new RelayCommand(ToggleSearchFocus);
        DismissNotificationCommand = new RelayCommand(DismissNotification);
        RetryCommand = new RelayCommand(RetryConnection);

        // One download.
        ResumeSelectedCommand = RelayCommand.FromAsync(ResumeDownloadAsync, CanResume);
        AdvanceSelectedCommand = RelayCommand.FromAsync(AdvanceSelectedAsync, CanAdvanceTarget);
        PauseSelectedCommand = RelayCommand.FromAsync(PauseDownloadAsync, CanPause);
        StartSelectedCommand = RelayCommand.FromAsync(StartDownloadAsync);
        CancelSelectedCommand = RelayCommand.FromAsync(CancelDownloadAsync);
        RaisePriorityCommand = RelayCommand.FromAsync(ChangePriorityUpAsync);
        LowerPriorityCommand = RelayCommand.FromAsync(ChangePriorityDownAsync);
        ShowDetailsCommand = RelayCommand.FromAsync(ShowDetailsAsync);
        ShowPropertiesCommand = new RelayCommand(ShowProperties);
        ClosePropsCommand = new RelayCommand(ClosePropertiesWindow);
        RemoveSelectedCommand = new RelayCommand(BeginRemove, CanRemoveRow);
        ConfirmRemoveCommand = RelayCommand.FromAsync(ConfirmRemoveAsync);
        OpenFileCommand = RelayCommand.FromAsync(OpenFileAsync);
        RetryNowCommand = RelayCommand.FromAsync(RetryNowAsync);
        ShowInFolderCommand = RelayCommand.FromAsync(RevealFileAsync);
        CopyLinkCommand = new RelayCommand(CopyLink);
        RedownloadCommand = RelayCommand.FromAsync(RedownloadAsync);
        // Several actions come as a Begin handler on one command and a separate Confirm command,
        // for example rename, renew link, site password, move, speed limit and retry policy. Both
        // halves are created here.
        RenameSelectedCommand = new RelayCommand(BeginRename);
        ConfirmRenameCommand = RelayCommand.FromAsync(ConfirmRenameAsync);
        VerifyHashCommand = new RelayCommand(BeginVerifyHash);
        ComputeHashCommand = RelayCommand.FromAsync(ComputeHashAsync);
        CopyComputedHashCommand = new RelayCommand(CopyComputedHash);
        RenewLinkCommand = new RelayCommand(BeginRenewLink);
        ConfirmRenewLinkCommand = RelayCommand.FromAsync(RenewLinkConfirmAsync);
        RenewAsNewCommand = RelayCommand.FromAsync(RenewLinkAsNewAsync);
        SitePasswordCommand = new RelayCommand(BeginSitePassword);
        ConfirmSitePasswordCommand = RelayCommand.FromAsync(ConfirmSitePasswordAsync);
        CopySitePasswordCommand = new RelayCommand(CopySitePassword);
        MoveSelectedCommand = new RelayCommand(BeginMove);
        ConfirmMoveCommand = RelayCommand.FromAsync(ConfirmMoveAsync);
        SetSpeedLimitCommand = new RelayCommand(BeginSetSpeedLimit);
        ConfirmSpeedLimitCommand = RelayCommand.FromAsync(ConfirmSpeedLimitAsync);
        ClearSpeedLimitCommand = RelayCommand.FromAsync(ClearSpeedLimitAsync);
        RetryPolicyCommand = RelayCommand.FromAsync(BeginRetryPolicyAsync);
        ConfirmRetryPolicyCommand = RelayCommand.FromAsync(ConfirmRetryPolicyAsync);
        DisableRetryPolicyCommand = RelayCommand.FromAsync(DisableRetryPolicyAsync);

        // Queue, selection and bulk actions.
        PauseAllCommand = RelayCommand.FromAsync(GlobalPauseAllAsync, CanGlobalPauseAll);
        ResumeAllCommand = RelayCommand.FromAsync(GlobalResumeAllAsync, CanGlobalResumeAll);
        SuspendQueueCommand = RelayCommand.FromAsync(GlobalPauseQueueAsync, CanPauseQueue);
        ResumeQueueCommand = RelayCommand.FromAsync(GlobalResumeQueueAsync, CanGlobalResumeQueue);
        SetSpeedPresetCommand = RelayCommand.FromAsync(SetGlobalSpeedPresetAsync);
        RemoveCompletedCommand = RelayCommand.FromAsync(RemoveCompletedAsync);
        SelectRowCommand = new RelayCommand(SelectRowFromParameter);
        ToggleRowSelectionCommand = new RelayCommand(ToggleRowSelection);
        ClearSelectionCommand = new RelayCommand(ClearSelection);
        BulkPauseCommand = RelayCommand.FromAsync(BulkPauseAsync, CanBulkPauseSelection);
        BulkResumeCommand = RelayCommand.FromAsync(BulkResumeAsync, CanBulkResumeSelection);
        BulkCancelCommand = RelayCommand.FromAsync(BulkCancelAsync, CanBulkCancelSelection);
        // The bulk retry command uses CanRetryRow as its check.
        BulkRetryCommand = RelayCommand.FromAsync(BulkRetryAsync, CanRetryRow);
        BulkRemoveCommand = new RelayCommand(BeginBulkRemove, CanBulkRemoveSelection);
        ConfirmBulkRemoveCommand = RelayCommand.FromAsync(BulkRemoveAsync);
        BulkMoveCommand = new RelayCommand(BeginBulkMove);

        // Browser capture, settings, browser integration, bug report.
        ConfirmCaptureCommand = RelayCommand.FromAsync(ConfirmCaptureAsync);
        DismissCaptureCommand = RelayCommand.FromAsync(DismissCaptureAsync);
        OpenSettingsCommand = new RelayCommand(OpenSettings);
        SaveSettingsCommand = RelayCommand.FromAsync(SaveSettingsAsync);
        ResetCaptureFileTypesCommand = new RelayCommand(ResetEditExtensionsDefaults);
        ResetCaptureSiteExclusionsCommand = new RelayCommand(ResetEditSiteExclusionsDefaults);
        AddFolderCommand = RelayCommand.FromAsync(AddFolderAsync);
        RemoveFolderCommand = RelayCommand.FromAsync(RemoveFolderAsync);
        CheckBrowserIntegrationCommand = RelayCommand.FromAsync(CheckBrowserIntegrationAsync);
        RepairBrowserIntegrationCommand = new RelayCommand(RepairBrowserIntegration);
        RegisterForUserCommand = RelayCommand.FromAsync(RegisterForUserAsync);
        FixWithAdminCommand = RelayCommand.FromAsync(FixWithAdminAsync);
        CopyBrowserDiagnosticsCommand = new RelayCommand(CopyBrowserDiagnostics);
        ExportBugReportCommand = RelayCommand.FromAsync(BeginBugReportAsync);
        ConfirmBugReportCommand = RelayCommand.FromAsync(ConfirmBugReportAsync);

        // Scheduler task list.
        CreateStartQueueTaskCommand = RelayCommand.FromAsync(CreateStartQueueTaskAsync);
        CreatePauseActiveTaskCommand = RelayCommand.FromAsync(CreatePauseActiveTaskAsync);
        ToggleTaskCommand = RelayCommand.FromAsync(ToggleTaskAsync);
        DeleteTaskCommand = RelayCommand.FromAsync(DeleteTaskAsync);

        // View, language, theme and layout.
        SetViewCommand = new RelayCommand(SelectView);
        ToggleThemeCommand = new RelayCommand(ToggleTheme);
        ToggleLangCommand = new RelayCommand(ToggleLang);
        SetLanguageCommand = new RelayCommand(SetLanguage);
        SetFontScaleCommand = new RelayCommand(SetFontScale);
        ToggleHideCategoriesCommand = new RelayCommand(ToggleHideCategories);
        SetToolbarVisibleCommand = new RelayCommand(SetToolbarVisible);
        SetSortCommand = new RelayCommand(SetSort);

        // The language parsed above is applied once the commands exist, with refreshDisplay false
        // during construction.
        ApplyLanguageToCulture(refreshDisplay: false);
        // The sidebar is built after the culture has been applied.
        BuildSidebar();

        // The store raises these on the UI thread (through its dispatch).
        store.DownloadsChanged += () =>
        {
            ApplyAiBadgeSeen();
            RefreshDerivedState();
            OnCheckMissingFilesRequested();
            UsageChanged();
        };
        store.DownloadProgressed += OnDownloadProgressed;
        store.ActiveCaptureChanged += OnActiveCaptureChanged;
        store.BatchLinksCaptured += OnBatchLinks;
        store.DownloadCompleted += OnRowCompleted;
        store.DownloadFailed += OnRowFailed;
        store.DisguisedDownloadDetected += OnDisguised;
        store.AiDecidedDownloadCreated += OnCategorised;
        store.AiBadgeAcknowledged += OnAiBadgeSeen;
        // Queue and settings changes both go through OnStorePropertyChanged. Settings changes also
        // reach OnSettingsPropertyChanged, so each settings change runs both handlers.
        store.Queue.PropertyChanged += OnStorePropertyChanged;
        store.Settings.PropertyChanged += OnStorePropertyChanged;
        store.Settings.PropertyChanged += OnSettingsPropertyChanged;
        // Rows already in the store are hooked here. OnDownloadRowsChanged, attached next, hooks
        // rows added later and unhooks removed ones.
        foreach (var row in store.Downloads) row.PropertyChanged += OnRowPropertyChanged;
        store.Downloads.CollectionChanged += OnDownloadRowsChanged;
        // A single refresh after every handler is attached keeps derived state matching the store
        // even if no event fires.
        RefreshDerivedState();

        // The sparkline starts flat: SampleSpeed drops one sample per tick and appends one.
        for (var i = 0; i < SpeedSamples; i++) _speedHistory.Add(0);
        // The timer is created and hooked in every case, but it ticks only when useTimers is true;
        // with timers off it never raises OnGraphTimerTick.
        _graphTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _graphTimer.Tick += OnGraphTimerTick;
        if (useTimers) _graphTimer.Start();
    }

    /// <summary>Keeps <see cref="OnRowPropertyChanged"/> attached to exactly the rows in the store.</summary>
    private void OnDownloadRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Replace or Move event lists rows in both OldItems and NewItems. Unhooking first and
        // hooking second leaves each such row with exactly one handler.
        if (e.OldItems is not null)
            foreach (DownloadItemViewModel row in e.OldItems) row.PropertyChanged -= OnRowPropertyChanged;
        if (e.NewItems is not null)
            foreach (DownloadItemViewModel row in e.NewItems) row.PropertyChanged += OnRowPropertyChanged;
    }

    /// <summary>Clears the settings modal's inline status lines (folders, browser check) when
    /// <paramref name="keep"/> is false, so the next opening starts without stale messages.</summary>
    private void SetSettingsMsg(bool keep)
    {
        // When keep is true, both status lines are left as they are.
        if (keep) return;
        SetFolderActionMsg(null);
        SetBrowserActionMsg(null);
    }
}
