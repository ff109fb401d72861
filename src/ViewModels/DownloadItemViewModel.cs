using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Avalonia.Media;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// One download row. Mutable so the list poll updates it in place instead of
/// rebuilding it. Properties use <see cref="Set{T}"/> so only what changed fires.
/// </summary>
public sealed partial class DownloadItemViewModel : ViewModelBase
{
    // Backing fields (mutable content).
    private string _filename = "";
    private string _savePath = "";
    private string _url = "";
    private string _status = "queued";
    private long _downloadedBytes;
    private long? _totalBytes;
    private double _speedBps;
    private long _priority;
    private string? _errorCode;
    private string? _errorMessage;
    private long _segmentCount = 1;
    private bool _resumeCapable;
    private bool _segmentCapable;
    private bool _supportsRange;
    private ulong _speedLimitBytes;
    private string? _failureCategory;
    private long _retryCount;
    private long _maxRetries = 3;
    private long? _nextRetryAt;
    private bool _autoRetryEnabled = true;
    // True iff this row is a failed download whose destination file already exists on
    // disk — computed in RefreshDestinationExists(), never on a binding getter.
    private bool _destinationExistsFailure;
    private long? _probeMs;
    private string? _routeReason;

    // Thresholds (ms) for the per-row connection-quality chip.
    public const long ProbeGoodMaxMs = 150;
    public const long ProbeFairMaxMs = 500;
    private long _createdAt;
    private long? _startedAt;
    private long? _completedAt;
    private long? _updatedAt;
    private bool _isSelected;
    private bool _isChecked;
    private bool _isSmartMatch;
    private string? _daemonCategory;
    private string? _categoryReason;
    private bool _aiBadgeSeen;

    public DownloadItemViewModel(DownloadSummaryDto dto)
    {
        Id = dto.Id;
        // Status and byte counts are written to the fields before Apply so its setters see the DTO
        // values and raise nothing for them; Apply then overwrites them again from the same DTO.
        _status = dto.Status;
        _downloadedBytes = dto.DownloadedBytes;
        _totalBytes = dto.TotalBytes;
        Apply(dto);
        // Filename, SavePath and URL are assigned again after Apply, repeating what Apply already
        // set, so the row holds the DTO values whatever Apply's setters did.
        _filename = dto.Filename;
        _savePath = dto.SavePath;
        _url = dto.Url;
        // Builds the strip once at construction; _chunkFrontier starts at -1, so this first call
        // always fills all 30 cells.
        RebuildRowChunks();
    }

    public ulong Id { get; }
    public long NaturalOrder { get; set; }

