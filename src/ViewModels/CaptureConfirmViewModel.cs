using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// The browser-capture confirm dialog: the
/// filename (editable), the auto-probed size, the category the name picked (or a manual
/// override), the destination folder, and the three actions — Start now / Later / Cancel.
/// State lives in the daemon until an action lands; the dialog is a thin
/// view over the pending capture.
/// </summary>
public sealed class CaptureConfirmViewModel : ViewModelBase
{
    /// <summary>Saved-download categories offered in the dropdown, in display order
    /// — the wire keys are fixed (Auto has none); only the labels localize.</summary>
    private static readonly string?[] CategoryKeys = [null, "compressed", "documents", "music", "programs", "video", "pictures"];

    /// <summary>Sites whose pages are ambiguous (a long post, a gallery) and so need the
    /// probe to confirm a real media URL.</summary>
    private static readonly string[] MediaHosts =
    [
        "youtube.com", "youtu.be", "music.youtube.com", "vimeo.com", "dailymotion.com",
        "twitch.tv", "tiktok.com", "instagram.com", "facebook.com", "fb.watch",
        "twitter.com", "x.com", "soundcloud.com", "aparat.com", "reddit.com", "bilibili.com",
    ];

    /// <summary>Throwaway file CDNs on a media site's domain — served by that site but holding
    /// an ordinary, downloadable file, not a video. Match before <see cref="MediaHosts"/>, the
    /// same precedence the desktop client keeps.</summary>
    private static readonly string[] MediaHostFileCdns = ["asset.aparat.com"];

    private readonly DaemonClient _client;
    private readonly IUiLogService _log;
    private readonly IUiSettingsStore _settingsStore;
    private IFolderPicker? _folderPicker;
    private readonly Action<Action> _dispatch;
    private ulong _captureId;
    private Func<UiStrings, string>? _sizeTextFactory;
    private string _selectedCategory;
    private bool _settingCategoryProgrammatically;
    private bool _categoryChosenByUser;
    private bool _folderPickedByUser;
    private bool _folderRemembered;
    /// <summary>The file's served Content-Type from the size probe,
    /// the content signal for a stream without a filename extension; null if not yet known.</summary>
    private string? _probedContentType;
    /// <summary>The earlier download of the same file, if one exists;
    /// null = none found. Drives the inline "previous
    /// download" row.</summary>
    private PreviousDownloadDto? _previous;
    /// <summary>Generation guard for the async <see cref="CheckPreviousAsync"/> lookup:
    /// a slower earlier probe must not overwrite a newer one's answer.</summary>
    private int _previousSeq;
    private string _filename = "";
    private string _extBadge = "FILE";
    private string _probeUrl = "";
    private string _urlDisplay = "";
    private string _whyText = "";
    private string _saveDir = "";
    private bool _rememberPath;
    private string? _errorMsg;
    private bool _busy;
    private bool _isMedia;
    private string? _mediaTitle;
    private bool _mediaFormatsLoading;
    private IReadOnlyList<MediaFormatChoice> _mediaFormats = Array.Empty<MediaFormatChoice>();
    private MediaFormatChoice? _selectedFormat;
    private string? _preselectFormat;
    private string? _preselectLabel;

    /// <summary>The stable daemon error for a media request the operator switched off
    /// — see <see cref="MediaDownloadDisabled"/>.</summary>
    public const string DownloadDisabledCode = "media_refused:download_disabled";

    private bool _mediaDownloadDisabled;

    public CaptureConfirmViewModel(
        DaemonClient client,
        IUiLogService log,
        IUiSettingsStore settingsStore,
        UiStrings strings,
        FlowDirection flowDirection,
        Action<Action>? dispatch = null)
    {
        _client = client;
        _log = log;
        _settingsStore = settingsStore;
        // Defaults to posting onto the Avalonia UI thread; an injected dispatcher replaces that,
        // so every async reply below reaches bound state through this one delegate.
        _dispatch = dispatch ?? (a => Dispatcher.UIThread.Post(a));
        T = strings;
        FlowDirection = flowDirection;
        // Start and Later re-query their CanExecute when MediaDownloadDisabled flips, so both
        // buttons grey out together; Cancel and Show stay available.
        StartCommand = RelayCommand.FromAsync(StartAsync, () => !MediaDownloadDisabled);
        LaterCommand = RelayCommand.FromAsync(LaterAsync, () => !MediaDownloadDisabled);
        CancelCommand = RelayCommand.FromAsync(CancelAsync);
        ShowPreviousCommand = RelayCommand.FromAsync(ShowPreviousAsync);
        Categories = CategoryLabels(strings);
        // The initial label is Programs, not Auto, until SetCapture preselects from the filename;
        // this runs through the field, so it never counts as a user choice.
        _selectedCategory = strings.Programs;
        // A static event roots this instance until Detach runs, so every discard path must call
        // Detach.
        UiCulture.LanguageChanged += OnAppLanguageChanged;
    }

    public UiStrings T { get; private set; }
    public FlowDirection FlowDirection { get; private set; }

