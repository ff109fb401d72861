/*
 * Backs the main window's folder lists, browser-integration panel, onboarding state, column-width
 * saving and scheduled tasks. Most actions follow one pattern: return early with canned data or a
 * demo note in demo mode, otherwise call the daemon client or a browser service, then apply
 * results through _dispatch. Status messages are stored as functions of UiStrings and evaluated
 * against the current T when read, so text built from the string table follows a language change.
 * CheckBrowserIntegrationAsync stores the last report in _lastBrowserReport, which
 * BuildBrowserDiagnostics later reads; before any completed check the diagnostics hold only a
 * header, the extension id and a not-checked line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Fills MoveFolders for the move dialog and preselects its first entry. In demo mode it adds
    /// two fixed folders directly. Otherwise it replaces the list with the daemon's allowed
    /// folders. A daemon error or an unavailable daemon leaves the list and selection as they were.
    /// </summary>
    private async Task LoadMoveFoldersAsync()
    {
        if (IsDemoMode)
        {
            MoveFolders.Add(new AllowedFolderDto("default", "Downloads (default)"));
            MoveFolders.Add(new AllowedFolderDto("documents", "Documents"));
            SelectedMoveFolder = MoveFolders[0];
            return;
        }
        try
        {
            // After ConfigureAwait(false) the continuation may run on a pool thread, so the
            // collection and selection changes below are handed to _dispatch instead of being made
            // here.
            IReadOnlyList<AllowedFolderDto> folders = await _client.ListAllowedFoldersAsync().ConfigureAwait(false);
            _dispatch(() =>
            {
                MoveFolders.Clear();
                foreach (AllowedFolderDto folder in folders)
                {
                    MoveFolders.Add(folder);
                }
                // An empty list from the daemon leaves nothing selected, and ConfirmMoveAsync then
                // returns without acting.
                SelectedMoveFolder = MoveFolders.Count > 0 ? MoveFolders[0] : null;
            });
        }
        catch (DaemonUnavailableException)
        {
        }
        catch (DaemonErrorException)
        {
        }
    }

    private async Task ConfirmMoveAsync()
    {
        // Read once into a local, so the bulk and single-row moves use this folder even if the
        // selection changes while they run.
        AllowedFolderDto? folder = SelectedMoveFolder;
        if (folder is null)
        {
            return;
        }
        if (MoveIsBulk)
        {
            // Only rows whose Status is exactly "completed" get the move call, each with the
            // folder id captured above.
            await BulkAsync(
                r => r.Status == "completed",
                r => _client.MoveDownloadFileAsync(r.Id, folder.Id),
                false,
                true,
                t => t.BulkMoveSummaryFmt).ConfigureAwait(false);
            return;
        }
        // A single move needs a MoveTarget row; with none set, the method returns without calling
        // the daemon.
        DownloadItemViewModel? row = MoveTarget;
        if (row is null)
        {
            return;
        }
        await GuardAsync(() => _client.MoveDownloadFileAsync(row.Id, folder.Id)).ConfigureAwait(false);
        _dispatch(() =>
        {
            // The modal closes only when HasActionError is false after the guarded call. On error
            // it stays open and no notification is shown.
            if (!HasActionError)
            {
                ActiveModal = null;
                if (!IsDemoMode)
                {
                    _notifications.ShowInfo(T.NtMovedTitle, row.Filename);
                }
            }
        });
    }

    public ObservableCollection<AllowedFolderDto> SettingsFolders { get; }

    /// <summary>
    /// Evaluated on every read, so a message set from the string table is rebuilt in the current
    /// language. Daemon messages are stored as lambdas that ignore the argument, so they stay
    /// verbatim.
    /// </summary>
    public string? FolderActionMsg => _folderActionMsgText?.Invoke(T);

    /// <summary>
    /// Both notifications are raised because HasFolderActionMsg is derived from FolderActionMsg.
    /// Passing null clears the message.
    /// </summary>
    private void SetFolderActionMsg(Func<UiStrings, string>? text)
    {
        _folderActionMsgText = text;
        Raise(nameof(FolderActionMsg));
        Raise(nameof(HasFolderActionMsg));
    }

    public bool HasFolderActionMsg => !string.IsNullOrEmpty(FolderActionMsg);

    /// <summary>Folders the user added themselves carry a <c>user:</c> id prefix and may be removed.</summary>
    public static bool IsUserFolder(AllowedFolderDto folder) =>
        folder.Id.StartsWith("user:", StringComparison.Ordinal);

    /// <summary>
    /// Reloads the settings folder list. The demo data includes a "user:" entry, so the remove
    /// action has something to act on. Daemon failures leave the previous list in place.
    /// </summary>
    private async Task LoadSettingsFoldersAsync()
    {
        if (IsDemoMode)
        {
            _dispatch(() =>
            {
                SettingsFolders.Clear();
                SettingsFolders.Add(new AllowedFolderDto("default", "Downloads (default)"));
                SettingsFolders.Add(new AllowedFolderDto("documents", "Documents"));
                SettingsFolders.Add(new AllowedFolderDto("user:1", "Projects"));
            });
            return;
        }
        try
        {
            IReadOnlyList<AllowedFolderDto> folders = await _client.ListAllowedFoldersAsync().ConfigureAwait(false);
            _dispatch(() =>
            {
                SettingsFolders.Clear();
                foreach (AllowedFolderDto folder in folders)
                {
                    SettingsFolders.Add(folder);
                }
            });
        }
        catch (DaemonUnavailableException)
        {
        }
        catch (DaemonErrorException)
        {
        }
    }

    /// <summary>
    /// Clears any old message first. A missing picker, or a blank path such as a cancelled pick,
    /// ends quietly. The list is reloaded only when the add succeeds. A daemon failure skips the
    /// reload and shows the exception message instead.
    /// </summary>
    private async Task AddFolderAsync()
    {
        SetFolderActionMsg(null);
        if (IsDemoMode)
        {
            SetFolderActionMsg(t => t.DemoActionNote);
            return;
        }
        if (_folderPicker is null)
        {
            return;
        }
        string? path = await _folderPicker.PickFolderAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            await _client.AddAllowedFolderAsync(path).ConfigureAwait(false);
            await LoadSettingsFoldersAsync().ConfigureAwait(false);
        }
        catch (DaemonErrorException e)
        {
            _dispatch(() => SetFolderActionMsg(_ => e.Message));
        }
        catch (DaemonUnavailableException e)
        {
            _dispatch(() => SetFolderActionMsg(_ => e.Message));
        }
    }

    /// <summary>
    /// Ignores any parameter that is not an AllowedFolderDto with a "user:" id, before touching the
    /// message. Built-in folders such as "default" therefore can't be removed from here. The list
    /// is reloaded even when the removal failed, because GuardFolderAsync absorbs daemon errors.
    /// </summary>
    private async Task RemoveFolderAsync(object? parameter)
    {
        if (parameter is not AllowedFolderDto folder || !IsUserFolder(folder))
        {
            return;
        }
        SetFolderActionMsg(null);
        if (IsDemoMode)
        {
            SetFolderActionMsg(t => t.DemoActionNote);
            return;
        }
        await GuardFolderAsync(() => _client.RemoveAllowedFolderAsync(folder.Id)).ConfigureAwait(false);
        await LoadSettingsFoldersAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the two daemon exception types into a folder action message. Any other exception is
    /// not caught here and reaches the caller.
    /// </summary>
    private async Task GuardFolderAsync(Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (DaemonErrorException e)
        {
            _dispatch(() => SetFolderActionMsg(_ => e.Message));
        }
        catch (DaemonUnavailableException e)
        {
            _dispatch(() => SetFolderActionMsg(_ => e.Message));
        }
    }

    public ObservableCollection<BrowserRegistrationStatus> BrowserRows { get; }

    public string BrowserExtensionId
    {
        get => _browserExtensionId;
        set => Set(ref _browserExtensionId, value, nameof(BrowserExtensionId));
    }

    public bool BrowserChecking
    {
        get => _browserChecking;
        private set => Set(ref _browserChecking, value, nameof(BrowserChecking));
    }

    /// <summary>
    /// Dependent notifications fire only when Set reports an actual change, so assigning the same
    /// value twice raises nothing extra.
    /// </summary>
    public bool BrowserHealthy
    {
        get => _browserHealthy;
        private set
        {
            if (Set(ref _browserHealthy, value, nameof(BrowserHealthy)))
            {
                Raise(nameof(BrowserUnhealthy));
                Raise(nameof(BrowserNotConnectedVisible));
                Raise(nameof(BrowserPulseAnimating));
            }
        }
    }

    public bool BrowserUnhealthy => !_browserHealthy;

    /// <summary>
    /// True only while the integration is healthy and the settings view shows its browser category.
    /// </summary>
    public bool BrowserPulseAnimating => _browserHealthy && IsSettingsVisible && IsSettingsCatBrowser;

    public string BrowserStatusLabel
    {
        // A null backing field means no status has been set yet, and the label falls back to the
        // unknown text in the current language.
        get => _browserStatusLabel ?? T.BiLblUnknown;
        private set => Set(ref _browserStatusLabel, value, nameof(BrowserStatusLabel));
    }

    public string BrowserSummary
    {
        get => _browserSummary ?? T.BiUnknown;
        private set => Set(ref _browserSummary, value, nameof(BrowserSummary));
    }

    /// <summary>
    /// A null inspection changes nothing. PermissionMissing takes the snap path. Every other value
    /// except Connected is shown as needing repair; for example, any non-Connected result sets
    /// BrowserHealthy to false and uses the repair label and summary.
    /// </summary>
    public void ApplyStartupIntegrationInspection(RegistrationInspection? inspection)
    {
        if (inspection is null)
        {
            return;
        }
        if (inspection == RegistrationInspection.PermissionMissing)
        {
            ApplySnapPermissionMissing();
            _uiLog.Log($"browser_integration_startup_inspection={inspection}");
            return;
        }
        // The snap flag is cleared first so BrowserNotConnectedVisible can become true when the
        // result is not Connected.
        BrowserSnapPermissionMissing = false;
        BrowserHealthy = inspection == RegistrationInspection.Connected;
        BrowserStatusLabel = inspection == RegistrationInspection.Connected
            ? T.StBrowserStartupConnected
            : T.StBrowserStartupRepairNeeded;
        BrowserSummary = inspection == RegistrationInspection.Connected
            ? T.StBrowserStartupConnectedSummary
            : T.StBrowserStartupRepairSummary;
        _uiLog.Log($"browser_integration_startup_inspection={inspection}");
    }

    public bool ShouldShowFirstRun => !_uiSettings.FirstRunCompleted;

    public ColumnLayoutViewModel Columns { get; }

    /// <summary>
    /// Columns.ApplyTo returns an updated settings record. It replaces _uiSettings before saving,
    /// so later saves such as MarkFirstRunCompleted keep the widths.
    /// </summary>
    private void PersistColumnWidths()
    {
        _uiSettings = Columns.ApplyTo(_uiSettings);
        _uiSettingsStore.Save(_uiSettings);
    }

    /// <summary>
    /// Safe to call repeatedly: once the flag is set it neither saves again nor raises. The with
    /// expression builds a new settings record instead of mutating the old one.
    /// </summary>
    public void MarkFirstRunCompleted()
    {
        if (_uiSettings.FirstRunCompleted)
        {
            return;
        }
        _uiSettings = _uiSettings with { FirstRunCompleted = true };
        _uiSettingsStore.Save(_uiSettings);
        Raise(nameof(ShouldShowFirstRun));
    }

    public event Action? FirstRunWizardRequested;

    /// <summary>
    /// Created on first access and cached. The wizard opens only if a handler is subscribed to
    /// FirstRunWizardRequested.
    /// </summary>
    public RelayCommand RunSetupWizardCommand =>
        _runSetupWizardCommand ??= new RelayCommand(_ => FirstRunWizardRequested?.Invoke());

    public bool ShowOnboardingBanner => ShouldShowFirstRun && !IsDemoMode;

    public RelayCommand OnboardingSetupCommand =>
        _onboardingSetupCommand ??= new RelayCommand(_ =>
        {
            _uiLog.Log("onboarding_banner_setup_clicked");
            FirstRunWizardRequested?.Invoke();
        });

    /// <summary>
    /// MarkFirstRunCompleted raises only ShouldShowFirstRun, so ShowOnboardingBanner is raised here
    /// to hide the banner.
    /// </summary>
    public RelayCommand OnboardingDismissCommand =>
        _onboardingDismissCommand ??= new RelayCommand(_ =>
        {
            _uiLog.Log("onboarding_banner_dismissed");
            MarkFirstRunCompleted();
            Raise(nameof(ShowOnboardingBanner));
        });

    /// <summary>
    /// Only raises the change notification; it alters no state.
    /// </summary>
    public void RefreshOnboardingBanner()
    {
        Raise(nameof(ShowOnboardingBanner));
    }

    public string? BrowserActionMsg => _browserActionMsgText?.Invoke(T);

    private void SetBrowserActionMsg(Func<UiStrings, string>? text)
    {
        _browserActionMsgText = text;
        Raise(nameof(BrowserActionMsg));
        Raise(nameof(HasBrowserActionMsg));
    }

    public bool HasBrowserActionMsg => !string.IsNullOrEmpty(BrowserActionMsg);

    public bool CanRegisterUser
    {
        get => _canRegisterUser;
        private set => Set(ref _canRegisterUser, value, nameof(CanRegisterUser));
    }

    public bool RequiresAdminFix
    {
        get => _requiresAdminFix;
        private set => Set(ref _requiresAdminFix, value, nameof(RequiresAdminFix));
    }

    public event Action<string>? ClipboardRequested;

    /// <summary>
    /// The order matters. It clears the message, handles demo mode, then checks the snap plug, and
    /// only then runs the real check. Any exception from the checker leaves the rows and the last
    /// report untouched and shows the check-failed texts.
    /// </summary>
    private async Task CheckBrowserIntegrationAsync()
    {
        SetBrowserActionMsg(null);
        if (IsDemoMode)
        {
            BrowserStatusLabel = T.BiLblDemo;
            BrowserSummary = T.DemoActionNote;
            return;
        }
        // Compares a bool? with false, so null (plug state unknown) continues to the normal check
        // and only an explicit false takes the permission-missing path.
        if (SnapBrowserPlugConnected() == false)
        {
            ApplySnapPermissionMissing();
            _uiLog.Log("browser_integration_check_snap_permission_missing");
            return;
        }
        BrowserChecking = true;
        _uiLog.Log("browser_integration_check_started");
        try
        {
            BrowserIntegrationReport report = await _browserChecker
                .CheckAsync(new BrowserIntegrationSignals())
                .ConfigureAwait(false);
            _dispatch(() => ApplyReport(report));
        }
        catch (Exception)
        {
            _dispatch(() =>
            {
                BrowserStatusLabel = T.BiLblCheckFailed;
                BrowserSummary = T.BiCheckFailedSummary;
            });
        }
        finally
        {
            // Runs after success or failure, so BrowserChecking always returns to false once the
            // check ends.
            _dispatch(() => BrowserChecking = false);
        }
    }

    /// <summary>
    /// Runs synchronously. A PermissionMissing outcome switches to the snap state and shows the
    /// connect command. Otherwise it builds a message from the overall outcome plus one line per
    /// browser from RepairPerBrowser.
    /// </summary>
    private void RepairBrowserIntegration()
    {
        SetBrowserActionMsg(null);
        if (IsDemoMode)
        {
            SetBrowserActionMsg(t => t.DemoActionNote);
            return;
        }
        if (!IsBrowserIntegrationAvailable)
        {
            SetBrowserActionMsg(t => t.StBrowserRepairUnavailable);
            return;
        }
        _uiLog.Log("browser_integration_repair_started");
        RepairReport report = NativeHostRepairService.Repair(UpdateDistribution, AppContext.BaseDirectory);
        _uiLog.Log($"browser_integration_repair_result={report.Outcome}");
        _uiLog.Log($"browser_integration_repair_detail={report.Detail}");
        if (report.Outcome == RepairOutcome.PermissionMissing)
        {
            ApplySnapPermissionMissing();
            string cmd = SnapConnectCommand();
            // The command is computed once here, so the message keeps this value even if the
            // message is re-evaluated for another language.
            SetBrowserActionMsg(t => string.Format(t.StBrowserSnapPermissionFmt, cmd));
            return;
        }
        List<(string Browser, BrowserRepairState State)> perBrowser = NativeHostRepairService
            .RepairPerBrowser(UpdateDistribution, AppContext.BaseDirectory)
            .Select(b => (b.Browser, b.State))
            .ToList();
        bool repairOk = report.Outcome == RepairOutcome.Succeeded;
        // Example: a succeeded outcome with browsers X (Ready) and Y (Repaired) gives the ok text,
        // then "X: " plus the ready text, then "Y: " plus the repaired text, each on its own line.
        SetBrowserActionMsg(t =>
            (repairOk ? t.StBrowserRepairOk : t.StBrowserRepairFail) + "\n" +
            string.Join("\n", perBrowser.Select(b => b.Browser + ": " + BrowserRepairStateLabel(t, b.State))));
        RefreshExtensionPresence();
    }

    /// <summary>
    /// Public and settable so callers can replace the environment probe. By default it reads
    /// environment variables through LinuxSnap, and null means the plug state could not be
    /// determined.
    /// </summary>
    public Func<bool?> SnapBrowserPlugConnected { get; set; } =
        () => LinuxSnap.IsBrowserPlugConnected(Environment.GetEnvironmentVariable);

    /// <summary>
    /// Falls back to an empty string when no snap is detected, so the formatted permission texts
    /// still build.
    /// </summary>
    public Func<string> SnapConnectCommand { get; set; } =
        () => LinuxSnap.Detect(Environment.GetEnvironmentVariable)?.ConnectBrowserPlugCommand
              ?? "";

    /// <summary>
    /// The snap flag is set before BrowserHealthy becomes false, so BrowserNotConnectedVisible
    /// stays false and the snap message replaces the generic not-connected state.
    /// </summary>
    private void ApplySnapPermissionMissing()
    {
        BrowserSnapPermissionMissing = true;
        BrowserHealthy = false;
        BrowserStatusLabel = T.StBrowserSnapPermissionLabel;
        BrowserSummary = string.Format(T.StBrowserSnapPermissionFmt, SnapConnectCommand());
    }

    public bool BrowserSnapPermissionMissing
    {
        get => _browserSnapPermissionMissing;
        private set
        {
            if (Set(ref _browserSnapPermissionMissing, value, nameof(BrowserSnapPermissionMissing)))
            {
                Raise(nameof(BrowserNotConnectedVisible));
                Raise(nameof(BrowserSnapPermissionText));
            }
        }
    }

    /// <summary>
    /// Hidden when the missing snap permission explains the failure, so only one of the two
    /// explanations shows.
    /// </summary>
    public bool BrowserNotConnectedVisible => BrowserUnhealthy && !BrowserSnapPermissionMissing;

    public string BrowserSnapPermissionText =>
        string.Format(T.StBrowserSnapPermissionFmt, SnapConnectCommand());

    /// <summary>
    /// Any state other than Ready or Repaired, including values added later, shows as unavailable.
    /// </summary>
    private static string BrowserRepairStateLabel(UiStrings t, BrowserRepairState state) => state switch
    {
        BrowserRepairState.Ready => t.StBrowserStateReady,
        BrowserRepairState.Repaired => t.StBrowserStateRepaired,
        _ => t.StBrowserStateUnavailable,
    };

    /// <summary>
    /// Health values not listed here fall back to the unknown summary.
    /// </summary>
    private string HealthSummary(BrowserIntegrationHealth health) => health switch
    {
        BrowserIntegrationHealth.Healthy => T.BiHealthy,
        BrowserIntegrationHealth.DaemonIssue => T.BiDaemonIssue,
        BrowserIntegrationHealth.RegistrationMissing => T.BiRegistrationMissing,
        BrowserIntegrationHealth.HkcuBlocked => T.BiHkcuBlocked,
        BrowserIntegrationHealth.Forbidden => T.BiForbidden,
        BrowserIntegrationHealth.HostExited => T.BiHostExited,
        BrowserIntegrationHealth.FramingCommunication => T.BiFraming,
        BrowserIntegrationHealth.ProtocolDaemon => T.BiProtocol,
        _ => T.BiUnknown,
    };

    /// <summary>Turns a per-browser detail code from the integration check into display text.</summary>
    public string BrowserRowDetail(string? code)
    {
        // A null, empty or whitespace code yields an empty detail string.
        if (string.IsNullOrWhiteSpace(code))
        {
            return "";
        }
        const string manifestProblemPrefix = "manifest_problem:";
        // Example: "manifest_problem:bad path" becomes the manifest-problem label, then ": bad
        // path". The suffix after the colon is passed through untranslated.
        if (code.StartsWith(manifestProblemPrefix, StringComparison.Ordinal))
        {
            return T.BiRowManifestProblem + ": " + code[manifestProblemPrefix.Length..];
        }
        // Unrecognised codes are shown as they are.
        return code switch
        {
            "ok" => T.BiRowOk,
            "host_missing" => T.BiRowHostMissing,
            "not_registered" => T.BiRowNotRegistered,
            "windows_only" => T.BiRowWindowsOnly,
            _ => code,
        };
    }

    /// <summary>
    /// Applies a finished check. It keeps the raw report for diagnostics, rebuilds the displayed
    /// rows, and derives the status texts, the fix flags and the log lines from report.Result and
    /// report.Signals.
    /// </summary>
    private void ApplyReport(BrowserIntegrationReport report)
    {
        _lastBrowserReport = report;
        BrowserRows.Clear();
        foreach (BrowserRegistrationStatus row in report.Browsers)
        {
            // Rows are copied with translated detail text. The raw codes remain only in
            // _lastBrowserReport.
            BrowserRows.Add(row with { Detail = BrowserRowDetail(row.Detail) });
        }
        // Fills the extension id only while the field is blank, so an id the user typed is never
        // overwritten by the report.
        if (!string.IsNullOrEmpty(report.ExtensionId) && string.IsNullOrWhiteSpace(BrowserExtensionId))
        {
            BrowserExtensionId = report.ExtensionId;
        }
        BrowserIntegrationResult result = report.Result;
        // A completed check clears any snap-permission state set earlier, so
        // BrowserNotConnectedVisible again follows health alone.
        BrowserSnapPermissionMissing = false;
        _browserFix = result.Fix;
        BrowserHealthy = result.Health == BrowserIntegrationHealth.Healthy;
        BrowserStatusLabel = HealthLabel(result.Health);
        BrowserSummary = HealthSummary(result.Health);
        // CanRegisterUser is true only when the recommended fix is RegisterForUser.
        // RequiresAdminFix follows the report's own flag.
        CanRegisterUser = result.Fix == RecommendedFix.RegisterForUser;
        RequiresAdminFix = result.RequiresAdmin;
        _uiLog.Log("browser_integration_check_completed");
        _uiLog.Log($"browser_integration_diagnosis={result.Health}");
        _uiLog.Log($"browser_hkcu_present={report.Signals.HkcuPresent}");
        _uiLog.Log($"browser_hklm_present={report.Signals.HklmPresent}");
        _uiLog.Log($"browser_manifest_valid={report.Signals.ManifestValid}");
        _uiLog.Log($"browser_self_test={report.Signals.SelfTestPassed}");
        _uiLog.Log($"browser_recommended_fix={result.Fix}");
    }

    private string HealthLabel(BrowserIntegrationHealth health) => health switch
    {
        BrowserIntegrationHealth.Healthy => T.BiLblHealthy,
        BrowserIntegrationHealth.DaemonIssue => T.BiLblDaemonIssue,
        BrowserIntegrationHealth.RegistrationMissing => T.BiLblRegistrationMissing,
        BrowserIntegrationHealth.HkcuBlocked => T.BiLblHkcuBlocked,
        BrowserIntegrationHealth.Forbidden => T.BiLblForbidden,
        BrowserIntegrationHealth.HostExited => T.BiLblHostExited,
        BrowserIntegrationHealth.FramingCommunication => T.BiLblFraming,
        BrowserIntegrationHealth.ProtocolDaemon => T.BiLblProtocol,
        _ => T.BiLblUnknown,
    };

    /// <summary>
    /// Sends the trimmed extension id. Only a successful registration triggers a recheck. A failure
    /// leaves the previous status and shows the registrar's message.
    /// </summary>
    private async Task RegisterForUserAsync()
    {
        SetBrowserActionMsg(null);
        if (IsDemoMode)
        {
            SetBrowserActionMsg(t => t.DemoActionNote);
            return;
        }
        _uiLog.Log("browser_integration_register_user_requested");
        BrowserRegistrationOutcome outcome = await _browserRegistrar
            .RegisterForUserAsync(BrowserExtensionId.Trim())
            .ConfigureAwait(false);
        if (outcome.Success)
        {
            await CheckBrowserIntegrationAsync().ConfigureAwait(false);
        }
        // Shows the registrar's own message without going through the string table, so it does not
        // change with the UI language. It comes after the recheck, which clears the message.
        _dispatch(() => SetBrowserActionMsg(_ => outcome.Message));
    }

    /// <summary>
    /// Unlike the per-user path, no recheck follows here. Only the registrar's message is shown,
    /// and the status stays as last checked.
    /// </summary>
    private async Task FixWithAdminAsync()
    {
        SetBrowserActionMsg(null);
        if (IsDemoMode)
        {
            SetBrowserActionMsg(t => t.DemoActionNote);
            return;
        }
        _uiLog.Log("browser_integration_register_machine_requested");
        BrowserRegistrationOutcome outcome = await _browserRegistrar
            .RegisterMachineWideAsync(BrowserExtensionId.Trim())
            .ConfigureAwait(false);
        _dispatch(() => SetBrowserActionMsg(_ => outcome.Message));
    }

    /// <summary>
    /// The copied message is shown whether or not any handler is subscribed to ClipboardRequested.
    /// </summary>
    private void CopyBrowserDiagnostics()
    {
        string diagnostics = BuildBrowserDiagnostics();
        ClipboardRequested?.Invoke(diagnostics);
        SetBrowserActionMsg(t => t.BiDiagCopied);
        _uiLog.Log("browser_integration_diagnostics_copied");
    }

    /// <summary>
    /// Built from the stored raw report, not from the translated BrowserRows, so the codes and enum
    /// names stay stable across UI languages. A blank extension id is written as "unknown".
    /// </summary>
    public string BuildBrowserDiagnostics()
    {
        BrowserIntegrationReport? report = _lastBrowserReport;
        var sb = new StringBuilder();
        sb.AppendLine("ALVAVAN browser integration diagnostics");
        sb.AppendLine($"extension_id: {(string.IsNullOrWhiteSpace(BrowserExtensionId) ? "unknown" : BrowserExtensionId)}");
        if (report is null)
        {
            sb.AppendLine("status: not checked yet");
            return sb.ToString();
        }
        sb.AppendLine($"diagnosis: {report.Result.Health}");
        sb.AppendLine($"recommended_fix: {report.Result.Fix}");
        sb.AppendLine($"requires_admin: {report.Result.RequiresAdmin}");
        sb.AppendLine($"restart_browser: {report.Result.RestartBrowser}");
        sb.AppendLine($"hkcu_present: {report.Signals.HkcuPresent}");
        sb.AppendLine($"hklm_present: {report.Signals.HklmPresent}");
        sb.AppendLine($"manifest_valid: {report.Signals.ManifestValid}");
        sb.AppendLine($"host_exe_present: {report.Signals.ExeExists}");
        sb.AppendLine($"self_test: {report.Signals.SelfTestPassed}");
        sb.AppendLine($"daemon_connected: {report.Signals.DaemonConnected}");
        foreach (BrowserRegistrationStatus browser in report.Browsers)
        {
            // Browser names are lowercased with the invariant culture, so the output does not
            // depend on the current culture.
            sb.AppendLine($"{browser.Browser.ToLowerInvariant()}: hkcu={browser.HkcuPresent} hklm={browser.HklmPresent} manifest_valid={browser.ManifestValid} exe={browser.ExeExists}");
        }
        return sb.ToString();
    }

    public ObservableCollection<SchedulerTaskItemViewModel> SchedulerTasks { get; }

    /// <summary>
    /// Raised only by SetTasks, since collection changes alone do not notify this property.
    /// </summary>
    public bool HasNoTasks => SchedulerTasks.Count == 0;

    public string ScheduleTimeText
    {
        get => _scheduleTimeText;
        set => Set(ref _scheduleTimeText, value, nameof(ScheduleTimeText));
    }

    public bool ScheduleRepeatDaily
    {
        get => _scheduleRepeatDaily;
        set => Set(ref _scheduleRepeatDaily, value, nameof(ScheduleRepeatDaily));
    }

    /// <summary>
    /// Next local occurrence of <see cref="ScheduleTimeText"/> (02:00 when it is not a valid time of day),
    /// as Unix milliseconds; a time already past today rolls over to tomorrow.
    /// </summary>
    private long NextRunAtUnixMs()
    {
        if (!TimeSpan.TryParse(ScheduleTimeText, out TimeSpan timeOfDay)
            || timeOfDay < TimeSpan.Zero
            || timeOfDay >= TimeSpan.FromDays(1))
        {
            timeOfDay = new TimeSpan(2, 0, 0);
        }
        // Example: at 09:00 with "07:30", today's 07:30 is already past, so the result is tomorrow
        // at 07:30. "1.12:00" parses as a day and a half, which is one day or more, so it falls
        // back to 02:00.
        DateTime now = DateTime.Now;
        DateTime next = now.Date + timeOfDay;
        // Uses <=, so a time equal to the current moment also moves to the next day.
        if (next <= now)
        {
            next = next.AddDays(1);
        }
        // DateTime.Now gives a local DateTime, so the offset comes from the local time zone when
        // converting to Unix milliseconds.
        return new DateTimeOffset(next).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Rebuilds every row wrapper from the DTOs, so rows hold no local state from before.
    /// </summary>
    private void SetTasks(IEnumerable<SchedulerTaskDto> tasks)
    {
        SchedulerTasks.Clear();
        foreach (SchedulerTaskDto task in tasks)
        {
            SchedulerTasks.Add(new SchedulerTaskItemViewModel(task));
        }
        Raise(nameof(HasNoTasks));
    }

    /// <summary>
    /// In demo mode nothing is loaded and the task list is left as it is. Daemon failures also keep
    /// the current list.
    /// </summary>
    private async Task LoadSchedulerTasksAsync()
    {
        if (IsDemoMode)
        {
            return;
        }
        try
        {
            IReadOnlyList<SchedulerTaskDto> tasks = await _client.ListSchedulerTasksAsync().ConfigureAwait(false);
            _dispatch(() => SetTasks(tasks));
        }
        catch (DaemonUnavailableException)
        {
        }
        catch (DaemonErrorException)
        {
        }
    }

    /// <summary>
    /// The run time is computed before the call from ScheduleTimeText. "start_queue" is named
    /// "start queue", and any other action is named "pause active". The list is reloaded
    /// afterwards.
    /// </summary>
    private async Task CreateTaskAsync(string action)
    {
        long runAt = NextRunAtUnixMs();
        string name = action == "start_queue" ? "start queue" : "pause active";
        await GuardAsync(() => _client.CreateSchedulerTaskAsync(name, action, runAt, ScheduleRepeatDaily))
            .ConfigureAwait(false);
        await LoadSchedulerTasksAsync().ConfigureAwait(false);
    }

    private async Task ToggleTaskAsync(object? parameter)
    {
        if (parameter is not SchedulerTaskItemViewModel task)
        {
            return;
        }
        // Sends the opposite of the row's current Enabled value, then reloads so the row shows the
        // daemon's state and not a locally flipped flag.
        await GuardAsync(() => _client.EnableSchedulerTaskAsync(task.Id, !task.Enabled)).ConfigureAwait(false);
        await LoadSchedulerTasksAsync().ConfigureAwait(false);
    }
}