    public string Filename { get => _filename; private set { if (Set(ref _filename, value)) Raise(nameof(DisplayFilename)); } }
    /// <summary>The filename capped for the list cell with a middle ellipsis — names
    /// that differ only at the end (episode numbers, version suffixes) stay told apart.</summary>
    public string DisplayFilename => Formatting.MiddleEllipsis(Filename, 84, 22);
    public string SavePath { get => _savePath; private set => Set(ref _savePath, value); }
    /// <summary>URL with any query string stripped — query strings are routinely
    /// tokens/credentials.</summary>
    public string UrlDisplay
    {
        get
        {
            var q = _url.IndexOf('?');
            return q < 0 ? _url : _url[..q];
        }
    }
    /// <summary>The raw source URL, query string intact.</summary>
    public string SourceUrl => _url;
    /// <summary>scheme://host/ of the source.
    /// "—" when the stored string isn't an absolute URI (a pasted magnet, say).</summary>
    public string OriginDisplay =>
        Uri.TryCreate(_url, UriKind.Absolute, out var u) ? $"{u.Scheme}://{u.Host}/" : "—";
    /// <summary>
    /// A public setter goes through RaiseDerived, which also rechecks the destination file and
    /// rebuilds the strip.
    /// </summary>
    public string Status { get => _status; set { if (Set(ref _status, value)) RaiseDerived(); } }
    public long DownloadedBytes { get => _downloadedBytes; set { if (Set(ref _downloadedBytes, value)) RaiseDerived(); } }
    public long? TotalBytes { get => _totalBytes; set { if (Set(ref _totalBytes, value)) RaiseDerived(); } }
    /// <summary>
    /// Only the speed texts depend on speed; the strip and the status flags don't, so RaiseDerived
    /// is not needed here.
    /// </summary>
    public double SpeedBps { get => _speedBps; set { if (Set(ref _speedBps, value)) { Raise(nameof(SpeedStr)); Raise(nameof(EtaStr)); } } }
    public long Priority { get => _priority; set { if (Set(ref _priority, value)) Raise(nameof(PriorityStr)); } }
    public string? ErrorCode { get => _errorCode; set => Set(ref _errorCode, value); }
    /// <summary>The engine's rendering of the failure.</summary>
    public string? ErrorMessage { get => _errorMessage; set => Set(ref _errorMessage, value); }
    public long SegmentCount { get => _segmentCount; set => Set(ref _segmentCount, value); }
    public bool ResumeCapable { get => _resumeCapable; set => Set(ref _resumeCapable, value); }
    public bool SegmentCapable { get => _segmentCapable; set => Set(ref _segmentCapable, value); }
    public bool SupportsRange { get => _supportsRange; set => Set(ref _supportsRange, value); }
    public ulong SpeedLimitBytes
    {
        get => _speedLimitBytes;
        set
        {
            if (Set(ref _speedLimitBytes, value))
            {
                Raise(nameof(HasSpeedLimit)); Raise(nameof(SpeedLimitStr));
                Raise(nameof(SpeedLimitDetailStr));
                Raise(nameof(ShowSpeedLimitChip)); Raise(nameof(ShowSpeedValue));
            }
        }
    }
    public bool HasSpeedLimit => SpeedLimitBytes != 0;
    /// <summary>Speed cap and speed share one column slot: a downloading row shows its
    /// speed, a capped row that is not downloading shows the cap chip in its place.</summary>
    public bool ShowSpeedLimitChip => HasSpeedLimit && !IsDownloading;
    public bool ShowSpeedValue => !ShowSpeedLimitChip;
    /// <summary>
    /// The prefix is added before digit localization, so the whole string goes through Digits.
    /// </summary>
    public string SpeedLimitStr => SpeedLimitBytes == 0 ? "" : UiCulture.Digits("≤ " + Formatting.Speed(SpeedLimitBytes));
    /// <summary>One line: value then unit, with LTR forced, so it reads the same
    /// at LTR and RTL.</summary>
    public string SpeedLimitDetailStr => SpeedLimitBytes == 0 ? "—" : UiCulture.LtrValue(UiCulture.Digits(Formatting.Speed(SpeedLimitBytes)));
    public string? FailureCategory { get => _failureCategory; set { if (Set(ref _failureCategory, value)) { Raise(nameof(FailureCategoryDisplay)); Raise(nameof(ErrorMessageDisplay)); } } }
    public long RetryCount { get => _retryCount; set => Set(ref _retryCount, value); }
    public long MaxRetries { get => _maxRetries; set => Set(ref _maxRetries, value); }
    public long? NextRetryAt { get => _nextRetryAt; set { if (Set(ref _nextRetryAt, value)) { Raise(nameof(IsWaitingForRetry)); Raise(nameof(ShowStatusText)); Raise(nameof(NextRetryStr)); } } }
    public bool AutoRetryEnabled { get => _autoRetryEnabled; set => Set(ref _autoRetryEnabled, value); }
    /// <summary>A failed download the daemon will retry by itself at <see cref="NextRetryAt"/>.</summary>
    public bool IsWaitingForRetry => IsFailed && NextRetryAt is not null;
    public bool ShowStatusText => !IsWaitingForRetry && !IsFileMissing;
    public bool CanRetry => IsFailed;
    public bool CanRenewLink => IsFailed || IsPaused;
    public string FailureCategoryDisplay => UiStrings.For(UiCulture.Lang).FailureLabel(FailureCategory);
    public bool IsDestinationExistsFailure => _destinationExistsFailure;
    /// <summary>The failure line for the active UI language. Returns <c>null</c> for an
    /// unknown or generic category — callers fall back to <see cref="ErrorMessage"/>.</summary>
    private string? LocalizedFailureText(bool longForm)
    {
        var t = UiStrings.For(UiCulture.Lang);
        // "Same name already exists" failure.
        if (IsDestinationExistsFailure)
            return longForm ? t.FcFileExistsMsg : t.FcFileExistsShort;
        // The generic label means "no translation for this bucket", not a real cause.
        var label = t.FailureLabel(FailureCategory);
        // An empty label or the generic one means "no translated cause", which sends callers to
        // the raw engine message.
        return label.Length > 0 && label != t.FcGeneric ? label : null;
    }
    /// <summary>What the card shows: the localized line when there is one, the
    /// engine's rendering otherwise.</summary>
    public string? ErrorMessageDisplay => LocalizedFailureText(true) ?? ErrorMessage;
    /// <summary>The localized form the in-app toast uses.</summary>
    public string? ErrorMessageToast => LocalizedFailureText(false) ?? ErrorMessage;
    /// <summary>The error code the toast appends to the raw engine message. Null when
    /// a localized cause is shown instead.</summary>
    public string? ErrorCodeToast
    {
        get
        {
            // Matches ErrorMessageToast: a code is only added when the raw engine text is what the
            // toast shows.
            if (LocalizedFailureText(false) is not null) return null;
            return ErrorCode;
        }
    }
    /// <summary>Recompute <see cref="_destinationExistsFailure"/> — only for a
    /// <c>failed</c>, <c>unknown</c>-category row with zero bytes downloaded.</summary>
    private void RefreshDestinationExists()
    {
        bool exists = false;
        // "unknown" is compared ordinally and is case-sensitive; any other category, or any bytes
        // written, means a failure from some other cause.
        if (IsFailed && FailureCategory == "unknown" && DownloadedBytes == 0
            && !string.IsNullOrEmpty(Filename) && !string.IsNullOrEmpty(SavePath))
        {
            try
            {
                // The probe is only read for a failed, unknown-category row with zero bytes, so a
                // poll does at most one disk check per such row. A null probe counts as "not
                // there".
                exists = DestinationProbe?.Invoke(Path.Combine(SavePath, Filename)) == true;
            }
            catch
            {
                // A disk-read failure (offline drive, ACL denial) must not take down
                // the list refresh this runs inside.
            }
        }
        // The ErrorMessageDisplay raise below is not conditional on a change, so every poll
        // re-raises it even when the result is the same.
        if (_destinationExistsFailure != exists) _destinationExistsFailure = exists;
        Raise(nameof(IsDestinationExistsFailure));
        Raise(nameof(ErrorMessageDisplay));
    }
    public string NextRetryStr => NextRetryAt is { } v ? LocalizedDate.Format(v) : "—";