    /// <summary>Language switched while the capture dialog is open: re-read the catalog and
    /// refresh every bound string in place (<see cref="Raise"/> with an empty name signals a
    /// full refresh — Avalonia treats that as a PropertiesChanged(null) and re-reads all
    /// bound values; the window's RTL/LTR text alignment is window-level and reapplied by
    /// MainWindow). The strings live on <see cref="HostViewModel"/> and survive a dialog
    /// close/reopen, so they must not keep the previous language — the view re-reads
    /// <see cref="T"/>/<see cref="FlowDirection"/> on every show (MainWindow,
    /// ShowCaptureDialogAsync).</summary>
    /// <remarks>Dispatched: the capture dialog lives in its own window, and binding
    /// updates fired off the UI thread are not
    /// supported. A language switch also re-translates the category list; the user's
    /// CHOICE (an index into the non-Auto entries) is kept, with the same
    /// programmatic-vs-chosen split as the dropdown itself.</remarks>
    private void OnAppLanguageChanged()
    {
        _dispatch(() =>
        {
            // Capture the position before the labels are rebuilt: after the swap the old-language
            // label no longer matches any entry.
            var selectedIndex = -1;
            for (var i = 0; i < Categories.Count; i++)
            {
                if (Categories[i] == SelectedCategory) { selectedIndex = i; break; }
            }

            T = UiStrings.For(UiCulture.Lang);
            FlowDirection = UiCulture.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            Categories = CategoryLabels(T);
            // Written to the field rather than the property so the relabel neither marks a user
            // choice nor triggers another destination preview. An index outside the new list falls
            // back to Programs.
            _selectedCategory = selectedIndex >= 0 && selectedIndex < Categories.Count
                ? Categories[selectedIndex]
                : T.Programs;

            // An empty name makes every binding re-read, including T, FlowDirection, SizeText and
            // the previous-download strings, which are computed from T.
            Raise(string.Empty);
        });
    }

    /// <summary>Detach from the <see cref="UiCulture.LanguageChanged"/> static event — call
    /// when the per-capture view-model is discarded (every close path: the
    /// dialog's OnCloseRequested, external close, reattach replace). Without it the static
    /// event roots the dead view-model and every later capture's — the same leak family
    /// as the tray handlers.</summary>
    public void Detach() => UiCulture.LanguageChanged -= OnAppLanguageChanged;

    /// <summary>Bind the native folder picker (set by the window that hosts this dialog).</summary>
    public void AttachPicker(IFolderPicker picker) => _folderPicker = picker;

    /// <summary>Raised to close the dialog, e.g. the capture was taken elsewhere.</summary>
    public event Action? CloseRequested;

    /// <summary>Raised after a Start-now confirm whose reply carried the download's id: the
    /// host opens that download's progress dialog on the window that asked for it, so the
    /// dialog follows focus onto the main window instead of dying with its owner window.</summary>
    public event Action<ulong>? DownloadStarted;

    public RelayCommand StartCommand { get; }
    public RelayCommand LaterCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>The daemon's id for the pending capture (0 before one is shown).</summary>
    public ulong CaptureId => _captureId;

    public string Filename
    {
        get => _filename;
        // DisplayFilename and SavePathDisplay are derived from Filename, so they are raised
        // alongside it.
        private set { if (Set(ref _filename, value)) { Raise(nameof(DisplayFilename)); Raise(nameof(SavePathDisplay)); } }
    }

    /// <summary>The filename's display form — a middle ellipsis when long (the full name is in
    /// the tooltip and the save-path line; see <see cref="Formatting.MiddleEllipsis"/>).
    /// A long URL ID is unreadable dead-centre and bloats the window.</summary>
    public string DisplayFilename => Formatting.MiddleEllipsis(Filename, 56, 22);

    /// <summary>The 2–4-char icon badge: the filename's extension, uppercased, else "FILE".</summary>
    public string ExtBadge
    {
        get => _extBadge;
        private set => Set(ref _extBadge, value);
    }

    /// <summary>The size meta: "Unknown" until the probe returns, then the formatted total.</summary>
    public string SizeText => _sizeTextFactory?.Invoke(T) ?? "";

    private void SetSizeText(Func<UiStrings, string> text)
    {
        // A factory rather than a fixed string, so a language change re-renders "Unknown" or the
        // byte count in the new language.
        _sizeTextFactory = text;
        Raise(nameof(SizeText));
        // ShowSizeRow is raised here as well so the row re-evaluates whenever the size text
        // changes.
        Raise(nameof(ShowSizeRow));
    }

    /// <summary>The capture URL, query redacted; full URL is in the tooltip.</summary>
    public string UrlDisplay
    {
        get => _urlDisplay;
        private set => Set(ref _urlDisplay, value);
    }

    /// <summary>The saved-download category dropdown labels, coded order
    /// — localized here; <see cref="CategoryKeys"/> maps a
    /// chosen label back to its wire key.</summary>
    public IReadOnlyList<string> Categories { get; private set; }

    private static string[] CategoryLabels(UiStrings t) =>
        [t.CapAuto, t.Compressed, t.Documents, t.Music, t.Programs, t.Video, t.Pictures];

