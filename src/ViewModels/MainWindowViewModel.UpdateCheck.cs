using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>Root view-model: daemon store + shell selection + input. Windows talk to this one object.</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    public RelayCommand ShowDetailsCommand { get; }
    public RelayCommand ShowPropertiesCommand { get; }
    public RelayCommand ClosePropsCommand { get; }

    public RelayCommand PauseAllCommand { get; }
    public RelayCommand ResumeAllCommand { get; }
    public RelayCommand SuspendQueueCommand { get; }
    public RelayCommand ResumeQueueCommand { get; }
    public RelayCommand SetSpeedPresetCommand { get; }

    public RelayCommand ConfirmCaptureCommand { get; }
    public RelayCommand DismissCaptureCommand { get; }
    public RelayCommand OpenSettingsCommand{ get; }
    public RelayCommand SaveSettingsCommand{ get; }
    public RelayCommand CheckBrowserIntegrationCommand { get; }
    public RelayCommand RepairBrowserIntegrationCommand { get; }
    public RelayCommand RegisterForUserCommand { get; }
    public RelayCommand FixWithAdminCommand { get; }
    public RelayCommand CopyBrowserDiagnosticsCommand { get; }
    public RelayCommand ExportBugReportCommand { get; }
    public RelayCommand ConfirmBugReportCommand { get; }
    public RelayCommand RemoveSelectedCommand { get; }
    public RelayCommand ConfirmRemoveCommand { get; }
    public RelayCommand OpenFileCommand { get; }
    public RelayCommand RetryNowCommand { get; }
    public RelayCommand ShowInFolderCommand { get; }
    public RelayCommand RenameSelectedCommand { get; }
    public RelayCommand ConfirmRenameCommand { get; }
    public RelayCommand VerifyHashCommand { get; }
    public RelayCommand ComputeHashCommand { get; }
    public RelayCommand CopyComputedHashCommand { get; }
    public RelayCommand RenewLinkCommand { get; }
    public RelayCommand SitePasswordCommand { get; }
    public RelayCommand ConfirmSitePasswordCommand { get; }
    public RelayCommand CopySitePasswordCommand { get; }
    public RelayCommand ConfirmRenewLinkCommand { get; }
    public RelayCommand RenewAsNewCommand { get; }
    public RelayCommand MoveSelectedCommand { get; }
    public RelayCommand ConfirmMoveCommand { get; }
    public RelayCommand SetSpeedLimitCommand { get; }
    public RelayCommand RetryPolicyCommand { get; }
    public RelayCommand ConfirmRetryPolicyCommand { get; }
    public RelayCommand DisableRetryPolicyCommand { get; }
    public RelayCommand BulkRetryCommand { get; }
    public RelayCommand ConfirmSpeedLimitCommand { get; }
    public RelayCommand ClearSpeedLimitCommand { get; }
    public RelayCommand ToggleRowSelectionCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand ConfirmBulkRemoveCommand { get; }
    public RelayCommand BulkMoveCommand { get; }
    public RelayCommand AddFolderCommand { get; }
    public RelayCommand RemoveFolderCommand { get; }
    public RelayCommand BulkPauseCommand { get; }
    public RelayCommand BulkResumeCommand { get; }
    public RelayCommand BulkCancelCommand { get; }
    public RelayCommand BulkRemoveCommand { get; }
    public RelayCommand CreateStartQueueTaskCommand { get; }
    public RelayCommand CreatePauseActiveTaskCommand { get; }
    public RelayCommand ToggleTaskCommand { get; }
    public RelayCommand DeleteTaskCommand { get; }
    public RelayCommand ShowAlvavanCommand { get; }
    public RelayCommand ExitUiCommand { get; }
    public RelayCommand TrayAddUrlCommand { get; }
    public RelayCommand RemoveCompletedCommand { get; }
    public RelayCommand FocusSearchCommand { get; }
    public RelayCommand ResetCaptureFileTypesCommand { get; }
    public RelayCommand ResetCaptureSiteExclusionsCommand { get; }
    public RelayCommand TraySettingsCommand { get; }
    public RelayCommand DismissNotificationCommand { get; }

    public RelayCommand RetryCommand { get; }

    public RelayCommand SetViewCommand { get; }
    public RelayCommand ExportReportCsvCommand => _exportReportCsvCommand ??= RelayCommand.FromAsync(async () =>
    {
        var saver = _fileSaver;
        if (saver is null) return;
        await Report.ExportCsvAsync(saver).ConfigureAwait(false);
    });
    public RelayCommand SelectRowCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }
    public RelayCommand ToggleLangCommand { get; }
    public RelayCommand SetLanguageCommand { get; }
    public RelayCommand SelectAddUrlCatCommand { get; }

    /// <summary>The category picked in the add-URL dialog; null when none is picked.</summary>
    public string? AddUrlCatKey { get; private set; }

    /// <summary>Picking the already-picked category clears the choice.</summary>
    private void SelectAddUrlCategory(object? parameter)
    {
        var key = parameter as string;
        AddUrlCatKey = AddUrlCatKey == key ? null : key;
        foreach (var item in NavCats)
        {
            item.IsAddUrlSelected = item.Key == AddUrlCatKey;
        }
        RefreshAddUrlDestinationAsync();
    }

    private void ClearAddUrlCategory()
    {
        AddUrlCatKey = null;
        foreach (var item in NavCats)
        {
            item.IsAddUrlSelected = false;
        }
        AddUrlDestinationText = "";
    }

    /// <summary>Runs a daemon action; daemon failures become the action error instead of escaping.
    /// In demo mode nothing is sent.</summary>
    private async Task GuardAsync(Func<Task> action)
    {
        if (IsDemoMode)
        {
            SetActionError(t => t.DemoActionNote);
            return;
        }
        try
        {
            // The previous error is cleared before the call so a successful action leaves no stale
            // message behind.
            SetActionError(null);
            await action().ConfigureAwait(false);
        }
        catch (DaemonErrorException e)
        {
            // Daemon callbacks may resume off the UI thread, so the error is set through the
            // dispatcher; the demo and reset paths above run on the caller's thread.
            _dispatch(() => SetActionError(t => t.FileOpMessage(e.Message)));
        }
        catch (DaemonUnavailableException e)
        {
            _dispatch(() => SetActionError(_ => e.Message));
        }
    }

    /// <summary>The row passed as the command parameter, else the selected row.</summary>
    private DownloadItemViewModel? Resolve(object? parameter) => parameter as DownloadItemViewModel ?? Selected;

    private Task RowActionAsync(object? parameter, Func<DownloadItemViewModel, Task> action)
    {
        var row = Resolve(parameter);
        if (row is null)
        {
            return Task.CompletedTask;
        }
        return GuardAsync(() => action(row));
    }

    private Task ChangePriorityAsync(object? parameter, long delta)
    {
        var row = Resolve(parameter);
        if (row is null)
        {
            return Task.CompletedTask;
        }
        // Priority moves by delta and is held within -100..100, so repeated raises at 100 resend
        // 100 rather than overflow the range the daemon accepts.
        var next = System.Math.Clamp(row.Priority + delta, -100L, 100L);
        return GuardAsync(() => _client.SetDownloadPriorityAsync(row.Id, next, CancellationToken.None));
    }

    public DownloadItemViewModel? DetailsTarget
    {
        get => _detailsTarget;
        private set => Set(ref _detailsTarget, value);
    }

    public ObservableCollection<SegmentBarViewModel> DetailSegments { get; } = new();
    public bool HasSegments => DetailSegments.Count > 0;

    /// <summary>Outside demo mode the progress window shows the details; the demo uses the
    /// in-window details modal.</summary>
    private async Task ShowDetailsAsync(object? parameter)
    {
        var row = Resolve(parameter);
        if (row is null)
        {
            return;
        }
        if (!IsDemoMode)
        {
            ProgressWindowRequested?.Invoke(row.Id);
            return;
        }
        DetailsTarget = row;
        DetailSegments.Clear();
        Raise(nameof(HasSegments));
        ActiveModal = "details";
        await Task.CompletedTask;
    }

    public int EditMaxConcurrent
    {
        get => _editMaxConcurrent;
        // Concurrent downloads are clamped to 1..32; a bound field typing 0 or 99 stores 1 or 32,
        // and the view then shows the clamped value.
        set => Set(ref _editMaxConcurrent, System.Math.Clamp(value, 1, 32));
    }
    public int EditMaxConnections
    {
        get => _editMaxConnections;
        set
        {
            // Connections are clamped to 1..16, and the display text is raised only when the
            // stored value actually changed.
            if (Set(ref _editMaxConnections, System.Math.Clamp(value, 1, 16)))
            {
                Raise(nameof(EditMaxConnectionsDisplay));
            }
        }
    }
    /// <summary>
    /// Formatted with the invariant culture first, then passed to UiCulture.Digits for localized
    /// digits.
    /// </summary>
    public string EditMaxConnectionsDisplay => UiCulture.Digits(_editMaxConnections.ToString(CultureInfo.InvariantCulture));
    public string EditCaptureFileTypes { get => _editCaptureFileTypes; set => Set(ref _editCaptureFileTypes, value); }
    public string EditCaptureSiteExclusions { get => _editCaptureSiteExclusions; set => Set(ref _editCaptureSiteExclusions, value); }
    public long EditSpeedLimitKb
    {
        get => _editSpeedLimitKb;
        set
        {
            // Negative speed limits are stored as 0, which the text field shows as empty.
            if (Set(ref _editSpeedLimitKb, System.Math.Max(0, value)))
            {
                Raise(nameof(EditSpeedLimitText));
            }
        }
    }
    /// <summary>
    /// Throttle field as text with the placeholder-as-unlimited rule (IDM's "leave empty for
    /// unlimited"): empty = 0, and the getter echoes a set value back. The getter returns <c>""</c>
    /// at zero so the prompt shows; the setter parses only real integers — a cleared or junk field
    /// means unlimited, never an exception.
    /// </summary>
    public string EditSpeedLimitText
    {
        get => EditSpeedLimitKb > 0 ? EditSpeedLimitKb.ToString() : "";
        set
        {
            var text = value?.Trim() ?? "";
            // Whitespace, junk, zero or negative text all store 0; only a positive integer such as
            // " 512 " stores 512.
            EditSpeedLimitKb = long.TryParse(text, out var kb) && kb > 0 ? kb : 0;
        }
    }
    public bool EditQueueSuspended { get => _editQueueSuspended; set => Set(ref _editQueueSuspended, value); }
    public bool EditDefaultAutoRetry { get => _editDefaultAutoRetry; set => Set(ref _editDefaultAutoRetry, value); }
    public long EditDefaultMaxRetries
    {
        get => _editDefaultMaxRetries;
        set
        {
            if (Set(ref _editDefaultMaxRetries, value))
            {
                Raise(nameof(IsRetryDefaultsValid));
            }
        }
    }
    /// <summary>
    /// Valid retry counts are 0..10 inclusive; the setter stores out-of-range values and only this
    /// flag reports them.
    /// </summary>
    public bool IsRetryDefaultsValid => EditDefaultMaxRetries >= 0 && EditDefaultMaxRetries <= 10;

    public bool EditMinimizeToTray { get => _editMinimizeToTray; set => Set(ref _editMinimizeToTray, value); }
    public bool EditStartMinimized { get => _editStartMinimized; set => Set(ref _editStartMinimized, value); }
    public bool EditShowTrayIcon { get => _editShowTrayIcon; set => Set(ref _editShowTrayIcon, value); }

    public string AppVersionDisplay => AppVersion.Display;

    // ------------------------------------------------------------------ auto-update

    /// <summary>Tests-only seam: a service pointed at a local fixture instead of the default
    /// provider. Production never sets this.</summary>
    public UpdateService? UpdateServiceOverride { get; set; }

    /// <summary>Builds the update service when no override is set; null = the default one.</summary>
    public Func<UpdateService>? UpdateServiceFactory { get; set; }

    /// <summary>
    /// The override wins over the cached instance every time; the cached service is built lazily
    /// once and is rebuilt after _updateService is set to null, as a channel change does.
    /// </summary>
    private UpdateService Service => UpdateServiceOverride
        ?? (_updateService ??= (UpdateServiceFactory ?? (() => UpdateService.Create("", null)))());

    /// <summary>The distribution this process was built for.</summary>
    public DistributionKind UpdateDistribution { get; set; }

    /// <summary>Where "auto check at startup", the channel and the last check time are persisted.</summary>
    public UpdateSettingsStore UpdateSettings { get; set; } = new();

    /// <summary>The "an update's ready" badge in the header. Fed by <see cref="RefreshUpdateBadge"/>
    /// and by offers a check found.</summary>
    public string UpdateBadgeVersion
    {
        get => _updateBadgeVersion;
        private set
        {
            if (Set(ref _updateBadgeVersion, value))
            {
                Raise(nameof(HasUpdateBadge));
                Raise(nameof(UpdateBadgeTip));
            }
        }
    }
    /// <summary>
    /// The badge shows only on the Direct build, even when a version is remembered.
    /// </summary>
    public bool HasUpdateBadge => IsDirectBuild && _updateBadgeVersion.Length > 0;
    public string UpdateBadgeTip => _updateBadgeVersion.Length == 0 ? "" : string.Format(T.UpdPillTipFmt, _updateBadgeVersion);

    /// <summary>Recomputes the badge from the shared state file. Best-effort — a malformed
    /// or unreadable file just reads as "no badge" rather than throwing into an unrelated
    /// UI tick. A leftover offer that is not newer than the running version is cleared,
    /// not displayed.</summary>
    public void RefreshUpdateBadge()
    {
        UpdateSettings settings;
        // A failed load hides the badge instead of throwing into the UI tick that called this.
        try { settings = UpdateSettings.Load(); }
        catch { UpdateBadgeVersion = ""; return; }
        // A leading "v" or "V" is stripped before comparing, so "v3.6" and "3.6" count as the same
        // version.
        var normalized = (settings.AvailableUpdateVersion ?? "").Trim().TrimStart('v', 'V');
        if (normalized.Length == 0)
        {
            UpdateBadgeVersion = "";
            return;
        }
        // Only a strictly newer version keeps the badge; an equal or older one is treated as
        // already reached.
        if (!VersionCompare.IsNewer(normalized, AppVersion.Canonical))
        {
            // The pending version is not strictly newer than what is running: the offer is
            // moot, so clear it rather than badging a version the user is already on.
            try { UpdateSettings.Save(settings with { AvailableUpdateVersion = "", AnnouncedUpdateVersion = "" }); }
            catch { /* best-effort: state file I/O failure never surfaces as an app error */ }
            UpdateBadgeVersion = "";
            _uiLog.Log("update_badge_cleared_version_reached", null);
            return;
        }
        UpdateBadgeVersion = normalized;
    }

    /// <summary>A check found this version, so the pill should stay visible across
    /// later refreshes until the offer is gone.</summary>
    private void RememberOfferedVersion(string version)
    {
        var normalized = (version ?? "").Trim().TrimStart('v', 'V');
        if (normalized.Length == 0)
        {
            return;
        }
        try
        {
            var settings = UpdateSettings.Load();
            // The state file is written only when the stored version differs, so repeated offers
            // of the same version cause no extra writes.
            if (!string.Equals(settings.AvailableUpdateVersion, normalized, StringComparison.Ordinal))
            {
                UpdateSettings.Save(settings with { AvailableUpdateVersion = normalized });
            }
        }
        catch
        {
        }
        // The badge is set even when the state file could not be read or written, so it still
        // shows for this session.
        UpdateBadgeVersion = normalized;
    }

    /// <summary>
    /// Shows a found update. Manual checks and critical updates open the update modal; other
    /// checks only show a toast, once per version, and leave the header pill as the persistent
    /// indication.
    /// </summary>
    private void SurfaceUpdateOffer(UpdateManifest manifest)
    {
        // The offer is remembered before deciding how to show it, so the pill appears whether a
        // modal or a toast follows.
        RememberOfferedVersion(manifest.Version);
        // A manual check or a critical update always opens the modal and skips the
        // once-per-version toast rule.
        if (_lastCheckWasManual || UpdateIsCritical)
        {
            ActiveModal = "update";
            _window?.ShowAndFocus();
            _uiLog.Log("update_offer_surfaced", _lastCheckWasManual ? "manual" : "mandatory");
            return;
        }
        var version = (manifest.Version ?? "").Trim().TrimStart('v', 'V');
        if (version.Length == 0)
        {
            _uiLog.Log("update_offer_no_version", null);
            return;
        }
        // Announced versions are remembered in this session and in the state file, so neither a
        // re-check nor a fresh launch toasts the same version again.
        if (AlreadyAnnounced(version))
        {
            _uiLog.Log("update_offer_already_announced", null);
            return;
        }
        // Marked before the toast is shown, so a failure while showing cannot cause a second toast
        // for the same version.
        MarkAnnounced(version);
        _notifications.ShowInfo(
            T.UpdToastTitle,
            string.Format(T.UpdToastBodyFmt, version));
        _uiLog.Log("update_offer_announced_quietly", null);
    }

    /// <summary>Has this version's toast already been shown — this launch or a previous one?</summary>
    private bool AlreadyAnnounced(string version)
    {
        if (_announcedThisSession.Contains(version))
        {
            return true;
        }
        // The comparison is ordinal, so it matches only the exact normalized string stored by
        // MarkAnnounced; a load failure counts as not announced.
        try { return string.Equals(UpdateSettings.Load().AnnouncedUpdateVersion, version, StringComparison.Ordinal); }
        catch { return false; }
    }

    /// <summary>Remembers an announced version, in memory first so a failed state write still
    /// keeps the toast to one per launch; the state file carries it across launches.</summary>
    private void MarkAnnounced(string version)
    {
        // Added to memory before the file write, so a failed write still limits the toast to one
        // per launch.
        _announcedThisSession.Add(version);
        try
        {
            var settings = UpdateSettings.Load();
            if (!string.Equals(settings.AnnouncedUpdateVersion, version, StringComparison.Ordinal))
            {
                UpdateSettings.Save(settings with { AnnouncedUpdateVersion = version });
            }
        }
        catch { _uiLog.Log("update_announced_marker_not_persisted", null); }
    }

    /// <summary>Drops the offered version and its announce marker, so the next available version
    /// announces itself again.</summary>
    private void ClearOfferedVersion()
    {
        try
        {
            var settings = UpdateSettings.Load();
            if (settings.AvailableUpdateVersion.Length > 0 || settings.AnnouncedUpdateVersion.Length > 0)
            {
                UpdateSettings.Save(settings with { AvailableUpdateVersion = "", AnnouncedUpdateVersion = "" });
            }
        }
        catch { /* best-effort: state file I/O failure never surfaces as an app error */ }
        // The session set is cleared too; otherwise a version re-offered later in this launch
        // would stay silent.
        _announcedThisSession.Clear();
        UpdateBadgeVersion = "";
    }

    /// <summary>The header pill's action: reopens a pending offer, otherwise checks again.</summary>
    public RelayCommand ShowUpdateOfferCommand => _showUpdateOfferCommand ??= new RelayCommand(_ =>
    {
        _uiLog.Log("update_badge_clicked", null);
        // A pending offer reopens the modal without a new network check; any other state starts a
        // manual check.
        if (UpdatePhase == UpdateState.UpdateAvailable && _pendingManifest is not null)
        {
            ActiveModal = "update";
            return;
        }
        _ = CheckUpdatesAsync(userInitiated: true);
    });

    public bool IsStoreBuild => UpdateDistribution == DistributionKind.Store;
    public bool IsDirectBuild => UpdateDistribution == DistributionKind.Direct;
    public bool IsSnapBuild => UpdateDistribution == DistributionKind.Snap;
    /// <summary>The settings card hides the auto-check toggle under the Snap build.</summary>
    public bool ShowUpdateAutoCheckToggle => !IsSnapBuild;

    /// <summary>The Microsoft Store build reports browser integration as unavailable.</summary>
    public bool IsBrowserIntegrationAvailable => !IsStoreBuild;

    public string UpdateSourceLabel => UpdateDistribution switch
    {
        DistributionKind.Store => T.UpdSourceStore,
        DistributionKind.Test => T.UpdSourceTest,
        DistributionKind.Snap => T.UpdSourceSnap,
        _ => T.UpdSourceDirect,
    };

    /// <summary>The channel currently saved for the update provider.</summary>
    public string UpdateChannelLabel => (UpdateSettings.Load().Channel ?? "").Trim().ToLowerInvariant() == "beta"
        ? T.UpdChannelBeta
        : T.UpdChannelStable;

    private string CurrentChannel =>
        string.Equals(UpdateSettings.Load().Channel?.Trim(), "beta", StringComparison.OrdinalIgnoreCase)
            ? "beta"
            : "stable";

    /// <summary>Only the Direct build offers the channel selector.</summary>
    public bool IsChannelSelectorVisible => IsDirectBuild;

    public bool IsStableChannelSelected => CurrentChannel == "stable";

    public bool IsBetaChannelSelected => CurrentChannel == "beta";

    public RelayCommand SetUpdateChannelCommand => _setUpdateChannelCommand ??= new RelayCommand(p => SetUpdateChannel(p as string));

    /// <summary>Saves the channel and drops every result and running attempt of the old one.</summary>
    private void SetUpdateChannel(string? channel)
    {
        if (!IsDirectBuild || IsDemoMode)
        {
            return;
        }
        var next = string.Equals(channel?.Trim(), "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";
        // Selecting the already-saved channel does nothing, so no running check or download is
        // cancelled.
        if (next == CurrentChannel)
        {
            return;
        }
        var settings = UpdateSettings.Load();
        UpdateSettings.Save(settings with { Channel = next });
        // Both the check and the download are cancelled; their callbacks test their token and drop
        // results that belong to the old channel.
        _updateCheckCts?.Cancel();
        _updateCts?.Cancel();
        _pendingManifest = null;
        UpdateDownloadUrl = null;
        SetUpdateStatus(null);
        UpdateNewVersion = "";
        UpdateNotes.Clear();
        Raise(nameof(HasUpdateNotes));
        RebuildUpdateNoteGroups();
        SetUpdatePhase(UpdateState.Idle);
        if (ActiveModal == "update")
        {
            ActiveModal = null;
        }
        // The cached service is dropped so the next check builds one for the new channel; an
        // override, when set, is still used.
        _updateService = null;
        Raise(nameof(IsStableChannelSelected));
        Raise(nameof(IsBetaChannelSelected));
        Raise(nameof(UpdateChannelLabel));
        Raise(nameof(UpdateInfoLine));
        RaiseUpdateCommandState();
    }

    public string UpdateLastCheckLabel
    {
        get
        {
            // A missing or unparsable last-check time shows as "—" instead of throwing.
            if (!DateTime.TryParse(UpdateSettings.Load().LastCheckUtc, null, DateTimeStyles.RoundtripKind, out var lastCheck))
            {
                return "—";
            }
            // The parsed time is forced to UTC before conversion, since the stored value is
            // treated as UTC.
            return LocalizedDate.Format(new DateTimeOffset(DateTime.SpecifyKind(lastCheck, DateTimeKind.Utc)).ToUnixTimeMilliseconds());
        }
    }

    public string UpdateInfoLine =>
        $"{T.UpdSource}: {UpdateSourceLabel}  ·  {T.UpdChannel}: {UpdateChannelLabel}  ·  {T.UpdLastCheck}: {UpdateLastCheckLabel}";

    public RelayCommand OpenStorePageCommand => _openStorePageCommand ??= new RelayCommand(_ =>
    {
        new DeepLinkStoreGateway(null).OpenStorePage();
    });

    public string? UpdateStatus => _updateStatusText?.Invoke(T);

    private void SetUpdateStatus(Func<UiStrings, string>? text)
    {
        _updateStatusText = text;
        Raise(nameof(UpdateStatus));
        Raise(nameof(HasUpdateStatus));
    }

    public bool HasUpdateStatus => !string.IsNullOrEmpty(UpdateStatus);

    public string? UpdateDownloadUrl
    {
        get => _updateDownloadUrl;
        private set
        {
            if (Set(ref _updateDownloadUrl, value))
            {
                Raise(nameof(HasUpdateDownload));
            }
        }
    }

    public bool HasUpdateDownload => !string.IsNullOrEmpty(UpdateDownloadUrl);

    public RelayCommand CheckUpdatesCommand => _checkUpdatesCommand ??= RelayCommand.FromAsync(() => CheckUpdatesAsync(userInitiated: true));

    /// <summary>The automatic check: Direct build only, with auto-check enabled and nothing else
    /// running or open. Gated by the persisted schedule, by a back-off after failures in this
    /// session, and by the last successful check of this session.</summary>
    public async System.Threading.Tasks.Task MaybeAutoCheckUpdatesAsync()
    {
        // Auto-checks stay quiet while any modal is open, so they never interrupt a dialog the
        // user is working in.
        if (!IsDirectBuild || IsDemoMode || _updateCheckInFlight || IsUpdateBusy || ActiveModal is not null
            || !UpdateAutoCheckEnabled)
        {
            return;
        }
        var now = DateTime.UtcNow;
        var settings = UpdateSettings.Load();
        if (!UpdateCheckSchedule.ShouldAttempt(
            settings.LastCheckUtc, settings.LastAttemptUtc, settings.ConsecutiveCheckFailures,
            now, settings.RolloutId.GetHashCode()))
        {
            return;
        }
        // Failures in this session back off with a jittered, growing delay.
        if (_sessionFailures > 0 && _lastFailedAttemptUtc is { } last
            && now - last < UpdateCheckSchedule.Jittered(
                UpdateCheckSchedule.RetryDelay(_sessionFailures),
                settings.RolloutId.GetHashCode() + _sessionFailures))
        {
            _uiLog.Log("update_auto_check_skipped_failure_backoff", null);
            return;
        }
        // A completed check in this session holds for one check interval.
        if (_lastSuccessfulCheckUtc is { } at && now - at < UpdateCheckSchedule.Interval)
        {
            _uiLog.Log("update_auto_check_skipped_session_gate", null);
            return;
        }
        _uiLog.Log("update_auto_check_started", null);
        await CheckUpdatesAsync(userInitiated: false).ConfigureAwait(false);
    }

    private async Task CheckUpdatesAsync(bool userInitiated)
    {
        if (IsDemoMode)
        {
            SetUpdateStatus(t => t.DemoActionNote);
            return;
        }
        // The in-flight and busy test comes before any state change, so a second click cannot
        // reset the phase or cancel the running check.
        if (_updateCheckInFlight || IsUpdateBusy)
        {
            // A check or a download is already running: a click reopens the update window
            // rather than doing nothing.
            if (userInitiated && ActiveModal is null)
            {
                _uiLog.Log("update_check_click_reattached", null);
                ActiveModal = "update";
            }
            return;
        }
        _lastCheckWasManual = userInitiated;
        // Set before the proxy refresh's await, so a second request arriving during it sees a
        // check in flight.
        _updateCheckInFlight = true;
        // The proxy is refreshed before the check so the check uses the daemon's current proxy; a
        // refresh failure keeps the previous one.
        await RefreshUpdateProxyAsync().ConfigureAwait(false);
        _updateFailureIsDownload = false;
        _updatedOkNotice = false;

        // The old token source is disposed only once no check is in flight, so no running check
        // loses its token.
        _updateCheckCts?.Dispose();
        _updateCheckCts = new CancellationTokenSource();
        var ct = _updateCheckCts.Token;

        SetUpdatePhase(UpdateState.Checking);
        SetUpdateStatus(t => t.UpdChecking);
        // Automatic checks stay silent unless an update is found; only a manual check
        // opens the window to show its result.
        if (userInitiated)
        {
            ActiveModal = "update";
        }
        // The previous result is cleared before the new check starts so a stale URL or version
        // never shows beside the "checking" status.
        UpdateDownloadUrl = null;
        UpdateNewVersion = "";
        _pendingManifest = null;

        try
        {
            ProviderCheck check;
            try
            {
                check = await Service.CheckAsync(ct).ConfigureAwait(false);
                // Cancellation is tested both before and inside the dispatch, because a channel
                // change can cancel between the two points.
                if (!ct.IsCancellationRequested)
                {
                    _dispatch(() =>
                    {
                        if (!ct.IsCancellationRequested)
                        {
                            ApplyCheckResult(check);
                        }
                    });
                }
                return;
            }
            catch
            {
                // A cancelled check records no failure and no failed status, so changing channel
                // does not count toward the back-off.
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                _dispatch(() =>
                {
                    SetUpdatePhase(UpdateState.Failed);
                    // A proxy that needs credentials gets its own message rather than the
                    // generic failure.
                    SetUpdateStatus(UpdateProxy.Current.NeedsCredentialsWeCannotSupply
                        ? t => t.UpdProxyNeedsPassword
                        : t => t.UpdError);
                    // The failure is recorded on the UI thread together with the status, keeping
                    // the phase and the failure count consistent.
                    RecordFailedCheck();
                });
                return;
            }
        }
        finally
        {
            // Always reset, even after cancellation or an exception, or every later check would
            // look in flight forever.
            _updateCheckInFlight = false;
            _dispatch(RaiseUpdateCommandState);
        }
    }

    /// <summary>Refreshes the update download's proxy from the daemon's resolved settings. A
    /// daemon that can't answer just leaves the previous supplier in place — the update path
    /// must never fail whole because its best-effort proxy refresh did.</summary>
    private async Task RefreshUpdateProxyAsync()
    {
        if (IsDemoMode)
        {
            return;
        }
        try
        {
            // Any failure here is swallowed, whether from the daemon or from parsing its JSON, and
            // the previous proxy stays remembered.
            UpdateProxy.Remember(ProxyChoice.FromJson(await _client.GetProxySettingsAsync(CancellationToken.None).ConfigureAwait(false)));
        }
        catch
        {
            // best-effort — the previous supplier stays remembered
        }
    }
}
