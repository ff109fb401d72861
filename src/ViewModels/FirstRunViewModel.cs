using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>The first-run wizard's state: a four-step walkthrough resolved for the active language,
/// plus the browser-store links and the connection verification.</summary>
public sealed class FirstRunViewModel : ViewModelBase
{
    public ObservableCollection<FirstRunStep> Steps { get; } = new();
    public ObservableCollection<VerifyRow> VerifyRows { get; } = new();
    public DetectedBrowsers Browsers { get; }

    public event Action? CloseRequested;

    private int _step = 1;

    // ----------------------------------------------------------------- verification

    private readonly Func<Task<RegistrationInspection>> _inspect;
    private readonly Func<Task<bool>> _hostPing;
    private readonly Func<Task<bool>> _daemonPing;
    private readonly Func<Task<bool>> _repair;
    private readonly Action _markCompleted;
    private readonly Action<Action> _dispatch;

    // -------------------------------------------------------------------------
    // Language
    //
    // The step text follows the active language and is rebuilt when it changes.
    // -------------------------------------------------------------------------

    private readonly IUiLogService _log;
    private readonly IBrowserLauncher _launcher;
    private readonly IBrowserIconProvider _icons;
    private UiLang _lang;
    private RelayCommand? _toggleLang;

    public FirstRunViewModel(
        DetectedBrowsers browsers,
        Func<Task<RegistrationInspection>>? inspect = null,
        Func<Task<bool>>?                    hostPing = null,
        Func<Task<bool>>?                    daemonPing = null,
        Func<Task<bool>>?                    repair = null,
        Action?                               markCompleted = null,
        Action<Action>?                      dispatch = null,
        bool isPersian = true,
        UiLang? lang = null,
        IUiLogService? log = null,
        IBrowserLauncher? launcher = null,
        IBrowserIconProvider? icons = null)
    {
        _log = log ?? new NullUiLogService();
        _launcher = launcher ?? new BrowserLauncher();
        // Icons come from the Windows provider only on Windows; elsewhere the null provider is
        // used, so the icon properties depend on the platform.
        _icons = icons ?? (OperatingSystem.IsWindows() ? new BrowserIcons() : new NullBrowserIconProvider());
        Browsers = browsers;
        // With no inspector supplied, verification reports RepairNeeded and both pings report
        // false, so the wizard never shows Connected without a real check.
        _inspect = inspect ?? (() => Task.FromResult(RegistrationInspection.RepairNeeded));
        _hostPing = hostPing ?? (() => Task.FromResult(false));
        _daemonPing = daemonPing ?? (() => Task.FromResult(false));
        _repair = repair ?? (() => Task.FromResult(false));
        _markCompleted = markCompleted ?? (() => { });
        // Without a dispatcher, UI updates run inline on whatever thread finished the awaited
        // work.
        _dispatch = dispatch ?? (a => a());
        // An explicit lang wins over isPersian; isPersian only picks between Fa and En.
        _lang = lang ?? (isPersian ? UiLang.Fa : UiLang.En);
        RebuildSteps();
        RebuildVerifyRows();
        // Teardown is `Detach()`.
        UiCulture.LanguageChanged += OnAppLanguageChanged;
        _log.Log("wizard_opened", $"browsers chrome={browsers.Chrome} edge={browsers.Edge} firefox={browsers.Firefox}");
    }

    private void OnAppLanguageChanged()
    {
        // The app event may fire off the UI thread, so the switch is marshalled through the
        // dispatcher.
        _dispatch(() => ApplyLanguage(UiCulture.Lang));
    }

    /// <summary>Unhooks the language handler, so a closed window this ViewModel belonged to is not
    /// kept alive by a handler registered on the app's own language event.</summary>
    public void Detach()
    {
        UiCulture.LanguageChanged -= OnAppLanguageChanged;
    }

    public UiLang Lang => _lang;
    public bool IsPersian => _lang == UiLang.Fa;

    public bool IsRtlUi => UiLanguages.Info(_lang).IsRtl;

    public UiStrings T => UiStrings.For(_lang);

    public string AppName => T.AppName;
    public string AppVersionDisplay => AppVersion.Display;

    public FlowDirection FlowDirection => IsRtlUi ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>The menu label of the active language.</summary>
    public string LangLabel => UiLanguages.Info(_lang).MenuLabel;

    public RelayCommand ToggleLangCommand => _toggleLang ??= new RelayCommand(_ =>
        ApplyLanguage(UiLanguages.Next(_lang).Lang));

