using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    public Alvavan.UI.Services.ExtensionPresenceReport ExtensionPresence
    {
        get => _extensionPresence;
        private set
        {
            if (Set(ref _extensionPresence, value))
            {
                Raise(nameof(ExtensionStatusLabel));
                Raise(nameof(ExtensionNeedsInstall));
                Raise(nameof(ExtensionLastSeenText));
                // Happens only when the value actually changes and the onboarding is still
                // pending, so each later poll that reports Connected does nothing more.
                if (value.State == Alvavan.UI.Services.ExtensionPresenceState.Connected
                    && ShouldShowFirstRun)
                {
                    // The browser already confirmed what the banner is promising.
                    // Counting it as shown means a later uncheck sticks instead of
                    // being silently reversed when the next poll comes back.
                    _uiLog.Log("onboarding_auto_completed_extension_connected");
                    MarkFirstRunCompleted();
                    Raise(nameof(ShowOnboardingBanner));
                }
            }
        }
    }

    // Failure must land on Unknown (rendered as the neutral "not verified yet"
    // chip), never NeverSeen: reporting failure as "no contact" would say a
    // user with a working extension doesn't have one.
    public void RefreshExtensionPresence()
    {
        // Any exception from the probe is caught here, so opening settings never fails because of
        // it.
        try
        {
            ExtensionPresence = ExtensionProbe.Check();
        }
        catch
        {
            ExtensionPresence = new Alvavan.UI.Services.ExtensionPresenceReport(
                Alvavan.UI.Services.ExtensionPresenceState.Unknown, null, null);
        }
    }

    /// <summary>
    /// Unknown and any state not listed both show the neutral "not verified" label.
    /// </summary>
    public string ExtensionStatusLabel => ExtensionPresence.State switch
    {
        Alvavan.UI.Services.ExtensionPresenceState.Connected => T.ExtConnected,
        Alvavan.UI.Services.ExtensionPresenceState.NeverSeen => T.ExtNeverSeen,
        _ => T.ExtUnknown,
    };

    /// <summary>
    /// True for Unknown as well as NeverSeen, so the install prompt stays until a connection is
    /// actually confirmed.
    /// </summary>
    public bool ExtensionNeedsInstall =>
        ExtensionPresence.State != Alvavan.UI.Services.ExtensionPresenceState.Connected;

    public string ExtensionLastSeenText
        => ExtensionPresence.LastSeenUtc is { } seen
            ? $"{T.ExtLastSeen} {Alvavan.UI.Services.LocalizedDate.Format(seen.ToUnixTimeMilliseconds())}"
            : "";

    public IBrowserLauncher BrowserLauncher { get; set; } = new Alvavan.UI.Services.BrowserLauncher();
    public IBrowserIconProvider BrowserIconProvider { get; set; } = new BrowserIcons();
    public IImage? ChromeIcon => BrowserIconProvider.For(TargetBrowser.Chrome);
    public IImage? EdgeIcon => BrowserIconProvider.For(TargetBrowser.Edge);
    public IImage? FirefoxIcon => BrowserIconProvider.For(TargetBrowser.Firefox);
    public IImage? BraveIcon => BrowserIconProvider.For(TargetBrowser.Brave);

    public RelayCommand OpenChromeStoreCommand
        => _openChromeStore ??= new RelayCommand(_ => OpenStoreLink(
            BrowserStoreLinks.Chrome,
            TargetBrowser.Chrome, "chrome"));

    public RelayCommand OpenFirefoxStoreCommand
        => _openFirefoxStore ??= new RelayCommand(_ => OpenStoreLink(
            BrowserStoreLinks.Firefox,
            TargetBrowser.Firefox, "firefox"));

    // Anything that is not a real install URL is treated as "not configured"
    // and the button is inert, instead of handing the system browser a
    // placeholder string.
    private void OpenStoreLink(string url, TargetBrowser browser, string label)
    {
        // A URL that is not configured does nothing and writes no log entry.
        if (!BrowserStoreLinks.IsConfigured(url)) return;

        var opened = BrowserLauncher.Open(url, browser);
        _uiLog.Log("browser_extension_store_opened",
            opened == browser ? label : $"{label} fell_back_to_default");
    }

    // Per-language help page; the default language lives at the site root.
    public string ProxyHelpUrl
        => Alvavan.UI.Services.UiCulture.Lang != UiLang.En
            ? "https://helpdesk.example/" + Alvavan.UI.Services.UiCulture.Code(Alvavan.UI.Services.UiCulture.Lang) + "/help/proxy"
            : "https://helpdesk.example/help/proxy";

    // Injected rather than Process.Start'd directly: the launch is environmental
    // and there is no headless browser here, so a test that actually spawned one
    // would pop a window over unrelated CI work.
    public Func<string, bool>? ProxyHelpOpener { get; set; }

    public RelayCommand OpenProxyHelpCommand
        => _openProxyHelp ??= new RelayCommand(_ =>
        {
            var url = ProxyHelpUrl;
            // When a test opener is set, its result is used and the system launcher is never
            // called. Otherwise success means the default browser was what opened.
            var opened = ProxyHelpOpener?.Invoke(url)
                         ?? BrowserLauncher.Open(url, TargetBrowser.Default) == TargetBrowser.Default;
            _uiLog.Log("proxy_help_opened",
                Alvavan.UI.Services.UiCulture.Code(Alvavan.UI.Services.UiCulture.Lang) + (opened ? "" : " open_failed"));
        });

    public bool EditNotificationsEnabled
    {
        get => _editNotificationsEnabled;
        set => Set(ref _editNotificationsEnabled, value);
    }

    public bool EditNotifyCompleted
    {
        get => _editNotifyCompleted;
        set => Set(ref _editNotifyCompleted, value);
    }

    public bool EditNotifyFailed
    {
        get => _editNotifyFailed;
        set => Set(ref _editNotifyFailed, value);
    }

    public bool EditNotifyDisconnect
    {
        get => _editNotifyDisconnect;
        set => Set(ref _editNotifyDisconnect, value);
    }

    // Settings is a two-pane editor: a category rail on the left and ONE
    // category's controls at a time on the right. The draft state still saves
    // as a whole — only the visibility is per category.
    public string SettingsCategory
    {
        get => _settingsCategory;
        set
        {
            if (Set(ref _settingsCategory, value))
            {
                Raise(nameof(IsSettingsCatGeneral));
                Raise(nameof(IsSettingsCatDownload));
                Raise(nameof(IsSettingsCatConnection));
                Raise(nameof(IsSettingsCatNotify));
                Raise(nameof(IsSettingsCatProxy));
                Raise(nameof(IsSettingsCatBrowser));
                Raise(nameof(BrowserPulseAnimating));
                Raise(nameof(IsSettingsCatFileTypes));
            }
        }
    }

    public bool IsSettingsCatGeneral => SettingsCategory == "general";
    public bool IsSettingsCatDownload => SettingsCategory == "download";
    public bool IsSettingsCatConnection => SettingsCategory == "connection";
    public bool IsSettingsCatNotify => SettingsCategory == "notify";
    public bool IsSettingsCatProxy => SettingsCategory == "proxy";
    public bool IsSettingsCatBrowser => SettingsCategory == "browser";
    public bool IsSettingsCatFileTypes => SettingsCategory == "filetypes";

    public RelayCommand SetSettingsCategoryCommand
        => _setSettingsCategoryCommand ??= new RelayCommand(
            p => SettingsCategory = p as string ?? "general");

    public string EditProxyMode
    {
        get => _editProxyMode;
        set
        {
            if (Set(ref _editProxyMode, value))
            {
                Raise(nameof(IsProxyManual));
                Raise(nameof(IsProxySystem));
                Raise(nameof(IsProxyDirect));
                Raise(nameof(IsRoutingRelevant));
                Raise(nameof(ProxyValidationMessage));
                Raise(nameof(IsProxyValid));
                Raise(nameof(HasProxyValidationMessage));
            }
        }
    }

    public bool IsProxySystem => EditProxyMode == "system";
    public bool IsProxyDirect => EditProxyMode == "direct";
    public bool IsProxyManual => EditProxyMode == "manual";

    public RelayCommand SetProxyModeCommand
        => _setProxyModeCommand ??= new RelayCommand(
            p => EditProxyMode = p as string ?? "system");

    public string EditProxyUrl
    {
        get => _editProxyUrl;
        set
        {
            if (Set(ref _editProxyUrl, value))
            {
                Raise(nameof(ProxyValidationMessage));
                Raise(nameof(IsProxyValid));
                Raise(nameof(HasProxyValidationMessage));
            }
        }
    }

    public string EditProxyUser
    {
        get => _editProxyUser;
        set
        {
            if (Set(ref _editProxyUser, value))
            {
                Raise(nameof(ProxyValidationMessage));
                Raise(nameof(IsProxyValid));
                Raise(nameof(HasProxyValidationMessage));
            }
        }
    }

    public string? EditProxyPassword
    {
        get => _editProxyPassword;
        set
        {
            if (Set(ref _editProxyPassword, value))
            {
                Raise(nameof(ProxyValidationMessage));
                Raise(nameof(IsProxyValid));
                Raise(nameof(HasProxyValidationMessage));
            }
        }
    }

    // Whether the daemon is holding a password we must NOT echo back.
    public bool ProxyHasStoredPassword
    {
        get => _proxyHasStoredPassword;
        private set => Set(ref _proxyHasStoredPassword, value);
    }

    public string EditProxyBypass
    {
        get => _editProxyBypass;
        set => Set(ref _editProxyBypass, value);
    }

    public bool EditDomesticRouting
    {
        get => _editDomesticRouting;
        set => Set(ref _editDomesticRouting, value);
    }

    public string RoutingListSummary
    {
        get => _routingListSummary;
        private set => Set(ref _routingListSummary, value);
    }

    public bool RoutingListsLoaded
    {
        get => _routingListsLoaded;
        private set
        {
            if (Set(ref _routingListsLoaded, value)) Raise(nameof(RoutingListsMissing));
        }
    }

    // The inverse of RoutingListsLoaded, so the "not installed yet" message can
    // bind to a positive flag.
    public bool RoutingListsMissing => !_routingListsLoaded;

    /// <summary>
    /// Routing applies in both "system" and "manual" modes, only "direct" turns it off.
    /// </summary>
    public bool IsRoutingRelevant => !IsProxyDirect;

    public string? ProxyValidationMessage
    {
        get
        {
            // Only manual mode has a URL to check; "system" and "direct" always count as valid.
            if (!IsProxyManual) return null;

            // Same rules as the management server, so client and server agree.
            var code = Alvavan.UI.Services.ProxyUrlCheck.Validate(EditProxyUrl);
            if (code is not null) return ProxyMessageFor(code);

            // A username that is only whitespace counts as missing; a password without a real
            // username is rejected.
            if (!string.IsNullOrEmpty(EditProxyPassword)
                && string.IsNullOrWhiteSpace(EditProxyUser))
            {
                return ProxyMessageFor("proxy_password_without_username");
            }

            return null;
        }
    }

    public bool HasProxyValidationMessage => ProxyValidationMessage is not null;
    public bool IsProxyValid => ProxyValidationMessage is null;

    private string ProxyMessageFor(string code) => code switch
    {
        "proxy_missing_url" => T.StProxyErrMissingUrl,
        "proxy_unsupported_scheme" => T.StProxyErrScheme,
        "proxy_invalid_port" => T.StProxyErrPort,
        "proxy_password_without_username" => T.StProxyErrNoUser,
        // Malformed means nothing else said yes, so it must say no.
        _ => T.StProxyErrMalformed,
    };

    private void OpenSettings()
    {
        SettingsCategory = "general";
        RefreshExtensionPresence();
        // The saved value is clamped to 1..32 before it is shown, so an out-of-range stored value
        // displays as the nearest bound.
        EditMaxConcurrent = (int)Math.Clamp(Settings.MaxConcurrentDownloads, 1u, 32u);
        // Zero means "not set" and displays as 8; any other value is clamped to 1..16.
        // SaveSettingsAsync compares against 8 in the same zero case.
        EditMaxConnections = (int)(Settings.MaxConnectionsPerDownload == 0
            ? 8u
            : Math.Clamp(Settings.MaxConnectionsPerDownload, 1u, 16u));
        EditCaptureFileTypes = string.IsNullOrWhiteSpace(Settings.CaptureFileTypes)
            ? DefaultCaptureFileTypes
            : Settings.CaptureFileTypes;
        EditCaptureSiteExclusions = Settings.CaptureSiteExclusions;
        // Whole kilobytes only; for example 1500 bytes shows as 1, and saving it back writes 1000.
        EditSpeedLimitKb = (long)(Settings.SpeedLimitBytes / 1000UL);
        EditQueueSuspended = Settings.QueueSuspended;
        EditDefaultAutoRetry = Settings.DefaultAutoRetryEnabled;
        EditDefaultMaxRetries = Settings.DefaultMaxRetries;
        EditProxyMode = "system";
        EditProxyUrl = "";
        // Cleared until LoadProxySettingsAsync answers, so the previous
        // session's username is never carried forward and saved as if typed.
        EditProxyUser = "";
        EditProxyBypass = "";
        EditProxyPassword = null;
        ProxyHasStoredPassword = false;
        // Until this session's loads answer, nothing counts as loaded, so a quick Save never
        // compares the cleared fields above with a previous session's proxy and sends them.
        _proxyLoaded = null;
        _routingLoaded = null;
        EditDomesticRouting = Settings.DomesticRoutingEnabled;
        RoutingListSummary = "";
        // Assumed loaded until LoadRoutingStateAsync answers, so the "not installed" message
        // doesn't flash while the request is in flight.
        RoutingListsLoaded = true;
        EditMinimizeToTray = _uiSettings.MinimizeToTray;
        EditStartMinimized = _uiSettings.StartMinimizedToTray;
        EditShowTrayIcon = _uiSettings.ShowTrayIcon;
        EditNotificationsEnabled = _uiSettings.NotificationsEnabled;
        EditNotifyCompleted = _uiSettings.NotifyOnCompleted;
        EditNotifyFailed = _uiSettings.NotifyOnFailed;
        EditNotifyDisconnect = _uiSettings.NotifyOnDaemonDisconnect;
        // Per-category extension lists. Each starts from the saved per-category
        // value, or — when the user never set one — from that category's
        // built-in list (Formatting), so the box is never silently empty.
        SaveCategory = "general";
        _catTypeEdits.Clear();
        foreach (var (cat, saved) in new[]
        {
            ("compressed", _uiSettings.CatExtCompressed),
            ("documents", _uiSettings.CatExtDocuments),
            ("music", _uiSettings.CatExtMusic),
            ("video", _uiSettings.CatExtVideo),
        })
        {
            // Whitespace-only saved values count as unset and get the built-in list.
            _catTypeEdits[cat] = string.IsNullOrWhiteSpace(saved)
                ? Formatting.DefaultCategoryExtensions(cat)
                : saved!;
        }
        Raise(nameof(SaveCategoryTypesText));
        EditFolderFollowsLast = _uiSettings.FolderFollowsLastChoice;
        EditAutoStartOnAdd = _uiSettings.AutoStartOnAdd;
        EditResumeEnabled = _uiSettings.ResumeEnabled;
        EditBrowserIntegration = _uiSettings.BrowserIntegrationOn;
        EditConfirmDelete = _uiSettings.ConfirmBeforeDelete;
        EditDoubleClickOpens = _uiSettings.DoubleClickOpensFile;
        EditShowCompleteDialog = _uiSettings.ShowDownloadCompleteDialog;
        // Asked of the OS rather than loaded from settings: an installer or the
        // user can flip this behind the app's back, and showing a stored value
        // here is what made the switch look like it did nothing.
        EditLaunchAtStartup = StartupRegistration.IsEnabled();
        EditClipboardMonitor = _uiSettings.ClipboardMonitorEnabled;

        // The capture browsers are a space-separated list.
        var browsers = (string.IsNullOrWhiteSpace(Settings.CaptureBrowsers)
                ? DefaultCaptureBrowsers
                : Settings.CaptureBrowsers)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        EditCapChrome = browsers.Contains("chrome");
        EditCapEdge = browsers.Contains("edge");
        EditCapFirefox = browsers.Contains("firefox");
        EditCapBrave = browsers.Contains("brave");
        // Everything but the four above is carried through untouched rather
        // than dropped on the next save.
        _preservedCaptureBrowsers = browsers
            .Where(b => b is not ("chrome" or "edge" or "firefox" or "brave"))
            .ToArray();
        SetFolderActionMsg(null);
        ActiveModal = "settings";
        // The folder and category loads run without being awaited; the modal shows first and fills
        // in when they answer.
        _ = LoadSettingsFoldersAsync();
        _settingsCategories.Clear();
        // Off until LoadSettingsCategoriesAsync says otherwise.
        CategoryFoldersSupported = false;
        _ = LoadSettingsCategoriesAsync();

        _ = LoadProxySettingsAsync();
    }

    // The textbox contents normalised to the category default collapse back to
    // "no saved override" — so retyping the stock list must not store a useless
    // per-key value, the same as clearing the box does. A custom list is upper-cased and trimmed.
    private string? NormalizedCatEdit(string category)
    {
        if (_catTypeEdits.TryGetValue(category, out var edited))
        {
            // Extensions are tokens separated by spaces. A leading dot is dropped and the token is
            // upper-cased; for example " .zip  rar" becomes "ZIP RAR".
            var toks = edited.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var joined = string.Join(' ', toks.Select(x => x.Trim().TrimStart('.').ToUpperInvariant()));
            // An empty result and the stock list both store null, which means "use the category
            // default".
            return joined.Length == 0 || joined == Formatting.DefaultCategoryExtensions(category) ? null : joined;
        }
        // The category was never edited this session, so the saved override is kept as it is.
        return category switch
        {
            "compressed" => _uiSettings.CatExtCompressed,
            "documents" => _uiSettings.CatExtDocuments,
            "music" => _uiSettings.CatExtMusic,
            "video" => _uiSettings.CatExtVideo,
            _ => null,
        };
    }

    private void SaveUiSettings()
    {
        // The OS call is not part of the settings record. Written here rather
        // than into UiSettings because the registry is already the source of
        // truth this window reads it from — a second copy would drift, and the
        // user or an installer can change it behind the app's back.
        if (StartupRegistration.IsEnabled() != EditLaunchAtStartup)
            StartupRegistration.SetEnabled(EditLaunchAtStartup);

        var next = _uiSettings with
        {
            MinimizeToTray = EditMinimizeToTray,
            StartMinimizedToTray = EditStartMinimized,
            ShowTrayIcon = EditShowTrayIcon,
            NotificationsEnabled = EditNotificationsEnabled,
            NotifyOnCompleted = EditNotifyCompleted,
            NotifyOnFailed = EditNotifyFailed,
            NotifyOnDaemonDisconnect = EditNotifyDisconnect,
            AutoStartOnAdd = EditAutoStartOnAdd,
            ResumeEnabled = EditResumeEnabled,
            BrowserIntegrationOn = EditBrowserIntegration,
            ConfirmBeforeDelete = EditConfirmDelete,
            DoubleClickOpensFile = EditDoubleClickOpens,
            ShowDownloadCompleteDialog = EditShowCompleteDialog,
            FolderFollowsLastChoice = EditFolderFollowsLast,
            CatExtCompressed = NormalizedCatEdit("compressed"),
            CatExtDocuments = NormalizedCatEdit("documents"),
            CatExtMusic = NormalizedCatEdit("music"),
            CatExtVideo = NormalizedCatEdit("video"),
            ClipboardMonitorEnabled = EditClipboardMonitor,
        };
        // Records compare by value, so an unchanged draft skips the store write, the log entry,
        // and the notifications below.
        if (next == _uiSettings) return;

        var extTouched = next.CatExtCompressed != _uiSettings.CatExtCompressed
                      || next.CatExtDocuments != _uiSettings.CatExtDocuments
                      || next.CatExtMusic != _uiSettings.CatExtMusic
                      || next.CatExtVideo != _uiSettings.CatExtVideo;
        var trayChanged = next.ShowTrayIcon != _uiSettings.ShowTrayIcon;
        _uiSettings = next;
        _uiSettingsStore.Save(next);
        _uiLog.Log("settings_saved");
        // Only the concrete service exposes live settings; any other notification implementation
        // is left alone.
        if (_notifications is NotificationService ns)
            ns.Settings = NotificationSettings.FromUiSettings(next);
        // Category overrides are pushed only when one of the four lists actually changed.
        if (extTouched)
            Alvavan.UI.Services.Formatting.SetCategoryOverrides(
                next.CatExtCompressed, next.CatExtDocuments, next.CatExtMusic, next.CatExtVideo);

        Raise(nameof(ShowTrayIcon));
        Raise(nameof(StartMinimizedToTray));
        Raise(nameof(ClipboardWatchEnabled));
        if (trayChanged) TrayIconVisibilityChanged?.Invoke(next.ShowTrayIcon);
    }

    /// <summary>Raised when the tray-icon switch is saved, so the window can
    /// apply it immediately instead of on the next launch.</summary>
    public event Action<bool>? TrayIconVisibilityChanged;
    // The daemon's proxy settings, fetched when the settings modal opens and
    // kept so SaveSettingsAsync can tell whether the user changed them.
    private async Task LoadProxySettingsAsync()
    {
        if (IsDemoMode) return;

        try
        {
            var doc = await _client.GetProxySettingsAsync().ConfigureAwait(false);

            // A missing mode, or one that isn't a string, falls back to "system", which is the
            // same default OpenSettings puts in place first.
            var mode = doc.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? "system" : "system";
            var url = doc.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String
                ? u.GetString() ?? "" : "";
            var user = doc.TryGetProperty("username", out var us) && us.ValueKind == JsonValueKind.String
                ? us.GetString() ?? "" : "";
            // Only a JSON true counts; a missing field or any other value means no password is
            // stored.
            var hasPw = doc.TryGetProperty("has_password", out var hp) && hp.ValueKind == JsonValueKind.True;

            var bypass = new List<string>();
            if (doc.TryGetProperty("bypass", out var byp) && byp.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in byp.EnumerateArray())
                {
                    // Entries that aren't strings are skipped rather than failing the whole load.
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var s = item.GetString();
                        if (s is not null) bypass.Add(s);
                    }
                }
            }

            _dispatch(() =>
            {
                // The fetch can finish after the modal was closed or switched; writing into a
                // modal that is no longer open would seed stale values into the next session.
                if (ActiveModal != "settings") return;
                EditProxyMode = mode;
                EditProxyUrl = url;
                EditProxyUser = user;
                EditProxyBypass = string.Join(", ", bypass);
                ProxyHasStoredPassword = hasPw;
                // Left empty until the user types a new one: the daemon never
                // returns the old one, and an empty field then means "unchanged"
                // rather than "clear it".
                EditProxyPassword = null;

                // Fields are joined with NUL so no typed value can make two different combinations
                // produce the same key; ProxyChanged rebuilds it the same way from the trimmed,
                // normalised edits.
                _proxyLoaded = ($"{mode}\0{url}\0{user}\0{EditProxyBypass}", hasPw);

                // Keep the update path's copy fresh too, so an update check
                // goes through the user's configured network.
                Alvavan.UI.Services.UpdateProxy.Remember(new Alvavan.UI.Services.ProxyChoice(
                    mode, url, bypass, hasPw));
            });
        }
        catch
        {
            _uiLog.Log("proxy_settings_not_loaded");
        }

        await LoadRoutingStateAsync().ConfigureAwait(false);
    }

    private async Task LoadRoutingStateAsync()
    {
        try
        {
            var doc = await _client.GetDomesticRoutingAsync().ConfigureAwait(false);
            var enabled = doc.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True;
            // A count that is missing or not an unsigned integer reads as 0.
            var domains = doc.TryGetProperty("domain_count", out var d) && d.TryGetUInt64(out var dv) ? dv : 0UL;
            var v4 = doc.TryGetProperty("ipv4_prefixes", out var p4) && p4.TryGetUInt64(out var p4v) ? p4v : 0UL;
            var v6 = doc.TryGetProperty("ipv6_prefixes", out var p6) && p6.TryGetUInt64(out var p6v) ? p6v : 0UL;
            var date = doc.TryGetProperty("dataset_date", out var dt) && dt.ValueKind == JsonValueKind.String
                ? dt.GetString() ?? "" : "";

            _dispatch(() =>
            {
                // Same check as the proxy load: results arriving after the modal closed are
                // dropped.
                if (ActiveModal != "settings") return;
                EditDomesticRouting = enabled;
                // Records the enabled state the daemon reported.
                _routingLoaded = enabled;
                // Lists count as loaded only when there is at least one domain and at least one
                // IPv4 or IPv6 prefix; for example 12000 domains with 0 + 0 prefixes still reads
                // as missing.
                RoutingListsLoaded = domains > 0 && (v4 + v6) > 0;
                RoutingListSummary = RoutingListsLoaded
                    ? string.Format(T.StRoutingListFmt, LocalizeDigits(domains.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)),
                        LocalizeDigits((v4 + v6).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)), LocalizeDigits(date))
                    : "";
            });
        }
        catch
        {
            _uiLog.Log("routing_state_not_loaded");
        }
    }

    private string LocalizeDigits(string latin) => Alvavan.UI.Services.PersianDigits.Localize(latin, _langInfo.UsesPersianDigits);

    private bool ProxyChanged()
    {
        // Nothing was loaded from the daemon (demo mode, load failure, or the modal closed before
        // the answer arrived), so proxy settings are never reported as changed and never validated
        // on save.
        if (_proxyLoaded is not { } loaded) return false;
        var now = $"{EditProxyMode}\0{EditProxyUrl.Trim()}\0{EditProxyUser.Trim()}\0{NormalisedBypass()}";
        // A non-null password always counts as a change, even if the other fields match, because
        // the daemon never returns the stored one to compare against.
        return now != loaded.Key || EditProxyPassword != null;
    }

    private string NormalisedBypass()
        => string.Join(", ", EditProxyBypass.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private async Task SaveSettingsAsync()
    {
        // UI-only preferences are saved first and take effect even when the daemon steps below are
        // skipped or fail.
        SaveUiSettings();

        if (IsDemoMode)
        {
            SetActionError(t => t.DemoActionNote);
            _dispatch(() =>
            {
                ActiveModal = null;
                SetSettingsMsg(false);
            });
            return;
        }

        // An invalid retry default stops the save and leaves the modal open; the UI preferences
        // above have already been stored.
        if (!IsRetryDefaultsValid)
        {
            SetActionError(t => t.RetryDefaultsInvalidMsg);
            return;
        }

        if (ProxyChanged())
        {
            // Checked up front, where a test can reach it, rather than inside
            // the guarded region below.
            string? problem = ProxyValidationMessage;
            // Only a proxy the user actually edited is validated, so a stored proxy that fails
            // today's rules doesn't block saving unrelated settings.
            if (problem is not null) { SetActionError(_ => problem); return; }
        }

        var maxChanged = EditMaxConcurrent != (int)Settings.MaxConcurrentDownloads;
        var connectionsChanged = Settings.MaxConnectionsPerDownload == 0
            ? EditMaxConnections != 8
            : EditMaxConnections != (int)Settings.MaxConnectionsPerDownload;

        var editedTypes = EditCaptureFileTypes.Trim();
        // A blank edit is never sent, so clearing the box keeps the current rules instead of
        // wiping them. The comparison ignores case, so changing only the case is not a change.
        var typesChanged = !string.IsNullOrWhiteSpace(editedTypes)
            && !string.Equals(editedTypes, string.IsNullOrWhiteSpace(Settings.CaptureFileTypes)
                ? DefaultCaptureFileTypes
                : Settings.CaptureFileTypes, StringComparison.OrdinalIgnoreCase);
        var editedSites = EditCaptureSiteExclusions.Trim();
        // Site exclusions, unlike file types, may be saved empty; clearing the box is a real
        // change.
        var sitesChanged = !string.Equals(editedSites, Settings.CaptureSiteExclusions.Trim(),
            StringComparison.OrdinalIgnoreCase);

        // The checked browsers plus every preserved value beyond the four shown.
        // The separator stays a single space to match everything else written there.
        var editedBrowsers = string.Join(' ',
            new[]
            {
                EditCapChrome ? "chrome" : null,
                EditCapEdge ? "edge" : null,
                EditCapFirefox ? "firefox" : null,
                EditCapBrave ? "brave" : null,
            }
            .Where(b => b is not null)
            .Concat(_preservedCaptureBrowsers));
        var savedBrowsers = string.IsNullOrWhiteSpace(Settings.CaptureBrowsers)
            ? DefaultCaptureBrowsers
            : Settings.CaptureBrowsers.Trim();
        // Order-insensitive comparison.
        var browsersChanged = !new HashSet<string>(
                editedBrowsers.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase)
            .SetEquals(savedBrowsers.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // Kilobytes are decimal here (1 KB = 1000 bytes), matching the division in OpenSettings;
        // for example 250 becomes 250000 bytes. Zero or a negative value both mean "no limit" and
        // map to 0.
        var newSpeedBytes = (ulong)(EditSpeedLimitKb <= 0 ? 0 : EditSpeedLimitKb * 1000L);
        var speedChanged = newSpeedBytes != Settings.SpeedLimitBytes;

        var suspendChanged = EditQueueSuspended != Settings.QueueSuspended;

        // Queue-wide retry defaults.
        var retryDefaultsChanged = EditDefaultAutoRetry != Settings.DefaultAutoRetryEnabled
            || EditDefaultMaxRetries != Settings.DefaultMaxRetries;

        // Each daemon call is made only for a setting that changed, so an untouched form makes no
        // calls.
        await GuardAsync(async () =>
        {
            // After each call that succeeded, Settings takes the sent value, so reopening the
            // form (and the scheduler's slider) shows it.
            if (maxChanged)
            {
                await _client.SetMaxConcurrentDownloadsAsync((uint)EditMaxConcurrent);
                _dispatch(() => Settings.MaxConcurrentDownloads = (uint)EditMaxConcurrent);
            }

            if (connectionsChanged)
            {
                await _client.SetMaxConnectionsPerDownloadAsync((uint)EditMaxConnections);
                _dispatch(() => Settings.MaxConnectionsPerDownload = (uint)EditMaxConnections);
            }

            if (typesChanged || sitesChanged || browsersChanged)
            {
                await _client.SetCaptureRulesAsync(typesChanged ? editedTypes : null, sitesChanged ? editedSites : null,
                    browsersChanged ? editedBrowsers : null);
                _dispatch(() =>
                {
                    if (typesChanged) Settings.CaptureFileTypes = editedTypes;
                    if (sitesChanged) Settings.CaptureSiteExclusions = editedSites;
                    if (browsersChanged) Settings.CaptureBrowsers = editedBrowsers;
                });
            }

            // An unchanged "no limit" is never sent, and a change that lands on 0 is only sent
            // when a limit was set before.
            if (speedChanged && (newSpeedBytes > 0 || Settings.SpeedLimitBytes > 0))
            {
                await _client.SetSpeedLimitAsync(newSpeedBytes);
                _dispatch(() => Settings.SpeedLimitBytes = newSpeedBytes);
            }

            if (suspendChanged)
            {
                await _client.SetQueueSuspendedAsync(EditQueueSuspended);
                _dispatch(() => Settings.QueueSuspended = EditQueueSuspended);
            }

            if (retryDefaultsChanged)
            {
                await _client.SetRetryDefaultsAsync(EditDefaultAutoRetry, EditDefaultMaxRetries);
                _dispatch(() =>
                {
                    Settings.DefaultAutoRetryEnabled = EditDefaultAutoRetry;
                    Settings.DefaultMaxRetries = EditDefaultMaxRetries;
                });
            }

            // An empty password field, like a null one, keeps the stored password.
            if (ProxyChanged())
                await _client.SetProxySettingsAsync(EditProxyMode, EditProxyUrl.Trim(), EditProxyUser.Trim(),
                    string.IsNullOrEmpty(EditProxyPassword) ? null : EditProxyPassword,
                    EditProxyBypass.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

            if (EditDomesticRouting != (_routingLoaded ?? Settings.DomesticRoutingEnabled))
            {
                await _client.SetDomesticRoutingAsync(EditDomesticRouting);
                _dispatch(() => Settings.DomesticRoutingEnabled = EditDomesticRouting);
            }

            await SaveSettingsCategoriesAsync();
        }).ConfigureAwait(false);

        // The modal closes after the guarded block, whether or not a daemon call failed.
        _dispatch(() =>
        {
            ActiveModal = null;
            SetSettingsMsg(false);
        });
    }

    public bool IsBugReportVisible => ActiveModal == "bugreport";

    // Shown INSIDE the Bug report screen, before anything mentions a file.
    public string BugReportPrivacyText =>
        "This report is saved locally. It does not include full URLs, cookies, tokens, passwords, or private file paths. You can review the file before sharing it.";

    public string BugReportPreview
    {
        get => _bugReportPreview;
        private set => Set(ref _bugReportPreview, value);
    }

    /// <summary>
    /// Attach the save-dialog bridge. First attach wins: the view owns it for the
    /// lifetime of the process, and a second window's VM must not displace it.
    /// </summary>
    public void AttachFileSaver(IFileSaver saver)
    {
        // Later calls are ignored once a saver is attached.
        _fileSaver ??= saver;
    }

    private (string app, string user) BugReportSummaries()
    {
        // ui_version is the UI's own assembly version.
        var uiVersion = typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        var app =
            $"app: ALVAVAN UI\n" +
            $"ui_version: {uiVersion}\n" +
            $"os: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}\n" +
            $"demo_mode: {IsDemoMode}";

        var s = Settings;
        // Only counts, flags and limits go in; no URLs, paths or file names.
        var user =
            $"max_concurrent_downloads: {s.MaxConcurrentDownloads}\n" +
            $"speed_limit_bytes: {s.SpeedLimitBytes}\n" +
            $"queue_suspended: {s.QueueSuspended}\n" +
            $"default_auto_retry_enabled: {s.DefaultAutoRetryEnabled}\n" +
            $"default_max_retries: {s.DefaultMaxRetries}\n" +
            $"downloads_in_view: {Downloads.Count}";
        return (app, user);
    }
}