    // ---- Why it used a proxy / why it went direct ---------------

    /// <summary>The daemon's probe of this download's server, milliseconds;
    /// null = not probed.</summary>
    public long? ProbeMs
    {
        get => _probeMs;
        set { if (Set(ref _probeMs, value)) { Raise(nameof(HasProbeMs)); Raise(nameof(ProbeMsStr)); Raise(nameof(ProbeLatencyText)); Raise(nameof(ProbeQuality)); Raise(nameof(ProbeHostDisplay)); } }
    }

    /// <summary>The daemon's reason key for how this download was routed, or null.</summary>
    public string? RouteReason
    {
        get => _routeReason;
        set { if (Set(ref _routeReason, value)) { Raise(nameof(HasRoute)); Raise(nameof(RouteText)); Raise(nameof(WentDirect)); } }
    }

    /// <summary>The localized short line for a route reason, or null when there is
    /// no known reason to explain. Static so other views share the same mapping.</summary>
    public static string? RouteTextFor(string? reason, UiStrings t) => reason switch
    {
        "domestic" => t.RouteDomestic,
        "not_listed" => t.RouteProxyNotListed,
        "listed_but_foreign" => t.RouteProxyForeign,
        "listed_but_poisoned" => t.RouteProxyPoisoned,
        "dns_unresolved" => t.RouteProxyUnresolved,
        "never_route_host" => t.RouteProxyNeverRoute,
        "host_is_the_proxy" => t.RouteProxyIsProxyHost,
        _ => null,
    };
    public string? RouteText => RouteTextFor(RouteReason, UiStrings.For(UiCulture.Lang));

    public bool HasRoute => RouteText != null;
    /// <summary>True when the download was sent direct.</summary>
    public bool WentDirect => RouteReason == "domestic";

    /// <summary>good / fair / poor: &lt;= 150ms good, &lt;= 500ms fair,
    /// otherwise poor. Empty when null.</summary>
    public string ProbeQuality => ProbeMs is not { } ms ? ""
        : ms <= ProbeGoodMaxMs ? "good"
        : ms <= ProbeFairMaxMs ? "fair"
        : "poor";

    public bool HasProbeMs => ProbeMs is not null;

    /// <summary>The bare probe value, e.g. "164", digit-localized.</summary>
    public string ProbeMsStr => ProbeMs is not { } ms ? "—" : UiCulture.Digits(ms.ToString());

    /// <summary>"164 ms" — the latency text beside the chip.</summary>
    public string ProbeLatencyText => ProbeMs is { } ? ProbeMsStr + " " + UiStrings.For(UiCulture.Lang).DetMs : "—";