    private void ApplyLanguage(UiLang target)
    {
        // Ignoring a repeat of the current language avoids a full property refresh and rebuilding
        // both lists.
        if (_lang == target) return;
        _lang = target;
        // An empty property name tells bindings that every property changed, which covers all the
        // T-derived labels, FlowDirection and LangLabel at once.
        Raise(string.Empty);
        RebuildSteps();
        RebuildVerifyRows();
    }

    // -------------------------------------------------------------------------
    // Steps
    // -------------------------------------------------------------------------

    public int Step
    {
        get => _step;
        private set
        {
            // The dependent flags and the step list are refreshed only when the value actually
            // changes.
            if (Set(ref _step, value))
            {
                Raise(nameof(IsWelcomeStep));
                Raise(nameof(IsExtensionStep));
                Raise(nameof(IsVerifyStep));
                Raise(nameof(IsFinishStep));
                Raise(nameof(ShowBack));
                Raise(nameof(ShowSkip));
                Raise(nameof(NextLabel));
                Raise(nameof(NextBg));
                RebuildSteps();
            }
        }
    }

    public bool IsWelcomeStep => Step == 1;
    public bool IsExtensionStep => Step == 2;
    public bool IsVerifyStep => Step == 3;
    public bool IsFinishStep => Step == 4;

    /// <summary>
    /// Back is hidden on the first step and on the finish step; Skip is hidden only on the finish
    /// step.
    /// </summary>
    public bool ShowBack => Step is > 1 and < 4;
    public bool ShowSkip => Step < 4;

    public string NextLabel => Step == 4 ? T.FrDone : T.FrNext;
    public IBrush NextBg => Step == 4 ? Green : Accent;

    /// <summary>
    /// Each of the four entries is marked done, current or pending against Step; for example at
    /// Step 3 entries 1 and 2 are done, 3 is current and 4 is pending.
    /// </summary>
    private void RebuildSteps()
    {
        // Step numbers are rendered in the active language's digits.
        Steps.Clear();
        var labels = new[] { T.FrStepWelcome, T.FrStepExtension, T.FrStepVerify, T.FrStepFinish };
        for (var i = 0; i < labels.Length; i++)
        {
            // Steps are 1-based while the label array is 0-based.
            var n = i + 1;
            var current = Step == n;
            var done = Step > n;
            Steps.Add(new FirstRunStep(
                PersianDigits.Localize(n.ToString(CultureInfo.InvariantCulture), UiLanguages.Info(_lang).UsesPersianDigits),
                labels[i],
                IsDone: done,
                IsNotDone: !done,
                RowBg: current ? RowCurrentBg : Transparent,
                LabelFg: current ? AccentText : done ? Muted : Faint,
                CircleBg: done ? Green : current ? Accent : Transparent,
                CircleFg: done || current ? Brushes.White : Faint,
                CircleBorder: done ? Green : current ? Accent : PendingRing));
        }
    }

    private RelayCommand? _next, _back, _skip;

    public RelayCommand NextCommand => _next ??= new RelayCommand(_ =>
    {
        // On the last step Next finishes the wizard instead of advancing, so Step never exceeds 4.
        if (Step < 4) { Step++; _log.Log("wizard_next", $"step={Step}"); }
        else { _log.Log("wizard_finished", null); Complete(); }
    });

    public RelayCommand BackCommand => _back ??= new RelayCommand(_ =>
    {
        // Back at step 1 does nothing and is not logged.
        if (Step > 1) { Step--; _log.Log("wizard_back", $"step={Step}"); }
    });

    public RelayCommand SkipCommand => _skip ??= new RelayCommand(_ => { _log.Log("wizard_skipped", $"step={Step}"); Complete(); });

    private void Complete()
    {
        // The choice is made permanent BEFORE the window closes, so the wizard does not come back
        // on the next launch once the user has finished or skipped it.
        _markCompleted();
        CloseRequested?.Invoke();
    }

    // -------------------------------------------------------------------------
    // Browser stores
    // -------------------------------------------------------------------------

    private RelayCommand? _openChrome, _openEdge, _openFirefox;

    /// <summary>Per-browser store icons.</summary>
    public IImage? ChromeIcon => _icons.For(TargetBrowser.Chrome);
    public IImage? EdgeIcon => _icons.For(TargetBrowser.Edge);
    public IImage? FirefoxIcon => _icons.For(TargetBrowser.Firefox);