    /// <summary>The category dropdown. Only <i>user</i> picks count as overrides — the
    /// programmatic suggestions from <see cref="PreselectCategory"/> and the daemon
    /// preview never set the flag.</summary>
    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // An unchanged value does nothing. A programmatic write stores the label but returns
            // before the override flag, the log entry and the new preview.
            if (!Set(ref _selectedCategory, value) || _settingCategoryProgrammatically)
                return;
            _categoryChosenByUser = true;
            _log.Log("capture_category_chosen", null);
            // A user pick re-asks the daemon, sending this label's key as the category, so the
            // folder and Why line follow the choice.
            _ = RefreshDestinationAsync(_captureId);
        }
    }

    /// <summary>Programmatic (non-override) category token. Callers outside the destination
    /// preview path also use this only when `_categoryChosenByUser` is false; it is
    /// not a general second write API.</summary>
    private void PreselectCategory(string label)
    {
        // The flag is set only for this synchronous setter call; finally clears it even if a
        // change handler throws, so later user picks still register.
        _settingCategoryProgrammatically = true;
        try { SelectedCategory = label; }
        finally { _settingCategoryProgrammatically = false; }
    }

    /// <summary>The user's category override as the wire key, or null when the dropdown is on
    /// Auto — an unchanged dropdown sends null so the daemon's own categorization rules
    /// apply; a changed one is an override for this confirm.</summary>
    public string? ExplicitCategoryKey
    {
        get
        {
            // A dropdown the user never touched sends null even when it shows a suggestion,
            // leaving categorization to the daemon.
            if (!_categoryChosenByUser)
                return null;
            var index = -1;
            for (var i = 0; i < Categories.Count; i++)
            {
                if (Categories[i] == SelectedCategory) { index = i; break; }
            }
            // Labels and CategoryKeys share one order, so a label's index is its key's index.
            // Index 0 is Auto, whose key is null, so picking Auto explicitly also sends null.
            if (index < 0 || index >= CategoryKeys.Length)
                return null;
            return CategoryKeys[index];
        }
    }

    /// <summary>The explicit save folder, or null to let the daemon decide: native/seeded
    /// folders and the remembered capture folder send <c>save_dir</c>; the Auto
    /// placeholder path does NOT — <see cref="DaemonClient.PreviewDestinationAsync"/> relays it as its
    /// folder suggestion, so Start-now resolves to the SAME per-category folder
    /// the Folder line showed, never silently root. The
    /// effective folder is still the daemon's call and reported back after the start.</summary>
    public string? ExplicitSaveDir =>
        _folderPickedByUser || _folderRemembered ? NullIfEmpty(SaveDir) : null;

    /// <summary>The daemon-composed <c>why</c> sentence for the dialog: the
    /// category preview's reason translated via <see cref="DownloadItemViewModel.CategoryReasonTextFor"/>
    /// — the same builders the download detail shows, so the wording never forks. Set by
    /// <see cref="RefreshDestinationAsync"/> from <c>/downloads/destination/preview</c>'s
    /// reason plus the two dialog-only sentences; shown as the tooltip AND the always-visible
    /// line above the name. Empty while the lookup is in flight or for the daemon's own
    /// working folder → the Why row stays hidden.</summary>
    public string WhyText
    {
        get => _whyText;
        private set { if (Set(ref _whyText, value)) Raise(nameof(HasWhy)); }
    }

    /// <summary>
    /// Reads the field, so an empty WhyText hides the row.
    /// </summary>
    public bool HasWhy => _whyText.Length > 0;

    // --- "Previous download" row.
    //     Autonomous, NON-BLOCKING: it never gates Start/Later/Cancel.

    public RelayCommand ShowPreviousCommand { get; }

    /// <summary>True when an earlier download of the same file was found — its row shows.</summary>
    public bool HasPrevious => _previous is not null;

    /// <summary>The row's title: the earlier download finished (green) vs still in the list
    /// (warn).</summary>
    public string PreviousTitle => _previous is null ? ""
        : (_previous.IsCompleted ? T.CapPrevDone : T.CapPrevInList);

    /// <summary>The earlier download's saved file name.</summary>
    public string PreviousName => _previous?.Filename ?? "";

    /// <summary>The row's meta line: when it finished · which captured link (when the earlier
    /// one differs) · no longer at its save path (completed but file gone).</summary>
    public string PreviousMeta
    {
        get
        {
            if (_previous is null)
                return "";
            var parts = new List<string>();
            // A completion time is shown only for a completed download; an unfinished one has no
            // date part.
            if (_previous.IsCompleted && _previous.CompletedAt is { } at)
                parts.Add(LocalizedDate.Format(at));
            if (!_previous.IsSameLink)
                parts.Add(T.CapPrevOtherLink);
            if (_previous.IsCompleted && !_previous.FilePresent)
                parts.Add(T.CapPrevGone);
            // With all three parts present this reads, for example, "<date> · <other link> ·
            // <gone>"; with none it is empty and HasPreviousMeta hides the line.
            return string.Join(" · ", parts);
        }
    }

    public bool HasPreviousMeta => PreviousMeta.Length > 0;

    /// <summary>The row's Show action exists only for a completed download whose file is still
    /// saved — an in-progress one shows no action, like the highlighted row on Completed.</summary>
    public bool CanShowPrevious => _previous is { IsCompleted: true, FilePresent: true };

    private void SetPrevious(PreviousDownloadDto? previous)
    {
        // A single swap, then every dependent property is raised, so the row never shows a mix of
        // old and new values.
        _previous = previous;
        Raise(nameof(HasPrevious));
        Raise(nameof(PreviousTitle));
        Raise(nameof(PreviousName));
        Raise(nameof(PreviousMeta));
        Raise(nameof(HasPreviousMeta));
        Raise(nameof(CanShowPrevious));
    }

    /// <summary>Ask the daemon whether this file was already downloaded (the probe's ETag + Content-Length,
    /// or the URL, matched against the download history) and show or hide the inline
    /// "previous download" row. Autonomous and non-blocking: it never gates or delays the
    /// dialog's own actions, and a stale answer (the user moved to another capture, or a
    /// newer probe finished first) is dropped.</summary>
    private async Task CheckPreviousAsync(
        ulong forCaptureId, string url, string? finalUrl, string? filename, long? totalSize, string? etag)
    {
        // Taken before the await and compared on return: only the latest lookup may write the row.
        // Example: lookup 1 from SetCapture and lookup 2 after the size probe; if lookup 1 returns
        // last, seq is 1 against _previousSeq 2 and its answer is dropped.
        var seq = ++_previousSeq;
        // Finds the known list of earlier copies —
        // the row surfaces the newest; nothing else consumes the rest here.
        PreviousDownloadDto? first = null;
        try
        {
            var prior =
                await _client.FindPreviousDownloadsAsync(url, finalUrl, filename, totalSize, etag)
                    .ConfigureAwait(false);
            // Only the first entry is used; an empty list clears the row.
            first = prior.Count > 0 ? prior[0] : null;
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // No previous-download signal: leave the row hidden.
        }

        _dispatch(() =>
        {
            // Both checks run on the UI thread, because _captureId and _previousSeq are read here
            // after the await resumed off it.
            if (_captureId != forCaptureId || seq != _previousSeq)
                return; // a newer capture, or a newer probe, superseded this answer
            // Logs only when the match is new, so a repeat lookup that finds the same download
            // does not log twice.
            if (first is not null && _previous?.DownloadId != first.DownloadId)
                _log.Log("capture_previous_found", first.MatchKind);
            SetPrevious(first);
        });
    }

    /// <summary>The row's Show action: reveal the earlier download's saved file — open its
    /// containing folder with it selected.</summary>
    private async Task ShowPreviousAsync()
    {
        // Copied into a local so a capture switch during the await cannot change which record the
        // catch block marks as gone.
        var previous = _previous;
        // Repeats the CanShowPrevious rule, so a stale command call on a missing or unfinished
        // download does nothing.
        if (previous is not { IsCompleted: true, FilePresent: true })
            return;
        try
        {
            await _client.RevealDownloadFileAsync(previous.DownloadId).ConfigureAwait(false);
            _log.Log("capture_previous_revealed", null);
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // The daemon's error says the file is gone after all: refresh the row's meta to say so
            // in place. An unreachable daemon says nothing about the file, so the row stays.
            if (ex is DaemonErrorException)
                _dispatch(() => SetPrevious(previous with { FilePresent = false }));
        }
    }

    /// <summary>Ask the daemon for the CATEGORY-aware destination preview
    /// and install WHOLLY daemon-owned answers for the folder and category — relayed
    /// verbatim. The UI invents NO folder or category:
    /// the folder field shows the daemon's category folder (with a MATERIALIZED
    /// Programs/<host> layout only when the user's chosen root exposes one — a
    /// non-materialized root bent by host is a ghost folder, so the preview shows the
    /// root until the download writes the subfolder on disk) and the category dropdown
    /// adopts the daemon's category (suggestion until the user picks one
    /// themselves). It also drives the WHY hint (the reason sentence the preview
    /// already carried, blank for the daemon's own working folder — no second
    /// round trip). Read-only — no Downloads row materializes; the folder the
    /// transfer actually uses is still the daemon's OWN resolution at confirm/start
    /// and reported back after. Fire-and-forget behind <see cref="CheckPreviousAsync"/>;
    /// a stale answer (the user moved to another capture) is dropped. The user's own
    /// picks (a folder Change / Browse, or a category choice) are never overwritten
    /// by a late preview.</summary>
    private async Task RefreshDestinationAsync(ulong forCaptureId)
    {
        // Id 0 means no capture has been shown yet; without a URL there is nothing to preview.
        if (forCaptureId == 0 || string.IsNullOrEmpty(_probeUrl))
            return;
        // The quiet variant is used because this runs on every refresh, and MediaSelection logs a
        // format-selected event on each call.
        var (quality, _, title) = MediaSelectionQuiet();
        DestinationPreviewDto? preview = null;
        try
        {
            preview = await _client
                .PreviewDestinationAsync(_probeUrl, Filename, ExplicitCategoryKey, _probedContentType,
                    quality, title)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // No preview signal: keep the seeded folder (the default or the
            // remembered capture location).
        }

        _dispatch(() =>
        {
            // A failed preview stays null and changes nothing, so the seeded folder, category and
            // an empty Why line remain.
            if (_captureId != forCaptureId || preview is null)
                return; // the user moved to another capture
            // A folder the user browsed to or a remembered one is never replaced by a late
            // preview.
            if (!_folderPickedByUser && !_folderRemembered)
                SaveDir = preview.Folder;
            if (!_categoryChosenByUser)
            {
                // A null category maps to index 0 (Auto). An unknown key gives -1 and leaves the
                // dropdown as it was.
                var idx = preview.Category is null
                    ? 0
                    : Array.IndexOf(CategoryKeys, preview.Category);
                if (idx >= 0 && idx < Categories.Count)
                    PreselectCategory(Categories[idx]);
            }

            // A reason with no sentence yields an empty string, which hides the Why row.
            WhyText = DownloadItemViewModel.CategoryReasonTextFor(preview.Reason, T) ?? "";
            _log.Log("capture_destination_previewed", preview.Reason);
        });
    }

    /// <summary>The destination folder (full path); the shown folder name is its basename.</summary>
    public string SaveDir
    {
        get => _saveDir;
        // SavePathDisplay combines this folder with the filename, so it is raised on every change.
        set { if (Set(ref _saveDir, value)) Raise(nameof(SavePathDisplay)); }
    }

    /// <summary>The password-manager-style "Save as" path preview: the folder and the
    /// (editable) filename combined — the destination line
    /// reads "Save as: <this>" so the user sees exactly where the file will land.</summary>
    public string SavePathDisplay => string.IsNullOrEmpty(SaveDir)
        ? Filename
        : Path.Combine(SaveDir, Filename);

    /// <summary>Remember this location for this kind of download: opt-in, off by
    /// default. When checked and the download is confirmed, the chosen folder is stored as
    /// the remembered capture folder; when off, the remembered folder is cleared.
    /// The per-capture folder Change/Browse stays exactly as-is — this only controls persistence.</summary>
    public bool RememberPath
    {
        get => _rememberPath;
        set => Set(ref _rememberPath, value);
    }

    /// <summary>An inline error from the last (re)confirm, else null.</summary>
    public string? ErrorMsg
    {
        get => _errorMsg;
        private set { if (Set(ref _errorMsg, value)) Raise(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMsg);

    /// <summary>True while a daemon round trip is in flight; disables the action buttons.</summary>
    public bool Busy
    {
        get => _busy;
        private set => Set(ref _busy, value);
    }

    /// <summary>True when the URL is a social-video page: the dialog then shows the media-format
    /// selector and hides the size row — never a raw `.mp4` that would
    /// archive only the muted video-only part of a muxed stream.</summary>
    public bool IsMedia
    {
        get => _isMedia;
        // Flipping media mode toggles the size row.
        private set { if (Set(ref _isMedia, value)) Raise(nameof(ShowSizeRow)); }
    }

    public bool ShowSizeRow => !IsMedia;

    /// <summary>The resolved title of a media page (YouTube/Vimeo/...) — the "what am I downloading" row.
    /// Empty until the probe returns, which leaves the row hidden.</summary>
    public string? MediaTitle
    {
        get => _mediaTitle;
        private set { if (Set(ref _mediaTitle, value)) Raise(nameof(HasMediaTitle)); }
    }

    public bool HasMediaTitle => !string.IsNullOrEmpty(MediaTitle);

    /// <summary>True while the format probe runs; the selector shows a loading state.</summary>
    public bool MediaFormatsLoading
    {
        get => _mediaFormatsLoading;
        private set => Set(ref _mediaFormatsLoading, value);
    }

    /// <summary>The media formats offered for this page: the curated presets, then the choices the
    /// site actually serves, each with a real name and size. Empty until the probe returns.</summary>
    public IReadOnlyList<MediaFormatChoice> MediaFormats
    {
        get => _mediaFormats;
        private set => Set(ref _mediaFormats, value);
    }

    /// <summary>True when the operator has switched media downloads off:
    /// the dialog shows the explanation and disables both confirm actions — the
    /// daemon would refuse them anyway, and Cancel discards the pending capture.</summary>
    public bool MediaDownloadDisabled
    {
        get => _mediaDownloadDisabled;
        private set
        {
            if (Set(ref _mediaDownloadDisabled, value))
            {
                StartCommand.RaiseCanExecuteChanged();
                LaterCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>The chosen media format for Start/Later; null = the daemon picks the site's
    /// best (video + audio) and offers no choice. Defaults to the first (best) preset.</summary>
    public MediaFormatChoice? SelectedFormat
    {
        get => _selectedFormat;
        set => Set(ref _selectedFormat, value);
    }

    /// <summary>(Re)load this dialog for a pending capture: filename, auto-probed size, category,
    /// destination folder.</summary>
    public void SetCapture(BrowserCaptureDto capture, string defaultSaveDir)
    {
        // Showing the same capture again is a no-op, so any in-flight probe answers and the user's
        // edits stay.
        if (_captureId == capture.Id)
            return; // already showing this one
        // Read before _captureId is overwritten; it only picks which open event is logged.
        var reopening = _captureId != 0; // a newer capture displaced the one on screen

        // Set first: every async answer compares against this id and drops replies for the capture
        // it replaces.
        _captureId = capture.Id;
        Filename = capture.SuggestedFilename ?? FilenameFromUrl(capture.Url);
        ExtBadge = BadgeFor(Filename);
        UrlDisplay = MainWindowViewModel.RedactQuery(capture.Url);
        // The override flags are cleared before the preselect and preview below so this capture
        // starts from suggestions; _folderRemembered is recomputed from settings further down.
        _categoryChosenByUser = false;
        _folderPickedByUser = false;
        _probedContentType = null;
        WhyText = "";
        // The filename's extension seeds the dropdown as the suggestion; the
        // download's own destination preview refines it later.
        PreselectCategory(CategoryFor(Filename));

        // A remembered CAPTURE folder pre-fills; otherwise the default folder.
        var remembered = _settingsStore.Load().CaptureSaveDir;
        // A blank or whitespace-only setting counts as none remembered.
        _folderRemembered = !string.IsNullOrWhiteSpace(remembered);
        SaveDir = _folderRemembered ? remembered! : defaultSaveDir;
        // The checkbox starts checked only when a remembered folder already exists, so confirming
        // without unchecking keeps it.
        RememberPath = _folderRemembered;
        ErrorMsg = null;
        SetSizeText(t => t.CapSizeUnknown);
        _probeUrl = capture.Url;
        // The previous capture's row is hidden at once instead of lingering until the lookup
        // returns.
        SetPrevious(null);

        // The row starts hidden (no lookup key yet); the probe's answer (an ETag
        // + total, or the URL) drives the real lookup. Never blocks the dialog.
        _ = CheckPreviousAsync(capture.Id, capture.Url, null, null, null, null);

        // Media: a social-media URL shows a quality selector instead of a
        // size, offering the site's own resolutions (the probe's numbers). The
        // browser add-on can classify media itself:
        // its capture carries the media flag and its OWN metadata, shown at once
        // instead of blanking until the yt-dlp probe returns — the probe still runs,
        // and still chooses when the browser sent no reliable metadata.
        IsMedia = IsMediaUrl(capture.Url);
        // The browser's format hint makes the capture media even when the host is not on the list.
        if (!IsMedia && !string.IsNullOrWhiteSpace(capture.MediaFormat))
            IsMedia = true;
        _preselectFormat = string.IsNullOrWhiteSpace(capture.MediaFormat) ? null : capture.MediaFormat;
        _preselectLabel = string.IsNullOrWhiteSpace(capture.MediaFormatLabel) ? null : capture.MediaFormatLabel;
        MediaTitle = string.IsNullOrWhiteSpace(capture.MediaTitle) ? null : capture.MediaTitle;
        // Choices from the previous capture are cleared before the new probe fills them.
        MediaFormats = Array.Empty<MediaFormatChoice>();
        SelectedFormat = null;
        // Reset for each capture; only a new media probe that the daemon refuses sets it again.
        MediaDownloadDisabled = false;
        // Media pages get the format probe, others the size probe, never both; so
        // _probedContentType stays null for media captures.
        if (IsMedia)
            _ = ProbeMediaFormatsAsync(capture.Id);
        else
            _ = ProbeSizeAsync(capture.Id);

        // The destination preview: the category preview — the daemon
        // computes the consensus category (save-as, Content-Type, extension, else Auto)
        // without creating a Downloads row, and the Folder line appears WITH that
        // resolution: no working-folder flash followed
        // by a switch. The media chips ride along so the PREVIEW's
        // verdict matches the SELECTED format's rendition.
        _ = RefreshDestinationAsync(capture.Id);

        if (reopening)
            _log.Log("browser_capture_dialog_updated_newest_wins", null);
        else
            _log.Log("browser_capture_dialog_opened", null);
    }

    /// <summary>Fill the size meta once the daemon's free HEAD follow-up returns the total (or
    /// settle on "Unknown" if it doesn't). Only for non-media captures — a media page shows a
    /// quality selector instead. Dropped if the user has already moved to another capture.</summary>
    private async Task ProbeSizeAsync(ulong forCaptureId)
    {
        long? total = null;
        string? etag = null;
        string? finalUrl = null;
        string? serverName = null;
        string? contentType = null;
        // The URL that was actually probed, for the history lookup below: its
        // redirect-followed final URL and the server-reported name matter for the
        // "already downloaded" check (the history lookup keys a captured download on
        // its REQUESTED final URL), and UrlDisplay is the redacted display form, not the
        // probed one.
        var probedUrl = _probeUrl;
        try
        {
            var response = await _client.ProbeUrlAsync(_probeUrl).ConfigureAwait(false);
            if (response.TryGetProperty("total_size", out var t) && t.ValueKind == JsonValueKind.Number)
                total = t.GetInt64();
            // The File-probe result, for "previous download" detection
            // — the ETag for a strong match, the FINAL (redirect-followed) URL and the
            // server-reported filename as the URL-based keys. File content only, like the size.
            etag = StringField(response, "etag");
            finalUrl = StringField(response, "final_url");
            serverName = StringField(response, "suggested_filename");
            // Served Content-Type — the content signal for a stream without an extension
            // and relayed with the confirm so the dispatch sees what was shown.
            if (response.TryGetProperty("content_type", out var ct) &&
                ct.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(ct.GetString()))
                contentType = ct.GetString();
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // No size signal — the dialog keeps "Unknown".
        }

        _dispatch(() =>
        {
            if (_captureId != forCaptureId)
                return; // the user has moved to another capture; don't stomp it
            _probedContentType = contentType;
            _log.Log("capture_size_known", total is not null ? "yes" : "no");
            // A known size is the first content signal: re-check "previous download"
            // with it — the ETag, the redirect-followed final URL, and the server
            // name. A stale answer for a superseded capture is
            // dropped inside, by the same generation guard.
            if (total is not null || etag is not null || finalUrl is not null)
                _ = CheckPreviousAsync(forCaptureId, probedUrl, finalUrl, serverName ?? Filename, total, etag);
            if (total is not null)
                SetSizeText(_ => UiCulture.Digits(Formatting.Bytes(total)));
            // A Content-Type alone (no size) still refines the consensus category: re-run the
            // preview so the dropdown adopts the media category before yt-dlp's label or the
            // extension. A user-chosen category is left as it is.
            if (_probedContentType is not null)
                _ = RefreshDestinationAsync(forCaptureId);
        });
    }

    /// <summary>A string field of the File probe's reply, or null when absent/blank.</summary>
    private static string? StringField(JsonElement obj, string name)
    {
        // TryGetProperty throws on anything but a JSON object, so other kinds return null first.
        if (obj.ValueKind != JsonValueKind.Object)
            return null;
        if (obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(v.GetString()))
            return v.GetString();
        return null;
    }

    /// <summary>For a media URL: ask the media site what it offers (daemon probe) and show the
    /// format choices; on failure no choices are listed.
    /// Dropped if the user has already moved to another capture.</summary>
    private async Task ProbeMediaFormatsAsync(ulong forCaptureId)
    {
        // Posted so the loading flag changes on the UI thread, and skipped if another capture is
        // already showing.
        _dispatch(() => { if (_captureId == forCaptureId) MediaFormatsLoading = true; });
        MediaProbeDto? probe = null;
        var downloadDisabled = false;
        try
        {
            var response = await _client.ProbeMediaFormatsAsync(_probeUrl).ConfigureAwait(false);
            probe = JsonSerializer.Deserialize<MediaProbeDto>(response, Models.Json.Options);
        }
        catch (DaemonErrorException ex) when (ex.Message == DownloadDisabledCode)
        {
            // The operator switched media downloads off: the
            // dialog explains that instead of offering a doomed quality choice.
            downloadDisabled = true;
        }
        catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
        {
            // No probe answer: no formats are listed.
        }

        _dispatch(() =>
        {
            if (_captureId != forCaptureId)
                return; // newer capture won
            MediaFormatsLoading = false;
            // Assigned on every reply, so a later successful probe re-enables Start and Later.
            MediaDownloadDisabled = downloadDisabled;
            if (downloadDisabled)
                _log.Log("capture_media_download_disabled", null);

            var choices = BuildChoices(probe);
            _log.Log("capture_media_formats_known", choices.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var list = choices.ToList();
            MediaFormatChoice? selected = null;
            var sel = _preselectFormat;
            if (!string.IsNullOrEmpty(sel))
            {
                // The browser's preselected format is matched by selector against the probed
                // choices.
                selected = list.FirstOrDefault(c => c.Selector == sel);
                if (selected is null)
                {
                    // When no probed choice matches, the browser's choice is added at the top,
                    // labelled by its own label or else by the selector, so its selection still
                    // goes with the confirm.
                    var titled = _preselectLabel is { Length: > 0 } pl ? pl : sel;
                    selected = new MediaFormatChoice(titled, sel, titled);
                    list.Insert(0, selected);
                }
            }
            MediaFormats = list;
            // Without a preselection the first entry wins, which is the first preset when the
            // probe returned any; an empty list leaves null, so the daemon picks.
            SelectedFormat = selected ?? (list.Count > 0 ? list[0] : null);
            _log.Log("capture_dialog_preselected_format", SelectedFormat?.Label ?? "none");
            // Show the title for the media rows if the static detection didn't have one.
            if (string.IsNullOrEmpty(MediaTitle) && probe?.Title is { Length: > 0 } title)
                MediaTitle = title;
        });
    }

    /// <summary>Build the ordered media format choices: the curated presets first, then the
    /// individual formats the site serves (each with its real name and size).</summary>
    private static List<MediaFormatChoice> BuildChoices(MediaProbeDto? probe)
    {
        var list = new List<MediaFormatChoice>();
        if (probe is null)
            return list;
        // Presets come before the site's own formats, so list[0] is a preset whenever any exist.
        foreach (var p in probe.Presets)
            list.Add(new MediaFormatChoice(p.Label, p.FormatSelector, p.Label));
        foreach (var f in probe.Formats)
            list.Add(new MediaFormatChoice(f.Label, f.FormatId, f.Label));
        return list;
    }

    /// <summary>True when the URL's host is (or is a subdomain of) a known media site.
    /// Keep the <see cref="MediaHosts"/>/<see cref="MediaHostFileCdns"/> list in
    /// sync with the browser add-on's media-host heuristic.</summary>
    public static bool IsMediaUrl(string url)
    {
        var host = HostOf(url);
        // The match is exact or on a dot boundary, so "notyoutube.com" does not count while
        // "m.youtube.com" does. Any host under a file CDN is excluded even though it also matches
        // a media host.
        return MediaHosts.Any(p => host == p || host.EndsWith("." + p, StringComparison.Ordinal))
               && !MediaHostFileCdns.Any(p => host == p || host.EndsWith("." + p, StringComparison.Ordinal));
    }

    private static string HostOf(string url)
    {
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        // Without "://" the whole string is treated as the authority-led remainder.
        var rest = schemeEnd >= 0 ? url[(schemeEnd + 3)..] : url;
        var authority = rest.Split('/', '?', '#')[0];
        var at = authority.LastIndexOf('@');
        // Drops any user-info before the last '@' so it cannot pose as the host.
        if (at >= 0) authority = authority[(at + 1)..];
        // Removes the port and lowercases, because the host comparisons above are ordinal.
        return authority.Split(':')[0].Trim().ToLowerInvariant();
    }

    /// <summary>Infer a filename from the capture URL: last non-empty path segment (decoded),
    /// or "download" when the path has none.</summary>
    public static string FilenameFromUrl(string url)
    {
        // The name is taken from the redacted URL; the path segments come before the query.
        var redacted = MainWindowViewModel.RedactQuery(url);
        var schemeEnd = redacted.IndexOf("://", StringComparison.Ordinal);
        var rest = schemeEnd >= 0 ? redacted[(schemeEnd + 3)..] : redacted;
        var pathStart = rest.IndexOf('/');
        if (pathStart < 0)
            return "download";
        var lastSegment = rest[(pathStart + 1)..]
            .Split('/')
            .LastOrDefault(s => !string.IsNullOrEmpty(s));
        if (string.IsNullOrEmpty(lastSegment))
            return "download";
        try
        {
            var decoded = Uri.UnescapeDataString(lastSegment!);
            // If decoding would produce a path separator, for example from "%2F", the raw segment
            // is kept so the name cannot point into another folder.
            return decoded.Contains('/') || decoded.Contains('\\') ? lastSegment! : decoded;
        }
        catch (Exception)
        {
            return lastSegment!;
        }
    }

    /// <summary>The 2–4-char icon badge: the filename's extension, uppercased, else "FILE".</summary>
    public static string BadgeFor(string filename)
    {
        var ext = Path.GetExtension(filename).TrimStart('.');
        // Extensions longer than four characters, such as "appimage", fall back to "FILE" so the
        // badge stays 2–4 characters.
        return ext.Length is > 0 and <= 4 ? ext.ToUpperInvariant() : "FILE";
    }

    /// <summary>The category label for a filename by its extension; Auto when none matches.</summary>
    public string CategoryFor(string filename)
    {
        // The matched extension is lowercased, so "ZIP" and "zip" give the same category.
        return Path.GetExtension(filename).TrimStart('.').ToLowerInvariant() switch
        {
            "zip" or "rar" or "tar" or "bz2" or "7z" or "gz" => T.Compressed,
            "pdf" or "doc" or "xls" or "ppt" or "txt" or "docx" or "xlsx" or "pptx" => T.Documents,
            "wav" or "aac" or "mp3" or "ogg" or "m4a" or "flac" => T.Music,
            "apk" or "exe" or "msi" or "dmg" or "appimage" => T.Programs,
            "mov" or "mp4" or "wmv" or "mkv" or "avi" or "webm" => T.Video,
            _ => T.CapAuto,
        };
    }

    /// <summary>Open the native folder picker; sets the destination on choice.</summary>
    public async Task PickFolderAsync()
    {
        if (_folderPicker is null) return;
        // A canceled pick returns null or blank and changes nothing.
        var chosen = await _folderPicker.PickFolderAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(chosen))
        {
            SaveDir = chosen!;
            // Marking the folder as picked keeps later previews from replacing it and makes
            // ExplicitSaveDir send it.
            _folderPickedByUser = true;
            WhyText = T.WhyUserFolder;
        }
    }

    private async Task StartAsync()
    {
        // The id is captured before the round trip so a newer capture arriving mid-call cannot
        // redirect this confirm.
        var id = _captureId;
        await GuardAsync(async () =>
        {
            _log.Log("capture_start_clicked", null);
            _log.Log("capture_confirm_started", null);
            var (quality, media, title) = MediaSelection();
            var response = await _client.ConfirmDownloadAsync(
                id,
                category: null,
                saveDir: ExplicitSaveDir,
                quality: quality,
                media: media,
                title: title,
                categoryToken: ExplicitCategoryKey,
                contentType: _probedContentType).ConfigureAwait(false);
            // Runs only after the confirm succeeded; a thrown confirm skips it in GuardAsync, so a
            // failed Start does not change the remembered folder.
            PersistRememberedFolder();
            _log.Log("capture_confirm_succeeded", null);
            _log.Log("browser_capture_dialog_confirmed", null);
            // When the confirm created the download the reply carries the Downloads
            // row's {download_id}, and Start-now means NOW — start that row explicitly
            // and log its outcome code. A reply with a
            // download id then has the host open that download's progress dialog.
            ulong? downloadId = null;
            if (response.TryGetProperty("download_id", out var idProp) &&
                idProp.ValueKind == JsonValueKind.Number)
            {
                downloadId = idProp.GetUInt64();
                _log.Log("explicit_start_requested", null);
                // A rejected or unreachable explicit start is logged but not shown: the confirm
                // already created the download, so the dialog still closes.
                try
                {
                    var start = await _client.StartDownloadNowAsync(downloadId.Value).ConfigureAwait(false);
                    _log.Log("explicit_start_result", StartResultCode(start));
                }
                catch (Exception ex) when (ex is DaemonErrorException or DaemonUnavailableException)
                {
                    _log.Log("explicit_start_result", "rejected");
                }
            }

            if (downloadId is not null)
            {
                _log.Log("progress_dialog_open_requested", null);
                // Raised before CloseRequested so the host can open the progress dialog before
                // this dialog's window goes away.
                DownloadStarted?.Invoke(downloadId.Value);
            }
            CloseRequested?.Invoke();
        }).ConfigureAwait(false);
    }

    /// <summary>The stable code set for the explicit-start chain
    /// — derived from the daemon's answer, never caller-private.</summary>
    public static string StartResultCode(JsonElement start)
    {
        // GetString throws when "status" holds a non-string JSON value.
        if (start.TryGetProperty("status", out var status) && status.GetString() == "started")
            return "started";
        // An absent reason, or one not listed below, is reported as plain "queued".
        var queueReason = start.TryGetProperty("reason", out var reason) ? reason.GetString() : null;
        return queueReason switch
        {
            "queue_suspended" => "queued_queue_suspended",
            "capacity" => "queued_capacity",
            _ => "queued",
        };
    }

    private async Task LaterAsync()
    {
        var id = _captureId;
        await GuardAsync(async () =>
        {
            var (quality, media, title) = MediaSelection();
            await _client.ConfirmDownloadAsync(
                id,
                category: null,
                saveDir: ExplicitSaveDir,
                quality: quality,
                media: media,
                title: title,
                categoryToken: ExplicitCategoryKey,
                contentType: _probedContentType,
                queuesOnly: true).ConfigureAwait(false);
            // Later confirms but starts nothing and raises no DownloadStarted; the daemon keeps
            // the row for later.
            PersistRememberedFolder();
            _log.Log("browser_capture_dialog_confirmed_later", null);
            CloseRequested?.Invoke();
        }).ConfigureAwait(false);
    }

    private async Task CancelAsync()
    {
        var id = _captureId;
        await GuardAsync(async () =>
        {
            await _client.CancelCaptureAsync(id).ConfigureAwait(false);
            _log.Log("browser_capture_dialog_dismissed", null);
            CloseRequested?.Invoke();
        }).ConfigureAwait(false);
    }

    /// <summary>Persist the dialog's choices that are remembered across captures, only on a
    /// confirmed Start-now/Later: the "Remember this location" capture-folder setting is UI-local;
    /// the per-kind save_dir + category remembered locations are daemon-owned, persisted entirely
    /// by the confirm above — nothing is written here for that pair.</summary>
    private void PersistRememberedFolder()
    {
        // After a confirm with the box checked, the current folder counts as remembered, so later
        // previews no longer replace it.
        if (RememberPath)
            _folderRemembered = true;
        var settings = _settingsStore.Load();
        var updated = settings with
        {
            CaptureSaveDir = RememberPath ? NullIfEmpty(SaveDir) : null,
        };
        // Records compare by value, so an unchanged setting skips the write.
        if (updated != settings)
            _settingsStore.Save(updated);
    }

    /// <summary>The (quality, media, title) chips to send with the confirm:
    /// a preset's quality id for curated rows, the site's own format id for the listed ones,
    /// (media, title) for every media capture, and nothing for non-media captures.</summary>
    private (string? Quality, string? Media, string? Title) MediaSelection()
    {
        if (!IsMedia)
            return (null, null, null);
        var title = string.IsNullOrWhiteSpace(MediaTitle) ? null : MediaTitle;
        if (SelectedFormat is null)
            return (null, null, title);
        // This logs each time a confirm sends a chosen format; MediaSelectionQuiet is the same
        // logic without the log.
        _log.Log("capture_format_selected", null);
        // Quality carries the selector and Media the label; a media capture without a selected
        // format sends only the title.
        return (SelectedFormat.Selector, SelectedFormat.Label, title);
    }

    private (string? Quality, string? Media, string? Title) MediaSelectionQuiet()
    {
        if (!IsMedia)
            return (null, null, null);
        var title = string.IsNullOrWhiteSpace(MediaTitle) ? null : MediaTitle;
        return SelectedFormat is not null
            ? (SelectedFormat.Selector, SelectedFormat.Label, title)
            : (null, null, title);
    }

    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>Run a daemon action with busy/error handling.</summary>
    private async Task GuardAsync(Func<Task> action)
    {
        // Busy stays true for the whole call, so the buttons stay disabled until the daemon
        // replies or fails.
        Busy = true;
        ErrorMsg = null;
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (DaemonErrorException ex)
        {
            // A failed call keeps the dialog open with the daemon's message inline; any other
            // exception type propagates.
            ErrorMsg = ex.Message;
        }
        catch (DaemonUnavailableException ex)
        {
            ErrorMsg = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}