    /// <summary>Host of the source, e.g. "cdn.example".</summary>
    public string ProbeHostDisplay => Uri.TryCreate(_url, UriKind.Absolute, out var u) ? u.Host : "—";
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public long CreatedAt { get => _createdAt; set => Set(ref _createdAt, value); }
    public long? StartedAt { get => _startedAt; set => Set(ref _startedAt, value); }
    public long? CompletedAt { get => _completedAt; set => Set(ref _completedAt, value); }
    public UsageRow ToUsageRow() => new(Status, DownloadedBytes, Filename, CreatedAt, StartedAt, CompletedAt);
    public long? UpdatedAt { get => _updatedAt; set { if (Set(ref _updatedAt, value)) Raise(nameof(DateStr)); } }

    // Selection / search state.
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
    public bool IsVisible { get => _isVisible; set => Set(ref _isVisible, value); }
    public bool IsSmartMatch { get => _isSmartMatch; set => Set(ref _isSmartMatch, value); }
    private bool _isVisible = true;
    private string _qStr = "";
    public string QStr { get => _qStr; set => Set(ref _qStr, value); }

    // Derived (computed from the above).
    public string ExtBadge => Formatting.ExtBadge(Filename);
    /// <summary>The daemon's category when it reported one, otherwise a client-side
    /// guess from the filename.</summary>
    public string Category => !string.IsNullOrEmpty(DaemonCategory) ? DaemonCategory! : Formatting.Category(Filename);
    /// <summary>The daemon's authoritative category for this download, or null until
    /// a poll reports one.</summary>
    public string? DaemonCategory
    {
        get => _daemonCategory;
        set
        {
            if (Set(ref _daemonCategory, value))
            {
                Raise(nameof(Category));
                Raise(nameof(IsArchiveFile));
            }
        }
    }
    /// <summary>How the daemon decided <see cref="DaemonCategory"/>, pipe-joined
    /// ("url_extension|disguised:video").</summary>
    public string? CategoryReason
    {
        get => _categoryReason;
        set
        {
            if (Set(ref _categoryReason, value))
            {
                Raise(nameof(CategoryReasonText));
                Raise(nameof(HasCategoryReason));
                Raise(nameof(IsDisguised));
                Raise(nameof(DisguisedTip));
                Raise(nameof(IsAiDecided));
                Raise(nameof(ShowAiBadge));
            }
        }
    }
    /// <summary>The "why filed there" line for the active language: every reason part
    /// joined with " · ", a disguised part first. <c>null</c> when there is no reason or
    /// any part is unknown — nothing is invented.</summary>
    public static string? CategoryReasonTextFor(string? reason, UiStrings t)
    {
        if (string.IsNullOrEmpty(reason)) return null;
        var parts = reason.Split('|');
        var texts = new List<string>();
        foreach (var part in parts)
        {
            var text = ReasonPartTextFor(part, t);
            // One unknown token drops the whole line, so a partly translated reason never shows.
            if (text == null) return null;
            // A disguised part goes first whatever its place in the string. With several such
            // parts, the last one read ends up first.
            if (part.StartsWith("disguised:", StringComparison.Ordinal)) texts.Insert(0, text);
            else texts.Add(text);
        }
        return string.Join(" · ", texts);
    }
    /// <summary>One token of the "<c>|</c>"-joined reason (including
    /// <c>ai:</c> / <c>title:</c> / <c>disguised:</c>); <c>null</c> for an unknown name.</summary>
    static string? ReasonPartTextFor(string part, UiStrings t)
    {
        if (part.StartsWith("ai:", StringComparison.Ordinal))
        {
            // "ai:" is 3 characters, so "ai:movie" gives "movie". A bare "ai" has no colon and
            // falls through to BaseReasonTextFor.
            var cls = ClassNameFor(part.Substring(3), t);
            return cls != null ? string.Format(t.WhyAiFmt, cls) : null;
        }
        if (part.StartsWith("title:", StringComparison.Ordinal))
        {
            var cls = ClassNameFor(part.Substring(6), t);
            return cls != null ? string.Format(t.WhyTitleFmt, cls) : null;
        }
        if (part.StartsWith("disguised:", StringComparison.Ordinal))
        {
            // "disguised:" is 10 characters, so "disguised:video" gives "video".
            var decoy = DecoyNameFor(part.Substring(10), t);
            return decoy != null ? string.Format(t.WhyDisguisedFmt, decoy) : null;
        }
        return BaseReasonTextFor(part, t);
    }
    /// <summary>Named decoy for a category — "music" reads as "audio".</summary>
    public static string? DecoyNameFor(string category, UiStrings t) => category switch
    {
        "video" => t.DecoyVideo,
        "music" => t.DecoyAudio,
        "documents" => t.DecoyDocument,
        "pictures" => t.DecoyImage,
        "compressed" => t.DecoyArchive,
        _ => null,
    };