    public bool ChromeDetected => Browsers.Chrome;
    public bool EdgeDetected => Browsers.Edge;
    public bool FirefoxDetected => Browsers.Firefox;
    public bool NoBrowserDetected => !Browsers.Any;

    public RelayCommand OpenChromeStoreCommand => _openChrome ??= new RelayCommand(
        _ => OpenStore(BrowserStoreLinks.Chrome, TargetBrowser.Chrome, "chrome"));
    public RelayCommand OpenEdgeStoreCommand => _openEdge ??= new RelayCommand(
        _ => OpenStore(BrowserStoreLinks.Chrome, TargetBrowser.Edge, "edge"));
    public RelayCommand OpenFirefoxStoreCommand => _openFirefox ??= new RelayCommand(
        _ => OpenStore(BrowserStoreLinks.Firefox, TargetBrowser.Firefox, "firefox"));

    private void OpenStore(string url, TargetBrowser browser, string label)
    {
        // A URL that is not configured does nothing, as in Settings.
        if (!BrowserStoreLinks.IsConfigured(url)) return;
        // The launcher reports which browser actually opened, so a fallback to the default is logged.
        var opened = _launcher.Open(url, browser);
        // A label such as "edge fell_back_to_default" is logged when the launcher opened a browser
        // other than the one requested.
        _log.Log("wizard_store_opened", opened == browser ? label : $"{label} fell_back_to_default");
    }

    // -------------------------------------------------------------------------
    // Verification — on the user's own machine
    //
    // Runs a round trip. Never guesses, because a connected browser extension and a healthy daemon
    // are exactly the two claims that must not be asserted without evidence.
    // -------------------------------------------------------------------------

