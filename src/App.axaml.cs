using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI;

/// <summary>
/// Owns every shell-level window, the tray icon and the single-instance guard and channel. All
/// window opening goes through the UI thread.
/// </summary>
public class App : Application
{
    private TrayIcon? _trayIcon;
    private WindowsTrayIcon? _windowsTrayIcon;
    private TrayMenuWindow? _trayMenuWindow;
    private System.ComponentModel.PropertyChangedEventHandler? _trayIconHandler;
    private AddUrlWindow? _addUrlWindow;
    private MainWindowViewModel? _viewModel;
    private SingleInstanceGuard? _instanceGuard;
    private InstanceChannel? _instanceChannel;
    private FirstRunWindow? _firstRunWindow;
    private DispatcherTimer? _updateCheckTimer;
    private CaptureConfirmWindow? _captureWindow;
    private CaptureConfirmViewModel? _captureVm;
    private FilePropertiesWindow? _propsWindow;

    // One progress window per active download, keyed by id.
    private readonly Dictionary<ulong, DownloadProgressWindow> _progressWindows = new();

    // One completion window per finished download, keyed by id.
    private readonly Dictionary<ulong, DownloadCompleteWindow> _completeWindows = new();

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Builds the desktop shell. A second launch only signals the running instance and exits; demo
    /// mode skips the guard, registration, language seeding and updates.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var options = StartupOptions.Parse(desktop.Args);

            // Hand the platform a real file-icon extractor before any view builds an icon.
            RegistrationInspection? startupRegistrationInspection = null;
            if (OperatingSystem.IsWindows())
            {
                FileIcons.Current = new FileIconService(WindowsShellIcon.Extract);

                // Inspect the browser-extension native-host registration once at startup; the result
                // feeds the setup wizard. Never block UI startup on it.
                if (!options.Demo && OperatingSystem.IsWindows())
                {
                    var kind = DistributionDetector.Detect();
                    if (NativeHostSelfHeal.ShouldRun(kind))
                    {
                        try
                        {
                            var config = NativeMessagingConfig.Default;
                            // The test distribution inspects the test registration.
                            var test = kind == DistributionKind.Test;
                            var env = new WindowsNativeHostEnvironment();
                            var hostExe = NativeHostRegistrar.ResolveHostExe(
                                AppContext.BaseDirectory, path => File.Exists(path));
                            startupRegistrationInspection = NativeHostSelfHeal.Inspect(config, hostExe, test, env);
                        }
                        catch
                        {
                            // Never block UI startup on native-host registration inspection.
                        }
                    }
                }
            }

            // Linux counterpart of the inspection above.
            if (!options.Demo && OperatingSystem.IsLinux())
            {
                var kind = DistributionDetector.Detect();
                if (NativeHostSelfHeal.ShouldRun(kind))
                {
                    try
                    {
                        startupRegistrationInspection = NativeHostRepairService.InspectLinux(
                            kind, AppContext.BaseDirectory);
                    }
                    catch
                    {
                        // Never block UI startup on native-host registration inspection.
                    }
                }
            }

            // One instance at a time: a second launch signals the running instance and exits. Demo mode
            // skips this so the demo can run next to the real app.
            if (!options.Demo)
            {
                _instanceGuard = new SingleInstanceGuard();
                if (!_instanceGuard.TryAcquire())
                {
                    // The signal gets at most 2 s. Whether or not it is delivered, the guard is
                    // dropped and shutdown is scheduled; no window is built for this launch.
                    InstanceChannel.TrySend(InstanceSignal.FromOptions(options), TimeSpan.FromSeconds(2));
                    _instanceGuard.Dispose();
                    _instanceGuard = null;
                    SecondInstanceExit.Schedule(() => desktop.Shutdown());
                    return;
                }
            }

            // A first real launch seeds the interface language from the system locale exactly once; a
            // `--lang` override wins over detection but is still persisted as the choice.
            if (!options.Demo)
            {
                var uiStore = new UiSettingsStore();
                if (!uiStore.HasStoredSettings)
                {
                    // A `--lang` value is used as given; otherwise the detected system language is
                    // turned into its code.
                    var seeded = options.Language ?? UiCulture.Code(UiCulture.DetectSystemLanguage());
                    // `with` keeps every other loaded field and replaces only Language.
                    uiStore.Save(uiStore.Load() with { Language = seeded });
                }
            }