    /// <summary>The decoy category from a decision string ("…|disguised:video|…"),
    /// or <c>null</c> when the file was not disguised.</summary>
    public static string? DisguisedDecoyOf(string? reason)
    {
        if (string.IsNullOrEmpty(reason)) return null;
        foreach (var part in reason!.Split('|'))
            if (part.StartsWith("disguised:", StringComparison.Ordinal))
                return part.Substring(10);
        return null;
    }
    public static string? ClassNameFor(string cls, UiStrings t) => cls switch
    {
        "series" => t.ClsSeries,
        "movie" => t.ClsMovie,
        "course" => t.ClsCourse,
        "clip" => t.ClsClip,
        "music" => t.ClsMusic,
        "podcast" => t.ClsPodcast,
        "book" => t.ClsBook,
        "document" => t.ClsDocument,
        "software" => t.ClsSoftware,
        "image" => t.ClsImage,
        "subtitle" => t.ClsSubtitle,
        "archive" => t.ClsArchive,
        _ => null,
    };
    static string? BaseReasonTextFor(string reason, UiStrings t) => reason switch
    {
        "beside_video" => t.WhyBesideVideo,
        "user_choice" => t.WhyUserChoice,
        "user_folder" => t.WhyUserFolder,
        "user_rule" => t.WhyUserRule,
        "filename" => t.WhyFilename,
        "media_engine" => t.WhyMediaEngine,
        "url_extension" => t.WhyUrlExtension,
        "content_type" => t.WhyContentType,
        "ai" => t.WhyAi,
        "content_sniff" => t.WhyContentSniff,
        "folders_off" => t.WhyFoldersOff,
        "none" => t.WhyNone,
        _ => null,
    };
    public string? CategoryReasonText => CategoryReasonTextFor(CategoryReason, UiStrings.For(UiCulture.Lang));
    public bool HasCategoryReason => CategoryReasonText != null;
    /// <summary>True for an archive file, i.e. category "compressed".</summary>
    public bool IsArchiveFile => Category == "compressed";
    /// <summary>The decision carries a <c>disguised:</c> token naming a known decoy
    /// category.</summary>
    public bool IsDisguised
    {
        // The English table is used only as a list of known decoy keys, so the answer does not
        // change with the UI language.
        get { var decoy = DisguisedDecoyOf(CategoryReason); return decoy != null && DecoyNameFor(decoy, UiStrings.En) != null; }
    }
    /// <summary>The daemon's AI decided the category: a leading <c>ai</c> /
    /// <c>ai:&lt;class&gt;</c> token, or a later <c>ai:&lt;class&gt;</c> whose class gets its
    /// own subfolder. Never for a disguised file.</summary>
    public bool IsAiDecided => IsAiReason(CategoryReason);
    public bool AiBadgeSeen
    {
        get => _aiBadgeSeen;
        set { if (Set(ref _aiBadgeSeen, value)) Raise(nameof(ShowAiBadge)); }
    }
    public bool ShowAiBadge => IsAiDecided && !AiBadgeSeen;
    /// <summary>
    /// Includes CreatedAt so a reused Id with a new creation time gets a fresh "seen" key.
    /// </summary>
    public string AiBadgeKey => $"{Id}:{CreatedAt}";
    public static bool IsAiReason(string? reason)
    {
        // A disguised decision never counts as AI-decided, even when an ai token is present.
        if (string.IsNullOrEmpty(reason) || DisguisedDecoyOf(reason) != null) return false;
        var parts = reason!.Split('|');
        // Any leading ai token counts, whatever its class. Later tokens count only for a class in
        // AiSubfolderClasses, so "url_extension|ai:clip" is false and "url_extension|ai:movie" is
        // true.
        if (parts[0] == "ai" || parts[0].StartsWith("ai:", StringComparison.Ordinal)) return true;
        for (int i = 1; i < parts.Length; i++)
            if (parts[i].StartsWith("ai:", StringComparison.Ordinal) && AiSubfolderClasses.Contains(parts[i].Substring(3)))
                return true;
        return false;
    }
    public string DisguisedTip => DisguisedTipFor(CategoryReason, UiStrings.For(UiCulture.Lang));
    public static string DisguisedTipFor(string? reason, UiStrings t)
    {
        var decoyCategory = DisguisedDecoyOf(reason);
        var decoy = decoyCategory != null ? DecoyNameFor(decoyCategory, t) : null;
        return decoy != null ? string.Format(t.DisguisedBadgeTip, decoy) : "";
    }
    public string TypeLabel => Formatting.FileTypeLabel(Path.GetExtension(Filename ?? ""));
    public string SizeExactStr => TotalBytes is { } total
        ? UiCulture.Digits(total.ToString("N0", CultureInfo.InvariantCulture))
        : "—";
    public string SavePathDisplay => Formatting.DisplayPath(SavePath);
    public string SaveFullPath
    {
        get
        {
            try
            {
                return Formatting.DisplayPath(Path.Combine(SavePath ?? "", Filename ?? ""));
            }
            catch
            {
                // Path.Combine can throw on some inputs, so this falls back to plain concatenation
                // with no separator.
                return Formatting.DisplayPath(SavePath + Filename);
            }
        }
    }
    private bool _fileMissing;
    /// <summary>The file this completed row points at no longer exists.
    /// Drives <see cref="IsFileMissing"/>.</summary>
    public bool FileMissing
    {
        get => _fileMissing;
        set { if (Set(ref _fileMissing, value)) { Raise(nameof(IsFileMissing)); Raise(nameof(ShowsCompleted)); Raise(nameof(ShowStatusText)); Raise(nameof(HasFileOnDisk)); } }
    }
    /// <summary>Text-only status badge: the file this completed row points at is no
    /// longer there.</summary>
    public bool IsFileMissing => IsCompleted && _fileMissing;
    /// <summary>The usual ✓ <c>Completed</c> cell — completed AND the file is on disk.</summary>
    public bool ShowsCompleted => IsCompleted && !_fileMissing;
    /// <summary>Completed AND the file is on disk.</summary>
    public bool HasFileOnDisk => IsCompleted && !_fileMissing;
    /// <summary>Any completed row (on or off disk) can be downloaded again.</summary>
    public bool CanRedownload => IsCompleted;
    /// <summary>
    /// Failed and paused rows count as unfinished; only completed and cancelled do not.
    /// </summary>
    public bool IsUnfinished => Status is not ("completed" or "cancelled");
    public bool IsDownloading => Status == "downloading";
    public bool IsCompleted => Status == "completed";
    public bool IsPaused => Status == "paused";
    public bool IsQueuedStatus => Status == "queued";
    public bool IsFailed => Status == "failed";
    public bool IsCancelled => Status == "cancelled";
    /// <summary>The row names a folder rather than a file: its name ends in a path separator.</summary>
    public bool IsDirectory => Filename.EndsWith('/') || Filename.EndsWith('\\');

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads IsPaused || IsQueuedStatus || (IsFailed
    /// &amp;&amp; CanRetry). CanRetry equals IsFailed, so a failed row can always continue.
    /// </summary>
    public bool CanContinue => IsPaused || IsQueuedStatus || IsFailed && CanRetry;

    private string _downloadKind = "direct_http";
    public string DownloadKind { get => _downloadKind; private set { if (Set(ref _downloadKind, value)) { Raise(nameof(IsMedia)); } } }
    public bool IsMedia => DownloadKind == "media";
    private string? _mediaTitle;
    public string? MediaTitle { get => _mediaTitle; private set => Set(ref _mediaTitle, value); }
    private string? _mediaFormatLabel;
    public string? MediaFormatLabel { get => _mediaFormatLabel; private set => Set(ref _mediaFormatLabel, value); }
    private long _totalFragments;
    public long TotalFragments { get => _totalFragments; private set => Set(ref _totalFragments, value); }
    private long _downloadedFragments;
    public long DownloadedFragments { get => _downloadedFragments; private set => Set(ref _downloadedFragments, value); }
    private bool _isMerging;
    public bool IsMerging { get => _isMerging; private set => Set(ref _isMerging, value); }

    public void ApplyRename(string newFilename)
    {
        Filename = newFilename;
        Raise(nameof(ExtBadge));
        Raise(nameof(Category));
        Raise(nameof(IsArchiveFile));
        Raise(nameof(TypeLabel));
        Raise(nameof(SaveFullPath));
        Raise(nameof(FileIcon));
        Raise(nameof(HasFileIcon));
    }

    public void ApplyDestination(string? savePath, string? category, string? reason)
    {
        if (!string.IsNullOrWhiteSpace(savePath))
        {
            SavePath = savePath!;
            Raise(nameof(SavePathDisplay));
        }
        if (!string.IsNullOrWhiteSpace(category)) DaemonCategory = category;
        CategoryReason = reason;
    }

    /// <summary>Update from a fresh server DTO (called from the poll). Only fires
    /// change notifications for values that actually differ.</summary>
    public void Apply(DownloadSummaryDto dto)
    {
        Filename = dto.Filename; SavePath = dto.SavePath;
        // The URL has no setter, so UrlDisplay is raised by hand; OriginDisplay and
        // ProbeHostDisplay also read _url, and only ProbeHostDisplay is raised again in
        // RaiseDerived.
        _url = dto.Url; Raise(nameof(UrlDisplay));
        // Status, bytes and total are written straight to the fields to avoid the setters, each of
        // which would call RaiseDerived and so run the file probe and strip rebuild up to three
        // times per poll; the single RaiseDerived at the end covers them.
        _status = dto.Status; _downloadedBytes = dto.DownloadedBytes; _totalBytes = dto.TotalBytes;
        // Speed is reset through the field, so SpeedBps is raised by hand further down; a
        // downloading row keeps its old speed until the speed setter runs.
        if (dto.Status != "downloading") _speedBps = 0; // don't let a stale speed outlive the download
        Priority = dto.Priority;
        ErrorCode = dto.ErrorCode; ErrorMessage = dto.ErrorMessage; Raise(nameof(HasError));
        SegmentCount = dto.SegmentCount;
        ResumeCapable = dto.ResumeCapable; SegmentCapable = dto.SegmentCapable; SupportsRange = dto.SupportsRange;
        SpeedLimitBytes = dto.SpeedLimitBytes;
        FailureCategory = dto.FailureCategory; ProbeMs = dto.ProbeMs; RouteReason = dto.RouteReason;
        // Adopt the daemon's authoritative category + its decision reason.
        DaemonCategory = dto.Category; CategoryReason = dto.CategoryReason;
        StartedAt = dto.StartedAt; CompletedAt = dto.CompletedAt;
        RetryCount = dto.RetryCount; MaxRetries = dto.MaxRetries;
        NextRetryAt = dto.NextRetryAt; AutoRetryEnabled = dto.AutoRetryEnabled;
        DownloadKind = dto.DownloadKind; MediaTitle = dto.MediaTitle; MediaFormatLabel = dto.MediaFormatLabel;
        TotalFragments = dto.TotalFragments; DownloadedFragments = dto.DownloadedFragments; IsMerging = dto.IsMerging;
        CreatedAt = dto.CreatedAt; UpdatedAt = dto.UpdatedAt;
        // Status and SpeedBps are raised here because the fields above were written without their
        // setters.
        Raise(nameof(Status)); Raise(nameof(SpeedBps));
        // Must come after every field is set: RaiseDerived reads Status, FailureCategory and the
        // byte counts to run the destination check and rebuild the strip.
        RaiseDerived();
    }

    /// <summary>Raise every derived binding the list cells consume. Single place so a
    /// new derived property can't be forgotten in one of the two update paths.</summary>
    private void RaiseDerived()
    {
        Raise(nameof(ProgressPercent)); Raise(nameof(PctStr)); Raise(nameof(SizeStr)); Raise(nameof(DownloadedStr));
        Raise(nameof(SizeExactStr));
        Raise(nameof(SpeedStr)); Raise(nameof(EtaStr)); Raise(nameof(IsUnfinished)); Raise(nameof(IsDownloading));
        Raise(nameof(ShowSpeedLimitChip)); Raise(nameof(ShowSpeedValue));
        Raise(nameof(IsCompleted)); Raise(nameof(IsPaused)); Raise(nameof(IsQueuedStatus));
        Raise(nameof(IsFailed)); Raise(nameof(IsCancelled)); Raise(nameof(IsFileMissing));
        Raise(nameof(ShowsCompleted));
        Raise(nameof(HasFileOnDisk)); Raise(nameof(CanRedownload)); Raise(nameof(CanContinue));
        Raise(nameof(ExtBadge)); Raise(nameof(Category)); Raise(nameof(IsArchiveFile));
        Raise(nameof(IsWaitingForRetry)); Raise(nameof(ShowStatusText));
        Raise(nameof(CanRetry)); Raise(nameof(CanRenewLink)); Raise(nameof(FailureCategoryDisplay));
        Raise(nameof(NextRetryStr)); Raise(nameof(HasProbeMs)); Raise(nameof(ProbeMsStr));
        Raise(nameof(HasRoute)); Raise(nameof(RouteText));
        Raise(nameof(ProbeLatencyText)); Raise(nameof(ProbeQuality)); Raise(nameof(ProbeHostDisplay));
        // Order matters: IsFailed, FailureCategory and DownloadedBytes must already hold the new
        // values, because this call reads all three.
        RefreshDestinationExists();
        // Last so the strip takes the final status and percent.
        RebuildRowChunks();
    }
    #region helpers (display formatting lives in Alvavan.UI.Services.Formatting)

    /// <summary>Re-raise every localized or formatted binding, e.g. after the UI
    /// language changed.</summary>
    public void RefreshLocalizedTexts()
    {
        Raise(nameof(FailureCategoryDisplay)); Raise(nameof(ErrorMessageDisplay));
        Raise(nameof(CategoryReasonText)); Raise(nameof(DisguisedTip));
        Raise(nameof(DateStr)); Raise(nameof(NextRetryStr));
        Raise(nameof(PctStr)); Raise(nameof(SizeStr)); Raise(nameof(DownloadedStr));
        Raise(nameof(SpeedStr)); Raise(nameof(EtaStr)); Raise(nameof(SizeExactStr));
        Raise(nameof(SpeedLimitStr)); Raise(nameof(SpeedLimitDetailStr));
        Raise(nameof(RouteText)); Raise(nameof(ProbeMsStr)); Raise(nameof(ProbeLatencyText));
        Raise(nameof(ErrorMessageToast)); Raise(nameof(ErrorCodeToast));
    }

    /// <summary>Priority label, e.g. "prio +3"; empty at priority 0.</summary>
    public string PriorityStr => Priority == 0 ? "" : $"prio {Priority:+#;-#;0}";

    /// <summary>One table cell's value, digit-localized; the "—" placeholder renders
    /// as an empty cell.</summary>
    private static string Cell(string value) => value == "—" ? "" : UiCulture.Digits(value);
    # endregion

    public string PctStr => UiCulture.Digits($"{Math.Round(ProgressPercent)}%");
    /// <summary>
    /// When the total is unknown, the size falls back to the downloaded bytes. When the row also
    /// has zero bytes, the cell is left blank.
    /// </summary>
    public string SizeStr => Cell(Formatting.Bytes(TotalBytes ?? (DownloadedBytes > 0 ? (long?)DownloadedBytes : null)));
    public string DownloadedStr => UiCulture.Digits(Formatting.Bytes(DownloadedBytes));
    /// <summary>
    /// Shows zero whenever the row isn't downloading, whatever value SpeedBps holds.
    /// </summary>
    public string SpeedStr => Cell(Formatting.Speed(Status == "downloading" ? SpeedBps : 0));
    public string EtaStr => Cell(LocalizedDuration.Eta(Status, DownloadedBytes, TotalBytes, SpeedBps));
    // The Date column shows the last update, else the creation time.
    public string DateStr => Cell(LocalizedDate.Format(UpdatedAt ?? CreatedAt));

    // File icons live behind Services/FileIcons — this is the only place the
    // row asks for one.
    public IImage? FileIcon => FileIcons.Current.GetIcon(Filename);
    public bool HasFileIcon => FileIcon != null;

    /// <summary>Percent complete.</summary>
    public double ProgressPercent => Formatting.ProgressPercent(Status, DownloadedBytes, TotalBytes);

    public ObservableCollection<ChunkViewModel> RowChunks { get; } = new();
    private int _chunkFrontier = -1;
    private string _chunkStatus = "";

    /// <summary>Rebuild the 30-cell progress strip in the status colour. Skipped when
    /// neither the number of lit cells nor the status changed.</summary>
    private void RebuildRowChunks()
    {
        double percent = ProgressPercent;
        // 30 cells: for example, 45% gives 13.5, which truncates to frontier 13.
        int frontier = (int)(percent / 100.0 * 30.0);
        // The count check makes a cleared or external change to the strip rebuild it as well.
        if (frontier == _chunkFrontier && Status == _chunkStatus && RowChunks.Count == 30) return;
        _chunkFrontier = frontier; _chunkStatus = Status;
        string color = Status switch
        {
            "failed" => "#e23b4e",
            "paused" => "#df900c",
            "completed" => "#1fae63",
            _ => "#3b6ef5",
        };
        double filled = percent / 100.0 * 30.0;
        RowChunks.Clear();
        for (int i = 0; i < 30; i++)
        {
            double fill;
            // With filled = 13.5, cells 0 to 12 are full, cell 13 is half full, and the cells
            // after it are empty unless they sparkle.
            if (i < filled - 1) fill = 1.0;
            else if (i < filled) fill = filled - i;
            // While downloading, a few scattered cells ahead of the frontier light up.
            else fill = Status == "downloading" && Math.Sin(i * 3.7 + Id * 13.0) > 0.82 ? 0.9 : 0.0;
            RowChunks.Add(new ChunkViewModel(fill > 0 ? color : null, fill, 1.0));
        }
        Raise(nameof(RowChunks));
    }

    /// <summary>Checks whether a destination file exists; replaceable.</summary>
    public static Func<string, bool> DestinationProbe = File.Exists;

    // AI classes that get a subfolder of their own.
    private static readonly HashSet<string> AiSubfolderClasses = new(StringComparer.Ordinal)
    {
        "series", "movie", "course", "podcast", "book", "subtitle",
    };
}