    private bool _verifyRunning;
    public bool VerifyRunning
    {
        get => _verifyRunning;
        private set
        {
            // Both commands' can-execute reads this flag, so they are re-queried whenever a run
            // starts or ends.
            if (Set(ref _verifyRunning, value))
            {
                VerifyCommand.RaiseCanExecuteChanged();
                RepairCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private bool _verifyRan;
    public bool VerifyRan
    {
        get => _verifyRan;
        private set => Set(ref _verifyRan, value);
    }

    private RegistrationInspection? _registration;
    private bool? _hostOk;
    private bool? _daemonOk;

    /// <summary>The hero figure. Names the actual condition; empty until a check has run.</summary>
    public string VerdictText => _registration switch
    {
        null => "",
        RegistrationInspection.Connected when _hostOk == true && _daemonOk == true => T.FrConnected,
        RegistrationInspection.PolicyBlocked => T.FrPolicyBlocked,
        RegistrationInspection.PermissionMissing => string.Format(T.StBrowserSnapPermissionFmt,
            LinuxSnap.Detect(Environment.GetEnvironmentVariable)?.ConnectBrowserPlugCommand ?? "sudo snap connect persian-download-manager:browser-native-messaging"),
        _ => T.FrRepairNeeded,
    };

    public IBrush VerdictBrush => _registration switch
    {
        null => Transparent,
        RegistrationInspection.Connected when _hostOk == true && _daemonOk == true => GreenText,
        RegistrationInspection.PolicyBlocked => Muted,
        _ => Amber,
    };

    /// <summary>
    /// Must agree with the Connected arms of VerdictText and VerdictBrush.
    /// </summary>
    public bool IsConnected => _registration == RegistrationInspection.Connected && _hostOk == true && _daemonOk == true;

    /// <summary>Repair is offered when verification FAILED, not after every check.
    ///
    /// <para>Policy-blocked is REPORTED, not repaired, because the policy belongs to the
    /// organisation.</para></summary>
    public bool ShowRepair => VerifyRan && !IsConnected && _registration != RegistrationInspection.PolicyBlocked;

    /// <summary>
    /// Rows are rebuilt rather than updated so their labels follow the active language too.
    /// </summary>
    private void RebuildVerifyRows()
    {
        VerifyRows.Clear();
        VerifyRows.Add(Row(T.FrVerifyRegistration, _registration switch
        {
            null => null,
            RegistrationInspection.Connected => "ok",
            RegistrationInspection.PolicyBlocked => "blocked",
            _ => "fail",
        }));
        VerifyRows.Add(Row(T.FrVerifyHost, _hostOk is null ? null : (_hostOk == true ? "ok" : "fail")));
        VerifyRows.Add(Row(T.FrVerifyDaemon, _daemonOk is null ? null : (_daemonOk == true ? "ok" : "fail")));
        Raise(nameof(VerdictText));
        Raise(nameof(VerdictBrush));
        Raise(nameof(IsConnected));
        Raise(nameof(ShowRepair));
    }

    /// <summary>A row's glyph and colour for its state; an unchecked row shows an ellipsis.</summary>
    private static VerifyRow Row(string label, string? state) => state switch
    {
        "ok"      => new VerifyRow(label, "✓",     GreenText),
        "fail"    => new VerifyRow(label, "✗",     Amber),
        "blocked" => new VerifyRow(label, "–",     Muted),
        _         => new VerifyRow(label, "…",     Faint),
    };

    private RelayCommand? _verify;
    public RelayCommand VerifyCommand => _verify ??= new RelayCommand(
        _ => _ = VerifyAsync(),
        _ => !VerifyRunning);

    private async Task VerifyAsync()
    {
        VerifyRunning = true;
        // Results are cleared first so the rows show the unchecked ellipsis while the check runs.
        _registration = null; _hostOk = null; _daemonOk = null;
        _dispatch(RebuildVerifyRows);
        _log.Log("wizard_verify_started", null);
        try
        {
            // The three checks run one after another, and any exception makes all three count as
            // failed.
            var reg = await _inspect().ConfigureAwait(false);
            var host = await _hostPing().ConfigureAwait(false);
            var daemon = await _daemonPing().ConfigureAwait(false);
            _log.Log("wizard_verify_result", $"registration={reg} host={host} daemon={daemon}");
            // Results are applied through the dispatcher because ConfigureAwait(false) may resume
            // off the UI thread.
            _dispatch(() =>
            {
                _registration = reg;
                _hostOk = host;
                _daemonOk = daemon;
                VerifyRan = true;
                RebuildVerifyRows();
            });
        }
        catch (Exception ex)
        {
            _log.Log("wizard_verify_failed", ex.GetType().Name);
            _dispatch(() =>
            {
                // A thrown check is shown as a failure on every row rather than leaving rows
                // unchecked.
                _registration = RegistrationInspection.RepairNeeded;
                _hostOk = false;
                _daemonOk = false;
                VerifyRan = true;
                RebuildVerifyRows();
            });
        }
        finally
        {
            // The setter re-queries both commands.
            _dispatch(() => VerifyRunning = false);
        }
    }

    private RelayCommand? _repairCmd;
    public RelayCommand RepairCommand => _repairCmd ??= new RelayCommand(
        _ => _ = RepairAsync(),
        _ => !VerifyRunning);

    private async Task RepairAsync()
    {
        // Set directly; RepairCommand is invoked from the UI thread, so this runs before the first
        // await.
        VerifyRunning = true;
        _log.Log("wizard_repair_started", null);
        try
        {
            var ok = await _repair().ConfigureAwait(false);
            _log.Log("wizard_repair_result", ok ? "succeeded" : "failed");
        }
        catch (Exception ex)
        {
            // Verification is still run so the screen never shows the stale state of
            // what the user just tried to fix.
            _log.Log("wizard_repair_threw", ex.GetType().Name);
        }
        finally
        {
            // Cleared before the follow-up verification, which sets it again; the repair result
            // itself is only logged, and the screen reflects the re-check.
            _dispatch(() => VerifyRunning = false);
        }
        // Runs whether repair succeeded, failed or threw, so the screen always shows fresh
        // results. Started through the dispatcher, after the reset above, because the repair's
        // await may have resumed off the UI thread.
        _dispatch(() => _ = VerifyAsync());
    }

    // -------------------------------------------------------------------------
    // Appearance
    // -------------------------------------------------------------------------

    private static readonly IBrush Accent = B("#3b6ef5");
    private static readonly IBrush AccentText = B("#5b86f7");
    private static readonly IBrush Green = B("#1fae63");
    private static readonly IBrush GreenText = B("#34d27e");
    private static readonly IBrush Text = B("#eaeefb");
    private static readonly IBrush Muted = B("#a4adc6");
    private static readonly IBrush Faint = B("#646e85");
    private static readonly IBrush Amber = B("#e8a33d");
    private static readonly IBrush Transparent = Brushes.Transparent;
    /// <summary>
    /// Eight-digit hex is ARGB, so this is the accent text colour at low alpha.
    /// </summary>
    private static readonly IBrush RowCurrentBg = B("#1A5b86f7");
    private static readonly IBrush PendingRing = B("#24FFFFFF");

    /// <summary>
    /// Immutable brushes can be shared as statics across all instances.
    /// </summary>
    private static IBrush B(string hex) => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
        Color.Parse(hex));
}