            var viewModel = new MainWindowViewModel();
            _viewModel = viewModel;

            // On Linux the tray needs a status-icon host; record whether one is available.
            if (OperatingSystem.IsLinux())
            {
                viewModel.TrayHostAvailable = LinuxTrayHost.IsAvailable();
                if (!viewModel.TrayHostAvailable)
                    new UiLogService().Log("tray_host_unavailable");
            }

            // Queue-done action per platform; demo mode never gets one.
            if (!viewModel.IsDemoMode && OperatingSystem.IsWindows())
            {
                viewModel.QueueDoneAction = new WindowsQueueDoneAction();
            }
            else if (!viewModel.IsDemoMode && OperatingSystem.IsLinux())
            {
                var queueDoneLog = new UiLogService();
                viewModel.QueueDoneAction = new LinuxQueueDoneAction(
                    log: e => queueDoneLog.Log(e));
            }

            // Seed the wizard's registration state from the startup inspection (if it ran).
            viewModel.ApplyStartupIntegrationInspection(startupRegistrationInspection);

            var window = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = window;
            viewModel.AttachWindow(window);

            if (!options.Demo)
            {
                viewModel.MaybeShowUpdateSuccessNotice();
                viewModel.RefreshUpdateBadge();
            }

            // The view-models stay clipboard-free: the shell owns the native clipboard.
            viewModel.ClipboardRequested += text => Dispatcher.UIThread.Post(() => window.CopyToClipboard(text));

            // A browser hand-off opens the capture confirm window.
            viewModel.BrowserCaptureChanged += capture =>
                Dispatcher.UIThread.Post(() => OnBrowserCaptureChanged(viewModel, capture));

