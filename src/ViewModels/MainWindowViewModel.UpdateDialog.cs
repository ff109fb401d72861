/*
 * Runs the update dialog's state from the result of an update check through download to installer
 * launch. ApplyCheckResult maps a check to a phase and a localized status and stores the offered
 * manifest in _pendingManifest. StartUpdateDownloadAsync downloads that manifest through Service
 * and, once the hash is verified, fills the ready-package fields that InstallStagedUpdateAsync
 * passes to Installer. UpdatePhase is the hub: its setter raises change notifications for every
 * phase-derived property the view binds to. PendingUpdateVersion in UpdateSettings carries the
 * launched version across a restart so that MaybeShowUpdateSuccessNotice can confirm the update.
 */
using Avalonia;
using Avalonia.Media;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Build kind is checked before the check state: Snap builds always end as UpToDate, and Store
    /// builds map every state except UpdateAvailable to UpToDate. Neither branch records the check
    /// or opens the dialog for a manual check. Only direct builds reach the switch below.
    /// </summary>
    private void ApplyCheckResult(ProviderCheck check)
    {
        _uiLog.Log(_lastCheckWasManual ? "update_check_result_manual" : "update_check_result_auto", check.State.ToString());

        // Snap (any channel) is always managed by snapd → reflect that, never a spurious "up to date".
        if (IsSnapBuild)
        {
            SetUpdateStatus(t => t.UpdSnapManaged);
            SetUpdatePhase(UpdateState.UpToDate);
            return;
        }
        if (IsStoreBuild)
        {
            // On Store builds a Failed check keeps the UpToDate phase, and only this status text
            // tells it apart from a genuine no-update.
            SetUpdateStatus(t => check.State switch
            {
                UpdateState.UpToDate => string.Format(t.UpdNoneFmt, AppVersion.DisplayPlain),
                UpdateState.UpdateAvailable => t.UpdStoreAvailable,
                _ => t.UpdStoreCheckUnavailable,
            });
            SetUpdatePhase(check.State == UpdateState.UpdateAvailable ? UpdateState.UpdateAvailable : UpdateState.UpToDate);
            return;
        }
        switch (check.State)
        {
            case UpdateState.UpToDate:
                SetUpdatePhase(UpdateState.UpToDate);
                SetUpdateStatus(t => string.Format(t.UpdNoneFmt, AppVersionForDisplay));
                RecordSuccessfulCheck();
                ClearOfferedVersion();
                ShowOutcomeIfManual();
                return;
            case UpdateState.UpdateAvailable:
                // An UpdateAvailable result without a manifest breaks out of the switch and ends
                // in the generic failure below.
                if (check.Manifest is { } m)
                {
                    RecordSuccessfulCheck();
                    // The download command and StartUpdateDownloadAsync both require
                    // _pendingManifest, so an offer cannot be downloaded without this assignment.
                    _pendingManifest = m;
                    UpdateDownloadUrl = m.PackageUrl;
                    UpdateNewVersion = "v" + m.Version;
                    UpdateNotes.Clear();
                    FillUpdateNotes(m);
                    UpdateIsCritical = check.Mandatory;
                    UpdatePackageMeta = BuildPackageMeta(m);
                    ApplyUpdateOfferPresentation(m);
                    // A null package type becomes an empty string, which Installer.CanInstall
                    // later judges.
                    _readyPackageType = m.PackageType ?? "";
                    Raise(nameof(UpdateShowPauseHint));
                    SetUpdateStatus(t => string.Format(t.UpdAvailableBannerFmt,
                        Alvavan.UI.Services.AppVersion.Display, "v" + m.Version));
                    SetUpdatePhase(UpdateState.UpdateAvailable);
                    SurfaceUpdateOffer(m);
                    return;
                }
                break;
            case UpdateState.Failed:
                // SafeDetail codes are compared exactly. Any code other than these two falls to
                // the proxy or generic error text.
                if (check.SafeDetail == "not_configured")
                {
                    SetUpdatePhase(UpdateState.Failed);
                    SetUpdateStatus(t => t.UpdNotConfigured);
                    RecordFailedCheck();
                    ShowOutcomeIfManual();
                }
                else if (check.SafeDetail == "feed_not_available")
                {
                    SetUpdatePhase(UpdateState.Failed);
                    SetUpdateStatus(t => string.Format(t.UpdFeedUnavailable, UpdateChannelLabel));
                    RecordFailedCheck();
                    ShowOutcomeIfManual();
                }
                else
                {
                    SetUpdatePhase(UpdateState.Failed);
                    // When the proxy needs credentials the app cannot supply, a specific message
                    // is shown instead of the generic error.
                    SetUpdateStatus(UpdateProxy.Current.NeedsCredentialsWeCannotSupply
                        ? t => t.UpdProxyNeedsPassword
                        : t => t.UpdError);
                    RecordFailedCheck();
                    ShowOutcomeIfManual();
                }
                return;
        }
        // Reached for an UpdateAvailable result without a manifest and for any check state the
        // switch does not list.
        SetUpdatePhase(UpdateState.Failed);
        SetUpdateStatus(t => t.UpdError);
        RecordFailedCheck();
        ShowOutcomeIfManual();
    }

    /// <summary>
    /// Automatic checks change only the phase and status; a manual check also opens the "update"
    /// modal so the user sees the outcome.
    /// </summary>
    private void ShowOutcomeIfManual()
    {
        if (_lastCheckWasManual)
        {
            ActiveModal = "update";
            _uiLog.Log("update_manual_result_shown", UpdatePhase.ToString());
        }
    }

    // Update phase — single source of truth for the update dialog.
    public UpdateState UpdatePhase
    {
        get => _updatePhase;
        private set
        {
            // Set returns false when the value is unchanged, so notifications fire only on a real
            // change. Any new property derived from UpdatePhase must be raised here too, or the
            // view will not refresh it.
            if (!Set(ref _updatePhase, value)) return;
            Raise(nameof(IsUpdateAvailablePhase));
            Raise(nameof(IsUpdateDownloadingPhase));
            Raise(nameof(IsUpdateVerifyingPhase));
            Raise(nameof(IsUpdateReadyPhase));
            Raise(nameof(IsUpdateFailedPhase));
            Raise(nameof(IsUpdateUpToDatePhase));
            Raise(nameof(IsUpdateCheckingPhase));
            Raise(nameof(UpdateSubtitleText));
            Raise(nameof(UpdateHeaderText));
            Raise(nameof(UpdateHeaderFontSize));
            Raise(nameof(UpdateSubtitleMargin));
            Raise(nameof(ShowOfferHero));
            Raise(nameof(IsUpdateBusy));
            Raise(nameof(ShowOfferPill));
            Raise(nameof(IsUpdateBusyDownloading));
            Raise(nameof(UpdateBusyTitle));
            Raise(nameof(IsUpdateAvailableDirect));
            Raise(nameof(IsUpdateAvailableStore));
            Raise(nameof(IsUpdateReadyInstallable));
            Raise(nameof(IsUpdateReadyNoInstall));
            RaiseUpdateAnimationGates();
        }
    }

    private void SetUpdatePhase(UpdateState phase) => UpdatePhase = phase;

    // Visibility gates for phase-specific update content.
    public bool IsUpdateAvailablePhase => UpdatePhase == UpdateState.UpdateAvailable;
    public bool IsUpdateDownloadingPhase => UpdatePhase == UpdateState.Downloading;
    public bool IsUpdateVerifyingPhase => UpdatePhase == UpdateState.Verifying;
    public bool IsUpdateReadyPhase => UpdatePhase == UpdateState.ReadyToInstall;
    /// <summary>
    /// These three also require IsUpdateVisible, so they stay false while the dialog is hidden even
    /// when the phase matches.
    /// </summary>
    public bool IsUpdateFailedPhase => UpdatePhase == UpdateState.Failed && IsUpdateVisible;
    public bool IsUpdateUpToDatePhase => UpdatePhase == UpdateState.UpToDate && IsUpdateVisible;
    public bool IsUpdateCheckingPhase => UpdatePhase == UpdateState.Checking && IsUpdateVisible;

    /// <summary>
    /// Idle and Failed phases produce an empty subtitle.
    /// </summary>
    public string UpdateSubtitleText => UpdatePhase switch
    {
        UpdateState.Checking => T.UpdCheckingSub,
        UpdateState.UpToDate => IsSnapBuild ? T.UpdSnapManaged : T.UpdUpToDateSub,
        UpdateState.UpdateAvailable or UpdateState.Downloading or UpdateState.Verifying
            or UpdateState.ReadyToInstall => UpdateSubline,
        _ => "",
    };

    // Animation gates: only the visible, matching phase animates.
    public bool UpdateCheckingAnimating => IsUpdateCheckingPhase;
    /// <summary>
    /// Each gate pairs IsUpdateVisible with its phase condition, so nothing animates behind a
    /// hidden dialog.
    /// </summary>
    public bool UpdateOfferAnimating => IsUpdateVisible && ShowOfferHero;
    public bool UpdatePillAnimating => IsUpdateVisible && ShowOfferPill;
    public bool UpdateNotesAnimating => IsUpdateVisible && IsUpdateAvailablePhase;
    public bool UpdateReadyAnimating => IsUpdateVisible && IsUpdateReadyPhase;
    public bool UpdateDlAnimating => IsUpdateVisible && IsUpdateBusyDownloading;
    /// <summary>
    /// Raised both from phase changes and from the UpdateProgressFraction setter, because it
    /// depends on both.
    /// </summary>
    public bool UpdateDlBarIndeterminate => UpdateDlAnimating && UpdateProgressIndeterminate;

    private void RaiseUpdateAnimationGates()
    {
        Raise(nameof(UpdateCheckingAnimating));
        Raise(nameof(UpdateOfferAnimating));
        Raise(nameof(UpdatePillAnimating));
        Raise(nameof(UpdateDlAnimating));
        Raise(nameof(UpdateDlBarIndeterminate));
        Raise(nameof(UpdateNotesAnimating));
        Raise(nameof(UpdateReadyAnimating));
    }

    /// <summary>
    /// Verifying counts as downloading, so the same busy panel stays up and only UpdateBusyTitle
    /// switches its text.
    /// </summary>
    public bool IsUpdateBusyDownloading => UpdatePhase == UpdateState.Downloading || UpdatePhase == UpdateState.Verifying;
    public string UpdateBusyTitle => UpdatePhase == UpdateState.Verifying ? T.UpdVerifying : T.UpdDownloading;

    // Available, channel-gated panels (store on MS Store / direct elsewhere).
    public bool IsUpdateAvailableDirect => IsUpdateAvailablePhase && IsDirectBuild;
    public bool IsUpdateAvailableStore => IsUpdateAvailablePhase && IsStoreBuild;

    // Ready panels by install capability.
    public bool IsUpdateReadyInstallable => IsUpdateReadyPhase && CanInstallFromApp;
    public bool IsUpdateReadyNoInstall => IsUpdateReadyPhase && !CanInstallFromApp;

    // Header pill: available, downloading, verifying or ready.
    public bool ShowOfferPill => UpdatePhase is UpdateState.UpdateAvailable or UpdateState.Downloading or UpdateState.Verifying
        or UpdateState.ReadyToInstall;

    // 17 while checking, else 18.
    public double UpdateHeaderFontSize => UpdatePhase == UpdateState.Checking ? 17 : 18;

    // 6 while checking, else 5.
    public Thickness UpdateSubtitleMargin => UpdatePhase == UpdateState.Checking
        ? new Thickness(0, 6, 0, 0)
        : new Thickness(0, 5, 0, 0);

    // Hide hero on checking + genuine no-update.
    public bool ShowOfferHero => UpdatePhase != UpdateState.Checking && UpdatePhase != UpdateState.UpToDate;

    /// <summary>
    /// Cancels any running check token, resets the phase to Idle and closes the modal in one step.
    /// </summary>
    public RelayCommand CancelUpdateCheckCommand =>
        _cancelUpdateCheckCommand ??= new RelayCommand(_ =>
        {
            _updateCheckCts?.Cancel();
            SetUpdatePhase(UpdateState.Idle);
            ActiveModal = null;
        });

    public bool UpdateAutoCheckEnabled
    {
        // The setting is read from UpdateSettings on the first get and cached in
        // _updateAutoCheckEnabled. If loading throws, LoadAutoCheckEnabled returns true.
        get => _updateAutoCheckEnabled ?? (_updateAutoCheckEnabled = LoadAutoCheckEnabled()) ?? true;
        set
        {
            // When nothing is cached yet (null), any incoming value counts as a change. A failed
            // save is swallowed, so the new value still holds in memory for this session.
            if (_updateAutoCheckEnabled == value) return;
            _updateAutoCheckEnabled = value;
            try
            {
                var s = UpdateSettings.Load();
                // The with expression keeps every other stored setting and replaces only
                // AutoCheckEnabled.
                UpdateSettings.Save(s with { AutoCheckEnabled = value });
            }
            catch { }
            _uiLog.Log("update_auto_check_toggled", value ? "on" : "off");
            Raise(nameof(UpdateAutoCheckEnabled));
        }
    }

    private bool LoadAutoCheckEnabled()
    {
        try { return UpdateSettings.Load().AutoCheckEnabled; }
        catch { return true; }
    }

    /// <summary>
    /// Reads the version stored before the installer was launched. It is cleared before comparing,
    /// so a stored value can trigger the notice at most once. For example, stored "2.0.1" while
    /// AppVersion.Canonical is "2.0.1" shows the notice; stored "2.0.1" while "2.0.0" runs only
    /// clears and logs. An empty value or any settings exception returns without showing anything.
    /// </summary>
    public void MaybeShowUpdateSuccessNotice()
    {
        string pending;
        try
        {
            var s = UpdateSettings.Load();
            pending = s.PendingUpdateVersion;
            if (pending.Length == 0) return;
            UpdateSettings.Save(s with { PendingUpdateVersion = "" });
        }
        catch { return; }

        // The notice is shown only when the stored pending version equals the running version,
        // compared ordinally. Any other value has already been cleared above and is only logged.
        if (!string.Equals(pending, AppVersion.Canonical, StringComparison.Ordinal))
        {
            _uiLog.Log("update_success_notice_skipped_version_mismatch", null);
            return;
        }

        // The flag makes UpdateHeaderText choose the updated-OK title for the UpToDate phase, so
        // it is set before the phase change that triggers the header refresh.
        _updatedOkNotice = true;
        JustUpdated = true;
        SetUpdatePhase(UpdateState.UpToDate);
        SetUpdateStatus(t => string.Format(t.UpdUpdatedOkFmt, AppVersion.Display));
        ActiveModal = "update";
        _uiLog.Log("update_success_notice_shown", null);
    }

    public bool JustUpdated { get; private set; }

    /// <summary>
    /// The when clauses are tried in order, so the success notice title takes precedence over the
    /// Snap title for UpToDate.
    /// </summary>
    public string UpdateHeaderText => UpdatePhase switch
    {
        UpdateState.Checking => T.UpdChecking,
        UpdateState.UpToDate when _updatedOkNotice => T.UpdUpdatedOkTitle,
        UpdateState.UpToDate when IsSnapBuild => T.UpdSnapTitle,
        UpdateState.UpToDate => T.UpdUpToDateTitle,
        UpdateState.Failed when _updateFailureIsDownload => T.UpdDownloadFailedTitle,
        UpdateState.Failed => T.UpdCheckFailedTitle,
        _ => T.UpdHeadline,
    };

    // Release notes: RTL per element, not per app UI language.
    public bool UpdateNotesAreRtl
    {
        get => _updateNotesAreRtl;
        private set
        {
            // FlowDirection is derived from this flag, so it is raised only when the flag actually
            // changes.
            if (Set(ref _updateNotesAreRtl, value)) Raise(nameof(UpdateNotesFlowDirection));
        }
    }

    public FlowDirection UpdateNotesFlowDirection => _updateNotesAreRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    private static bool ContainsRtlScript(string text)
    {
        // A single matching character anywhere makes the whole text count as RTL; for example,
        // Latin text with one Hebrew letter returns true. Only UTF-16 code units are tested, so
        // surrogate pairs fall outside these ranges, and an empty string returns false.
        foreach (var ch in text)
        {
            // Matches the right-to-left blocks from Hebrew to Arabic Extended-A (Hebrew, Arabic,
            // Syriac, Thaana, NKo and the rest) and the Hebrew and Arabic presentation forms.
            if ((ch >= '\u0590' && ch <= '\u08FF')
                || (ch >= 0xFB1D && ch <= 0xFDFF) || (ch >= 0xFE70 && ch <= 0xFEFF))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The in-flight flags cover moments when a check or download is running but the phase does not
    /// show it, and the phase tests cover the reverse.
    /// </summary>
    public bool IsUpdateBusy => _updateCheckInFlight || _updateDownloadInFlight
        || UpdatePhase == UpdateState.Checking || UpdatePhase is UpdateState.Downloading or UpdateState.Verifying;

    // Package meta row: "{TYPE}  ·  {size}" — only real facts.
    public string UpdatePackageMeta
    {
        get => _updatePackageMeta;
        private set => Set(ref _updatePackageMeta, value);
    }

    /// <summary>
    /// Empty parts are dropped before joining. For example, type "deb" with size 0 gives "DEB" with
    /// no separator, and neither fact gives "".
    /// </summary>
    private static string BuildPackageMeta(UpdateManifest m)
    {
        string type = string.IsNullOrWhiteSpace(m.PackageType) ? "" : m.PackageType.ToUpperInvariant();
        string size = m.PackageSize > 0 ? Formatting.Bytes(m.PackageSize) : "";
        return string.Join("  ·  ", new[] { type, size }.Where(s => s.Length > 0));
    }

    // Download progress. Fraction -1 = indeterminate (no Content-Length).
    public double UpdateProgressFraction
    {
        get => _updateProgressFraction;
        private set
        {
            // Both indeterminate flags are derived from the fraction and are raised only when it
            // changes.
            if (Set(ref _updateProgressFraction, value))
            {
                Raise(nameof(UpdateProgressIndeterminate));
                Raise(nameof(UpdateDlBarIndeterminate));
            }
        }
    }
    public bool UpdateProgressIndeterminate => _updateProgressFraction < 0;
    public string UpdateProgressText
    {
        get => _updateProgressText;
        private set => Set(ref _updateProgressText, value);
    }

    // ---- Ready-to-install state ----
    public void SeedReadyPackageForTest(string path, string sha256, string packageType, string version)
    {
        // Test hook: puts the view model straight into ReadyToInstall with the given package.
        // Filename and size are left as they were, and the final raise refreshes the install
        // command.
        SetUpdatePhase(UpdateState.ReadyToInstall);
        UpdateReadyPath = path;
        UpdateReadySha256 = sha256;
        _readyPackageType = packageType;
        UpdateReadyVersion = "v" + version;
        RaiseUpdateCommandState();
    }

    /// <summary>
    /// Test hook: drives the downloading UI with chosen numbers without touching Service or the
    /// in-flight flag.
    /// </summary>
    public void SimulateUpdateDownloadPhaseForTest(double fraction, long downloaded, long total)
    {
        SetUpdatePhase(UpdateState.Downloading);
        UpdateProgressFraction = fraction;
        UpdateProgressText = Formatting.Bytes(downloaded) + " / " + Formatting.Bytes(total);
        UpdateDownloadRate(downloaded, total);
        RaiseUpdateCommandState();
    }

    public string UpdateReadyVersion
    {
        get => _readyVersion;
        private set => Set(ref _readyVersion, value);
    }
    public string UpdateReadyFilename
    {
        get => _readyFilename;
        private set => Set(ref _readyFilename, value);
    }
    public string UpdateReadySize
    {
        get => _readySize;
        private set => Set(ref _readySize, value);
    }
    public string UpdateReadySha256
    {
        get => _readySha256;
        private set => Set(ref _readySha256, value);
    }
    public string UpdateReadyPath
    {
        get => _readyPath;
        private set => Set(ref _readyPath, value);
    }

    // ---- Commands ----
    public RelayCommand DownloadUpdateCommand =>
        _downloadUpdateCommand ??= new RelayCommand(_ => _ = StartUpdateDownloadAsync(),
            _ => CanStartUpdateDownload);

    // Direct channel, pending manifest, idle UI, not demo.
    private bool CanStartUpdateDownload =>
        IsDirectBuild && !IsDemoMode && !IsUpdateBusy
        && UpdatePhase == UpdateState.UpdateAvailable && _pendingManifest is not null;

    /// <summary>
    /// Enabled only while a download runs. It just cancels the token, and StartUpdateDownloadAsync
    /// turns that into the cancelled outcome.
    /// </summary>
    public RelayCommand CancelUpdateDownloadCommand =>
        _cancelUpdateCommand ??= new RelayCommand(_ => _updateCts?.Cancel(),
            _ => _updateDownloadInFlight);

    public RelayCommand RetryUpdateCommand =>
        _retryUpdateCommand ??= new RelayCommand(_ =>
        {
            // true marks the retry as a manual check, so ShowOutcomeIfManual opens the dialog with
            // the result.
            if (!IsUpdateBusy) _ = CheckUpdatesAsync(true);
        });

    public RelayCommand OpenUpdateFolderCommand =>
        _openUpdateFolderCommand ??= new RelayCommand(_ =>
        {
            if (_readyPath.Length == 0) return;
            if (OperatingSystem.IsLinux())
            {
                // The path is copied into a local before the thread-pool call so later changes to
                // _readyPath do not affect the reveal.
                var staged = _readyPath;
                _ = Task.Run(() => LinuxFileReveal.Reveal(staged));
                return;
            }
            try
            {
                // "/select," and the path are passed as separate arguments so the path is quoted
                // on its own. Launch failures are ignored.
                var psi = new System.Diagnostics.ProcessStartInfo("explorer.exe") { UseShellExecute = true };
                psi.ArgumentList.Add("/select,");
                psi.ArgumentList.Add(_readyPath);
                System.Diagnostics.Process.Start(psi);
            }
            catch { /* best effort */ }
        }, _ => _readyPath.Length > 0);

    // Native updater launcher (overridable for tests).
    public UpdateInstaller Installer { get; set; } = new();
    public RelayCommand InstallUpdateCommand =>
        _installUpdateCommand ??= RelayCommand.FromAsync(
            _ => InstallStagedUpdateAsync(),
            _ => CanInstallStagedUpdate);

    /// <summary>
    /// _installLaunched blocks a second launch while one is running or has started, and Installer
    /// decides by package type whether the app can install it.
    /// </summary>
    private bool CanInstallStagedUpdate => !IsDemoMode && !_installLaunched && _readyPath.Length > 0
        && Installer.CanInstall(_readyPackageType);

    /// <summary>
    /// Exposes the same rule to bindings; RaiseUpdateCommandState raises it because its inputs are
    /// plain fields.
    /// </summary>
    public bool CanInstallFromApp => CanInstallStagedUpdate;

    private async Task InstallStagedUpdateAsync()
    {
        // Checked again because the command's CanExecute can be stale when it runs.
        if (!CanInstallStagedUpdate) return;
        _installLaunched = true;      // disable Install while the launcher runs
        RaiseUpdateCommandState();
        SetUpdateStatus(t => t.UpdInstallVerifying);
        _uiLog.Log("update_install_clicked", null);

        // The ready fields are copied into locals before the await so the launch uses one
        // consistent set even if they change meanwhile.
        var path = _readyPath;
        var sha = _readySha256;
        var type = _readyPackageType;
        var lang = UiCulture.Code(_lang);
        var version = UpdateReadyVersion;
        string? priorPending = null;
        // In the Linux flow the pending version is written before launch, after stripping leading
        // v or V characters ("v2.1.0" becomes "2.1.0"). The previous value is kept so it can be
        // restored if the launch does not start.
        if (Installer.IsLinuxFlow)
        {
            try
            {
                var s = UpdateSettings.Load();
                priorPending = s.PendingUpdateVersion;
                UpdateSettings.Save(s with { PendingUpdateVersion = version.TrimStart('v', 'V') });
            }
            catch { }
        }

        // Verify-then-launch off the UI thread.
        var started = DateTime.UtcNow;
        var result = await Task.Run(() => Installer.Launch(path, sha, type, lang, version));
        // priorPending is non-null only in the Linux flow when loading succeeded, so the stored
        // value is restored only then.
        if (priorPending is not null && result != UpdateLaunchResult.Started)
        {
            try { UpdateSettings.Save(UpdateSettings.Load() with { PendingUpdateVersion = priorPending }); }
            catch { }
        }
        // Measures verification plus launch together, since both run inside Installer.Launch.
        int elapsedMs = (int)(DateTime.UtcNow - started).TotalMilliseconds;

        _uiLog.Log($"update_install_launch={result} verify_ms={elapsedMs}", null);
        if (Installer.LastLinuxError != LinuxUpdateError.None)
        {
            _uiLog.Log($"update_install_linux_error={Installer.LastLinuxError}", null);
            if (Installer.LastLinuxExceptionType is { } ex)
                _uiLog.Log("update_install_linux_exception=" + ex, null);
        }

        // Re-enable Install on any failure so the user can try again.
        if (result != UpdateLaunchResult.Started)
        {
            _installLaunched = false;
            RaiseUpdateCommandState();
        }

        switch (result)
        {
            case UpdateLaunchResult.Started:
                SetUpdateStatus(t => Installer.IsLinuxFlow ? t.UpdInstallStartedLinux : t.UpdInstallStarted);
                // Outside the Linux flow, the pending version is stored only after a confirmed
                // start.
                if (!Installer.IsLinuxFlow)
                {
                    try
                    {
                        var s = UpdateSettings.Load();
                        UpdateSettings.Save(s with { PendingUpdateVersion = UpdateReadyVersion.TrimStart('v', 'V') });
                    }
                    catch { }
                }
                _uiLog.Log("update_install_exiting_for_installer", null);
                // The Task.Delay continuation runs off the UI thread, so ExitUi is sent through
                // _dispatch about 1.5 seconds later.
                _ = Task.Delay(TimeSpan.FromSeconds(1.5)).ContinueWith(_ => _dispatch(ExitUi));
                break;
            // On these outcomes the phase stays ReadyToInstall, and Install was re-enabled above,
            // so only the status text changes.
            case UpdateLaunchResult.HashMismatch:
                SetUpdateStatus(t => t.UpdInstallTampered);
                break;
            case UpdateLaunchResult.PackageRejected:
                SetUpdateStatus(t => t.UpdInstallRejectedLinux);
                break;
            default:
                SetUpdateStatus(t => Installer.IsLinuxFlow ? t.UpdInstallFailedLinux : t.UpdInstallFailed);
                break;
        }
    }

    /// <summary>
    /// Commands and install-capability bindings read plain fields such as the in-flight flags,
    /// _installLaunched, _readyPath and _readyPackageType, so this must be called after any of them
    /// changes.
    /// </summary>
    private void RaiseUpdateCommandState()
    {
        DownloadUpdateCommand.RaiseCanExecuteChanged();
        CancelUpdateDownloadCommand.RaiseCanExecuteChanged();
        OpenUpdateFolderCommand.RaiseCanExecuteChanged();
        InstallUpdateCommand.RaiseCanExecuteChanged();
        Raise(nameof(CanInstallFromApp));
        Raise(nameof(IsUpdateReadyInstallable));
        Raise(nameof(IsUpdateReadyNoInstall));
    }

    private async Task StartUpdateDownloadAsync()
    {
        // The manifest is taken once here, so the whole download works from one snapshot of
        // _pendingManifest.
        if (!CanStartUpdateDownload || _pendingManifest is not { } manifest) return;
        _updateDownloadInFlight = true;
        _updateCts = new CancellationTokenSource();
        _uiLog.Log("update_download_started", manifest.Version);
        SetUpdatePhase(UpdateState.Downloading);
        // The bar stays indeterminate (-1) until the first progress report.
        UpdateProgressFraction = -1;
        UpdateProgressText = "";
        SetUpdateStatus(t => t.UpdDownloading);
        RaiseUpdateCommandState();

        // Progress reports are marshalled through _dispatch before touching bound properties. A
        // null fraction maps to -1, and a total of 0 or less shows CapSizeUnknown.
        var progress = new Progress<UpdateDownloadProgress>(p => _dispatch(() =>
        {
            UpdateProgressFraction = p.Fraction ?? -1;
            var total = p.Total > 0 ? Formatting.Bytes(p.Total) : T.CapSizeUnknown;
            UpdateProgressText = Formatting.Bytes(p.Downloaded) + " / " + total;
            UpdateDownloadRate(p.Downloaded, p.Total);
        }));

        PackageDownloadResult result;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, so all state
            // changes afterwards go through _dispatch.
            result = await Service.DownloadAsync(manifest, _updateCts.Token, progress).ConfigureAwait(false);
        }
        catch
        {
            // Any exception becomes a failed result with an empty SafeCode, which logs "failed"
            // and shows the generic download message.
            result = new PackageDownloadResult(false, "could not download the update package", "", false, "");
        }

        _dispatch(() =>
        {
            _updateDownloadInFlight = false;
            // Cancellation is read before the token source is disposed. A verified result still
            // wins over a late cancel.
            bool cancelled = _updateCts?.IsCancellationRequested == true;
            _updateCts?.Dispose();
            _updateCts = null;
            _uiLog.Log("update_download_result", result.SafeCode.Length > 0 ? result.SafeCode : (result.Ok ? "ok" : "failed"));
            // Both Ok and HashVerified are required. Ok without a verified hash falls to the
            // failure branch unless it was cancelled.
            if (result.Ok && result.HashVerified)
            {
                SetUpdatePhase(UpdateState.ReadyToInstall);
                UpdateReadyVersion = "v" + manifest.Version;
                UpdateReadyFilename = System.IO.Path.GetFileName(result.PackagePath);
                UpdateReadySize = manifest.PackageSize > 0 ? Formatting.Bytes(manifest.PackageSize) : "";
                // The lowercased hash is what InstallStagedUpdateAsync later passes to
                // Installer.Launch.
                UpdateReadySha256 = manifest.Sha256.ToLowerInvariant();
                UpdateReadyPath = result.PackagePath;
                SetUpdateStatus(t => t.UpdReady);
            }
            else if (cancelled)
            {
                // A cancelled download returns to the offer, and _pendingManifest is still set, so
                // it can be started again.
                SetUpdatePhase(UpdateState.UpdateAvailable);
                SetUpdateStatus(t => t.UpdCancelled);
            }
            else
            {
                // The flag is set before the phase change so the header refresh picks the
                // download-failed title.
                _updateFailureIsDownload = true;
                SetUpdatePhase(UpdateState.Failed);
                var failCode = result.SafeCode;
                SetUpdateStatus(t => failCode switch
                {
                    "not_found" => t.UpdDownloadNotFoundMsg,
                    "hash_mismatch" or "size_mismatch" or "too_large" => t.UpdDownloadCorruptMsg,
                    _ => t.UpdDownloadFailedMsg,
                });
                Raise(nameof(UpdateHeaderText)); // failure strings key off the flag
            }
            RaiseUpdateCommandState();
        });
    }

    /// <summary>
    /// Used by the up-to-date message in ApplyCheckResult.
    /// </summary>
    private static string AppVersionForDisplay => AppVersion.DisplayPlain;
}