            // A window that just received a batch of links comes to the front, restored if minimized.
            viewModel.BatchLinksArrived += () => Dispatcher.UIThread.Post(() =>
            {
                // MainWindow is cleared when startup leaves the app in the tray. A null here skips
                // the raise.
                if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime life) return;
                var main = life.MainWindow;
                if (main is null) return;
                main.Show();
                // Show alone does not restore a minimized window, hence the state change.
                if (main.WindowState == WindowState.Minimized)
                    main.WindowState = WindowState.Normal;
                WindowFront.BringToFront(main);
            });

            // The Add URL window is opened once and brought forward when already open.
            viewModel.TrayAddUrlRequested += () => Dispatcher.UIThread.Post(() => OpenTrayAddUrlWindow(viewModel));

            // Opens the given download's own progress window.
            viewModel.ProgressWindowRequested += id =>
                Dispatcher.UIThread.Post(() => OpenProgressWindow(viewModel, id));

            viewModel.PropertiesWindowRequested += () =>
                Dispatcher.UIThread.Post(() => OpenPropertiesWindow(viewModel));

            // The instance holding the guard listens for signals from later launches.
            if (_instanceGuard is not null)
            {
                _instanceChannel = new InstanceChannel();
                _instanceChannel.StartServer(signal =>
                    Dispatcher.UIThread.Post(() => viewModel.HandleInstanceSignal(signal)));

                if (OperatingSystem.IsLinux())
                {
                    // Lets the Linux updater hand the single-instance guard and channel over between processes.
                    LinuxUiHandoverRegistry.Current = new UiHandover(this, viewModel);

                    // Tell the update handoff that this process is up and owns the guard.
                    Dispatcher.UIThread.Post(
                        () => LinuxUpdateHandoff.SignalReady(LocalEndpoints.RuntimeDir(), AppVersion.Canonical),
                        DispatcherPriority.Background);
                }
            }

            // Close the channel and release the guard when the application exits.
            desktop.Exit += (_, _) =>
            {
                // The channel is disposed before the guard, the same order as a handover release.
                _instanceChannel?.Dispose();
                _instanceGuard?.Dispose();
            };

            if (options.Demo) viewModel.StartDemo();
            else viewModel.Start();

            // A browser hand-off prefills the Add URL flow.
            if (!string.IsNullOrWhiteSpace(options.AddUrl))
                viewModel.PrefillAddUrl(options.AddUrl);

            // --progress N opens that download's progress window on startup.
            if (options.ProgressId is { } startupProgressId)
                Dispatcher.UIThread.Post(() => OpenProgressWindow(viewModel, startupProgressId));

            // First-run setup window.
            viewModel.FirstRunWizardRequested += () =>
                Dispatcher.UIThread.Post(() => OpenFirstRunWizard(viewModel));
            // --first-run opens it on startup.
            if (options.FirstRun)
                Dispatcher.UIThread.Post(() => OpenFirstRunWizard(viewModel));

            if (!options.Demo)
                viewModel.RefreshExtensionPresence();

            // Staging cleanup, one startup update check plus a periodic re-check; skipped in demo mode.
            if (!options.Demo)
            {
                var pending = viewModel.UpdateSettings.Load().PendingUpdateVersion;
                var sweepDelay = OperatingSystem.IsLinux()
                    ? LinuxUpdateApplier.StagingSweepDelay
                    : TimeSpan.Zero;
                // Fire-and-forget on the thread pool. Linux waits
                // LinuxUpdateApplier.StagingSweepDelay first; other platforms sweep at once. The
                // pending version is passed along with the sweep.
                _ = Task.Run(() => UpdateStagingMaintenance.SweepAfterAsync(sweepDelay, AppVersion.Canonical, pending));

                // One check after StartupDelay, then a repeating check every TickInterval for the
                // life of the app.
                DispatcherTimer.RunOnce(
                    () => _ = viewModel.MaybeAutoCheckUpdatesAsync(),
                    UpdateCheckSchedule.StartupDelay);
                _updateCheckTimer = new DispatcherTimer { Interval = UpdateCheckSchedule.TickInterval };
                _updateCheckTimer.Tick += (_, _) => _ = viewModel.MaybeAutoCheckUpdatesAsync();
                _updateCheckTimer.Start();

                if (OperatingSystem.IsLinux())
                {
                    // Prune old installed versions only when the running version is the active one.
                    var install = LinuxInstallLayout.DetectRunning();
                    // Pruning is skipped when no install layout is detected or when this process
                    // is not the active version.
                    if (install is not null && install.RunningVersion == install.ActiveVersion)
                    {
                        _ = PruneOldLinuxVersionsAsync(install);
                    }
                }
            }

            if (viewModel.ShowTrayIcon)
                InstallTrayIcon(viewModel);

            // A settings save may toggle the tray icon while running: install or remove it at once.
            viewModel.TrayIconVisibilityChanged += show =>
            {
                if (show)
                {
                    InstallTrayIcon(viewModel);
                }
                else
                {
                    RemoveTrayIcon();
                }
            };

            // The main window shows normally unless started minimized, for a capture, for a progress
            // window, or minimized to tray (except right after an update). Otherwise it lives in the tray
            // when it can, else starts minimized.
            var showNormally = !options.Minimized && !options.Capture && options.ProgressId is null
                               && (!viewModel.StartMinimizedToTray || viewModel.JustUpdated);
            if (!showNormally)
            {
                if (viewModel.CanLiveInTray)
                {
                    // With no MainWindow and explicit shutdown, closing windows never ends the
                    // app; only a call to Shutdown does. The MainWindow built above is left
                    // unshown.
                    desktop.MainWindow = null;
                    desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }
                else
                {
                    // Without a tray to live in, the window still starts but minimized.
                    window.WindowState = WindowState.Minimized;
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    [SupportedOSPlatform("linux")]
    private static async Task PruneOldLinuxVersionsAsync(LinuxInstall install)
    {
        // Waits a minute after startup. ConfigureAwait(false) keeps Prune off the UI thread.
        await Task.Delay(TimeSpan.FromMinutes(1)).ConfigureAwait(false);
        new LinuxUpdateApplier(null, null).Prune(install);
    }

    // One window at a time: a second open while it is still showing just brings it forward.
    private void OpenFirstRunWizard(MainWindowViewModel main)
    {
        if (_firstRunWindow is not null)
        {
            _firstRunWindow.Activate();
            return;
        }

        var distribution = DistributionDetector.Detect();
        var browserLocations = BrowserDetector.Detect();
        // Re-inspects the registration on a worker thread. Platforms other than Linux and Windows
        // always report RepairNeeded.
        Func<Task<RegistrationInspection>> inspect = () => Task.Run(() =>
        {
            if (OperatingSystem.IsLinux())
                return NativeHostRepairService.InspectLinux(distribution, AppContext.BaseDirectory);
            if (!OperatingSystem.IsWindows()) return RegistrationInspection.RepairNeeded;
            var config = NativeMessagingConfig.Default;
            var env = new WindowsNativeHostEnvironment();
            var hostExe = NativeHostRegistrar.ResolveHostExe(AppContext.BaseDirectory, File.Exists);
            return NativeHostSelfHeal.Inspect(config, hostExe, distribution == DistributionKind.Test, env);
        });
        // Both probes run a full integration check. This one reports the self-test result;
        // probeAsync reports whether the daemon answered.
        Func<Task<bool>> selfTest = async () =>
        {
            var outcome = await new BrowserIntegrationChecker(new DaemonClient())
                .CheckAsync(new BrowserIntegrationSignals()).ConfigureAwait(false);
            return outcome.Signals.SelfTestPassed;
        };
        async Task<bool> probeAsync()
        {
            var outcome = await new BrowserIntegrationChecker(new DaemonClient())
                .CheckAsync(new BrowserIntegrationSignals()).ConfigureAwait(false);
            return outcome.Signals.DaemonConnected;
        }
        // Only a Succeeded outcome counts as fixed.
        Func<Task<bool>> fix = () => Task.Run(() =>
            NativeHostRepairService.Repair(distribution, AppContext.BaseDirectory).Outcome
            == RepairOutcome.Succeeded);
        Action complete = main.MarkFirstRunCompleted;
        Action<Action> postToUi = a => Dispatcher.UIThread.Post(a);
        var isPersian = UiCulture.IsPersian;
        IUiLogService log = new UiLogService();

        var vm = new FirstRunViewModel(browserLocations, inspect, selfTest, probeAsync, fix, complete,
                                       postToUi, isPersian, null, log);
        var window = new FirstRunWindow { DataContext = vm };
        vm.CloseRequested += () => Dispatcher.UIThread.Post(window.Close);
        window.Closed += (_, _) =>
        {
            // Detach runs before the field is cleared, so a new open never overlaps the old
            // view-model.
            vm.Detach();
            _firstRunWindow = null;
            main.RefreshOnboardingBanner();
        };
        _firstRunWindow = window;
        window.Show();
        window.Activate();
    }

    private void OpenPropertiesWindow(MainWindowViewModel viewModel)
    {
        if (_propsWindow is not null)
        {
            _propsWindow.Activate();
            return;
        }

        _propsWindow = new FilePropertiesWindow { DataContext = viewModel };
        // Clearing on close lets the next request build a new window.
        _propsWindow.Closed += (_, _) => _propsWindow = null;
        _propsWindow.Show();
        _propsWindow.Activate();
    }

    // One Add URL window at a time: a second request while it is still showing just brings it forward.
    private void OpenTrayAddUrlWindow(MainWindowViewModel viewModel)
    {
        if (_addUrlWindow is not null)
        {
            _addUrlWindow.Activate();
            return;
        }

        _addUrlWindow = new AddUrlWindow { DataContext = viewModel };
        _addUrlWindow.Closed += (_, _) => _addUrlWindow = null;
        _addUrlWindow.Show();
        _addUrlWindow.Activate();
    }

    // ── Browser capture ──────────────────────────────────────────────────

    /// <summary>
    /// A capture was raised or finished: keep the confirm window in step. A finished capture closes it;
    /// a raised one updates and foregrounds it. One window, created on first capture and reused.
    /// </summary>
    private void OnBrowserCaptureChanged(MainWindowViewModel main, BrowserCaptureDto? capture)
    {
        // A null capture, or one from a source that is not a browser, is treated as finished.
        if (capture is null || !MainWindowViewModel.IsBrowserCaptureSource(capture.Source))
        {
            _captureWindow?.Close();
            return;
        }

        if (_captureVm is null)
        {
            _captureVm = new CaptureConfirmViewModel(
                new DaemonClient(), new UiLogService(), new UiSettingsStore(),
                main.T, main.FlowDirection);
            _captureVm.CloseRequested += () =>
                Dispatcher.UIThread.Post(() => _captureWindow?.Close());
            // A confirm that starts a download opens its progress window, marked as already started.
            _captureVm.DownloadStarted += id =>
                Dispatcher.UIThread.Post(() => OpenProgressWindow(main, id, explicitStart: true));
        }

        // Each raised capture replaces the shown one, using the current default save directory.
        _captureVm.SetCapture(capture, main.Store.Settings.DefaultSaveDir);

        if (_captureWindow is null)
        {
            _captureWindow = new CaptureConfirmWindow { DataContext = _captureVm };
            _captureVm.AttachPicker(_captureWindow);
            // Closing drops both the window and its view-model, so the next capture builds fresh
            // ones.
            _captureWindow.Closed += (_, _) =>
            {
                _captureVm?.Detach();
                _captureWindow = null;
                _captureVm = null;
            };
        }

        WindowFront.BringToFront(_captureWindow);
    }

    private void OpenProgressWindow(MainWindowViewModel main, ulong downloadId,
                                    bool explicitStart = false)
    {
        var log = new UiLogService();
        // The shell is the single window factory for an id: a second request brings the existing
        // window forward instead of opening a duplicate.
        if (_progressWindows.TryGetValue(downloadId, out var existing))
        {
            log.Log("progress_dialog_duplicate_prevented");
            WindowFront.BringToFront(existing);
            return;
        }

        var openWatch = System.Diagnostics.Stopwatch.StartNew();
        var vm = new DownloadProgressViewModel(
            main.Store, new DaemonClient(), log, main.T, main.FlowDirection, downloadId,
            null, explicitStart);
        // vmMs covers view-model construction and windowMs covers window construction; both are
        // logged.
        var vmMs = openWatch.ElapsedMilliseconds;
        var window = new DownloadProgressWindow { DataContext = vm };
        var windowMs = openWatch.ElapsedMilliseconds - vmMs;

        vm.CloseRequested += () => Dispatcher.UIThread.Post(window.Close);
        // A finished download opens its completion window through the same open-guarded funnel.
        vm.CompleteDialogRequested += finishedId =>
            Dispatcher.UIThread.Post(() => OpenDownloadCompleteWindow(main, finishedId, log));

        window.Closed += (_, _) =>
        {
            vm.Detach();
            // Removing the entry lets a later request for this id open a new window.
            _progressWindows.Remove(downloadId);
        };

        // The count is read before this window is added, so the first open dialog gets index 0.
        PositionProgressWindowOnApp(window, _progressWindows.Count, log);

        _progressWindows[downloadId] = window;
        log.Log("progress_dialog_timing", $"vm_ms={vmMs} window_ms={windowMs} total_ms={openWatch.ElapsedMilliseconds}");
        log.Log("progress_dialog_opened");
        WindowFront.BringToFront(window);
    }

    private void OpenDownloadCompleteWindow(MainWindowViewModel main, ulong downloadId, IUiLogService log)
    {
        // The completion window can be switched off in settings; the download itself is unaffected.
        if (!main.UiSettingsStore.Load().ShowDownloadCompleteDialog)
        {
            log.Log("download_complete_dialog_suppressed");
            return;
        }

        if (_completeWindows.TryGetValue(downloadId, out var existing))
        {
            WindowFront.BringToFront(existing);
            return;
        }

        var vm = new DownloadCompleteViewModel(
            main.Store, new DaemonClient(), log, main.UiSettingsStore, main.FileLauncher,
            main.T, main.FlowDirection, downloadId);
        var window = new DownloadCompleteWindow { DataContext = vm };

        vm.CloseRequested += () => Dispatcher.UIThread.Post(window.Close);
        window.Closed += (_, _) =>
        {
            // The entry is removed first so a reopen for the same id builds a new window.
            _completeWindows.Remove(downloadId);
            vm.OnClosed();
            // Reload settings the window may have written.
            main.ReloadUiSettings();
        };

        PositionProgressWindowOnApp(window, _completeWindows.Count, log);
        _completeWindows[downloadId] = window;
        log.Log("download_complete_dialog_opened");
        WindowFront.BringToFront(window);
    }

    /// <summary>
    /// Centers the dialog on the main window (or, when that is not visible, on the primary work area),
    /// cascaded by index and clamped to the work area. Re-placed when its size changes and once after
    /// it settles; a window the user has dragged is left where it is.
    /// </summary>
    private void PositionProgressWindowOnApp(Window window, int index, IUiLogService log)
    {
        // State shared by Place and the event handlers below. It belongs to this one window and
        // lives as long as its handlers.
        PixelPoint? applied = null;
        var latchArmed = false;
        var userMoved = false;

        void Place(string phase)
        {
            try
            {
                // Once set, userMoved is never cleared, so later size changes no longer re-centre
                // the window.
                if (userMoved) return; // the user owns a window they dragged
                if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
                // FrameSize includes the window decorations and can be null, hence the fallback to
                // Bounds.
                var frame = window.FrameSize ?? window.Bounds.Size;
                // Before the window is measured its size can be zero. Nothing is placed then; the
                // SizeChanged handler tries again.
                if (frame.Width <= 0 || frame.Height <= 0) return;
                // Without screen information the sizes are used unscaled.
                var scaling = window.Screens?.Primary?.Scaling ?? 1.0;
                // The frame is in device-independent units and positions are in pixels. For
                // example, 400×200 at scaling 1.5 becomes 600×300.
                var w = (int)(frame.Width * scaling);
                var h = (int)(frame.Height * scaling);
                var wa = window.Screens?.Primary?.WorkingArea;
                var parent = desktop.MainWindow
                             ?? desktop.Windows.FirstOrDefault(x => x is MainWindow);
                int pw, ph, ox, oy;
                string anchor;
                if (parent is not null && parent.IsVisible)
                {
                    var parentFrame = parent.FrameSize ?? parent.Bounds.Size;
                    // A parent that is visible but not yet sized falls back to the work area, the
                    // same as a hidden parent.
                    if (parentFrame.Width > 0 && parentFrame.Height > 0)
                    {
                        ox = parent.Position.X;
                        oy = parent.Position.Y;
                        pw = (int)(parentFrame.Width * scaling);
                        ph = (int)(parentFrame.Height * scaling);
                        anchor = "app";
                    }
                    else if (wa is { } fallback)
                    {
                        ox = fallback.X;
                        oy = fallback.Y;
                        pw = fallback.Width;
                        ph = fallback.Height;
                        anchor = "screen";
                    }
                    else return;
                }
                else if (wa is { } fallback)
                {
                    ox = fallback.X;
                    oy = fallback.Y;
                    pw = fallback.Width;
                    ph = fallback.Height;
                    anchor = "screen";
                }
                else return;

                // The offset is 28 px scaled to the screen, stepping with the index and wrapping
                // after six windows. For example, at scaling 1.5 and index 7 it is (int)42 × (7 %
                // 6) = 42 px right and down. Index 0 gets no offset.
                var cascade = (int)(28 * scaling) * (index % 6);
                var x = ox + (pw - w) / 2 + cascade;
                var y = oy + (ph - h) / 2 + cascade;
                if (wa is { } area)
                {
                    // Math.Clamp throws when its max is below its min, so the upper bound is never
                    // allowed under the lower one. A dialog wider or taller than the work area
                    // therefore pins to the left or top edge.
                    x = Math.Clamp(x, area.X, Math.Max(area.X, area.X + area.Width - w));
                    y = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Y + area.Height - h));
                }

                window.WindowStartupLocation = WindowStartupLocation.Manual;
                applied = new PixelPoint(x, y);
                window.Position = applied.Value;
                log.Log("progress_dialog_placed",
                    $"{phase} on={anchor} dlg={w}x{h} target={pw}x{ph}+{ox}+{oy} -> {x},{y}");
            }
            catch
            {
                // Placement is cosmetic; never take the window down with it.
            }
        }

        window.PositionChanged += (_, e) =>
        {
            // Only a move after the settled placement counts as a user move.
            if (!latchArmed || applied is not { } intended) return;
            // A move counts as the user's once it lands more than 8 px from the intended point on
            // either axis; smaller shifts keep auto-placement on.
            if (Math.Abs(e.Point.X - intended.X) > 8 || Math.Abs(e.Point.Y - intended.Y) > 8)
                userMoved = true;
        };
        window.SizeChanged += (_, _) => Place("size");
        window.Opened += (_, _) =>
        {
            Place("opened");
            // Background priority runs after the dispatcher's higher-priority work, so this second
            // placement sees the size the window settles at after opening.
            Dispatcher.UIThread.Post(() =>
            {
                Place("settled");
                latchArmed = true;
            }, DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// Lets the Linux update handoff release this process's single-instance guard and channel and
    /// later take them back.
    /// </summary>
    private sealed class UiHandover : ILinuxUiHandover
    {
        private readonly App _app;
        private readonly MainWindowViewModel _viewModel;

        public UiHandover(App app, MainWindowViewModel viewModel) =>
            (_app, _viewModel) = (app, viewModel);

        // Stop the instance channel, then release the guard. If the channel does not stop in time,
        // nothing is released.
        public bool Release()
        {
            var channel = _app._instanceChannel;
            // If the channel does not stop within 5 s, the method returns false with the channel
            // field and the guard both untouched.
            if (channel is not null && !channel.StopAndWait(TimeSpan.FromSeconds(5)))
                return false;
            // The channel is stopped and cleared before the guard is released, so no signal is
            // served while the guard is free.
            _app._instanceChannel = null;
            _app._instanceGuard?.Dispose();
            _app._instanceGuard = null;
            return true;
        }

        public bool Reacquire()
        {
            var guard = new SingleInstanceGuard();
            // Another process holds the guard: the new guard is dropped, the method returns false,
            // and no channel is started.
            if (!guard.TryAcquire())
            {
                guard.Dispose();
                return false;
            }
            _app._instanceGuard = guard;

            // Rebind the channel with the current handlers.
            _app._instanceChannel = new InstanceChannel();
            // Same handler as the startup channel, so signals reach the same view-model after a
            // handover.
            _app._instanceChannel.StartServer(signal =>
                Dispatcher.UIThread.Post(() => _viewModel.HandleInstanceSignal(signal)));
            return true;
        }
    }

    private void InstallTrayIcon(MainWindowViewModel vm)
    {
        // Installing twice is a no-op, so a repeated visibility toggle never adds a second icon.
        if (_trayIcon is not null || _windowsTrayIcon is not null)
        {
            return;
        }

        // Windows uses its own notify-icon adapter with a custom menu window.
        if (OperatingSystem.IsWindows())
        {
            var windowsTray = new WindowsTrayIcon(vm.TrayStatusText);
            windowsTray.LeftClicked += () => vm.ShowAlvavanCommand.Execute(null);
            windowsTray.RightClicked += point =>
            {
                // The menu opens 120 ms after the click. Any menu still open is closed first, so
                // only one exists.
                DispatcherTimer.RunOnce(() =>
                {
                    _trayMenuWindow?.Close();
                    _trayMenuWindow = new TrayMenuWindow();
                    _trayMenuWindow.Closed += (_, _) => _trayMenuWindow = null;
                    _trayMenuWindow.ShowAt(point, vm);
                }, TimeSpan.FromMilliseconds(120));
            };
            // The handler is kept so RemoveTrayIcon can detach it; it reads the field rather than
            // the local, so it does nothing once the field is cleared.
            vm.PropertyChanged += _trayIconHandler = (_, args) =>
            {
                // An empty or null PropertyName means all properties changed, so it refreshes too.
                if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(vm.TrayStatusText))
                    _windowsTrayIcon?.SetToolTip(vm.TrayStatusText);
                if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(vm.TrayIcon))
                {
                    var (state, progress) = vm.TrayIcon;
                    _windowsTrayIcon?.SetProgress(state, progress);
                }
            };
            // PropertyChanged only reports later changes, so the icon is synced once with the
            // current state.
            var (initState, initProgress) = vm.TrayIcon;
            windowsTray.SetProgress(initState, initProgress);
            // The field is set last; until then the handlers' null checks skip updates.
            _windowsTrayIcon = windowsTray;
            return;
        }

        var tray = new TrayIcon
        {
            Icon = LoadTrayIcon(),
            ToolTipText = vm.TrayStatusText,
            IsVisible = true,
            Menu = BuildTrayMenu(vm),
        };
        // A plain left-click opens the main window; the menu stays on right-click.
        tray.Clicked += (_, _) => vm.ShowAlvavanCommand.Execute(null);
        vm.PropertyChanged += _trayIconHandler = (_, args) =>
        {
            if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(vm.TrayStatusText))
            {
                if (_trayIcon is not null)
                    _trayIcon.ToolTipText = vm.TrayStatusText;
            }
            // Rebuild the menu on a language switch: TrayIcon does not observe header changes.
            if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(vm.T))
            {
                if (_trayIcon is not null)
                    _trayIcon.Menu = BuildTrayMenu(vm);
            }
        };
        _trayIcon = tray;

        var icons = new TrayIcons();
        icons.Add(tray);
        // Registering a TrayIcons collection on the application is what makes the icon appear.
        SetValue(TrayIcon.IconsProperty, icons);
    }

    private void RemoveTrayIcon()
    {
        // Close the floating menu before hiding the host icon.
        _trayMenuWindow?.Close();
        _trayMenuWindow = null;
        // The icon's view-model handler goes with it, so a reinstall does not add a second one.
        if (_viewModel is not null) _viewModel.PropertyChanged -= _trayIconHandler;
        _trayIconHandler = null;

        if (_windowsTrayIcon is not null)
        {
            _windowsTrayIcon.Dispose();
            _windowsTrayIcon = null;
            // Only one of the two tray kinds is ever installed, so the Avalonia path is not
            // checked.
            return;
        }

        if (_trayIcon is null)
        {
            return;
        }

        _trayIcon.IsVisible = false;
        _trayIcon.Dispose();
        _trayIcon = null;
        // An empty collection replaces the old one so the disposed icon stays out of the
        // application's icon set.
        SetValue(TrayIcon.IconsProperty, new TrayIcons());
    }

    private static WindowIcon? LoadTrayIcon()
    {
        // Failure loading the packaged logo must not take the app down; the tray just has no icon.
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://alvavan-ui/Assets/alvavan-logo.png"));
            return new WindowIcon(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static NativeMenu BuildTrayMenu(MainWindowViewModel vm)
    {
        var t = vm.T;
        var menu = new NativeMenu();
        menu.Add(new NativeMenuItem { Header = t.TrayShow, Command = vm.ShowAlvavanCommand });
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(new NativeMenuItem { Header = t.MAddUrl, Command = vm.TrayAddUrlCommand });
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(new NativeMenuItem { Header = t.MPauseAll, Command = vm.PauseAllCommand });
        menu.Add(new NativeMenuItem { Header = t.MResumeAll, Command = vm.ResumeAllCommand });
        menu.Add(new NativeMenuItem { Header = t.MStartQ, Command = vm.ResumeQueueCommand });
        menu.Add(new NativeMenuItem { Header = t.MStopQ, Command = vm.SuspendQueueCommand });
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(new NativeMenuItem { Header = t.StTitle, Command = vm.TraySettingsCommand });
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(new NativeMenuItem { Header = t.TrayExit, Command = vm.ExitUiCommand });
        return menu;
    }
}
