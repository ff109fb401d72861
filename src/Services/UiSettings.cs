using System;

namespace Alvavan.UI.Services;

/// <summary>
/// Every user-configurable value in the Settings dialog, in one typed immutable object.
/// A callsite that needs to change a value goes through <c>settings with { Field = newValue }</c>.
/// </summary>
public sealed record UiSettings
{
    /// <summary>
    /// Both tray-minimising options start false, while ShowTrayIcon starts true.
    /// </summary>
    public bool MinimizeToTray { get; init; }
    public bool StartMinimizedToTray { get; init; }
    /// <summary><c>ShowTrayIcon</c>. Defaults to <b>true</b>.</summary>
    public bool ShowTrayIcon { get; init; } = true;
    /// <summary><c>Language</c>. Defaults to <c>"fa"</c>.</summary>
    public string Language { get; init; } = "fa";
    /// <summary><c>FontScale</c>. Defaults to <c>"normal"</c>.</summary>
    public string FontScale { get; init; } = "normal";
    /// <summary><c>SortMode</c>. Defaults to <c>"added"</c>.</summary>
    public string SortMode { get; init; } = "added";
    /// <summary>
    /// Defaults to false, so categories are shown unless the user hides them.
    /// </summary>
    public bool HideCategories { get; init; }
    /// <summary><c>ToolbarVisible</c>. Defaults to <b>true</b>.</summary>
    public bool ToolbarVisible { get; init; } = true;
    /// <summary><c>SortDescending</c>. Defaults to <b>true</b>.</summary>
    public bool SortDescending { get; init; } = true;
    /// <summary><c>NotificationsEnabled</c>. Defaults to <b>true</b>.</summary>
    public bool NotificationsEnabled { get; init; } = true;
    /// <summary><c>NotifyOnCompleted</c>. Default true.</summary>
    public bool NotifyOnCompleted { get; init; } = true;
    /// <summary><c>NotifyOnFailed</c>. Default true.</summary>
    public bool NotifyOnFailed { get; init; } = true;
    /// <summary><c>NotifyOnDaemonDisconnect</c>. Default true.</summary>
    public bool NotifyOnDaemonDisconnect { get; init; } = true;
    /// <summary>
    /// No initializer, so a fresh instance, including Default, holds null here and in
    /// ImportSaveDir; readers must handle null.
    /// </summary>
    public string CaptureSaveDir { get; init; }
    public string ImportSaveDir { get; init; }
    /// <summary>
    /// Clipboard monitoring starts off, unlike the add, resume and browser options around it.
    /// </summary>
    public bool ClipboardMonitorEnabled { get; init; }
    /// <summary><c>AutoStartOnAdd</c>. Defaults to <b>true</b>.</summary>
    public bool AutoStartOnAdd { get; init; } = true;
    /// <summary><c>ResumeEnabled</c>. Defaults to <b>true</b>.</summary>
    public bool ResumeEnabled { get; init; } = true;
    /// <summary><c>BrowserIntegrationOn</c>. Defaults to <b>true</b>.</summary>
    public bool BrowserIntegrationOn { get; init; } = true;
    /// <summary><c>DoubleClickOpensFile</c>. Defaults to <b>true</b>.</summary>
    public bool DoubleClickOpensFile { get; init; } = true;
    /// <summary><c>ConfirmBeforeDelete</c>. Defaults to <b>true</b>.</summary>
    public bool ConfirmBeforeDelete { get; init; } = true;
    /// <summary><c>FolderFollowsLastChoice</c>. Defaults to <b>true</b>.</summary>
    public bool FolderFollowsLastChoice { get; init; } = true;

    /// <summary><c>CatExtCompressed</c> — the extension list of the Compressed category.</summary>
    public string CatExtCompressed { get; init; }
    /// <summary><c>CatExtDocuments</c>/<c>CatExtMusic</c>/<c>CatExtVideo</c> — same, for the
    /// Documents/Music/Video categories.</summary>
    public string CatExtDocuments { get; init; }
    /// <summary>See <see cref="CatExtDocuments"/>.</summary>
    public string CatExtMusic { get; init; }
    /// <summary>See <see cref="CatExtDocuments"/>.</summary>
    public string CatExtVideo { get; init; }

    /// <summary><c>CaptureBrowserChrome</c>. Defaults to <b>true</b>.</summary>
    public bool CaptureBrowserChrome { get; init; } = true;
    /// <summary><c>CaptureBrowserEdge</c>. Defaults to <b>true</b>.</summary>
    public bool CaptureBrowserEdge { get; init; } = true;
    /// <summary><c>CaptureBrowserFirefox</c>. Defaults to <b>true</b>.</summary>
    public bool CaptureBrowserFirefox { get; init; } = true;
    /// <summary><c>CaptureBrowserSafari</c>. Defaults to <b>true</b>.</summary>
    public bool CaptureBrowserSafari { get; init; } = true;
    /// <summary><c>CaptureBrowserBrave</c>. Defaults to <b>true</b>.</summary>
    public bool CaptureBrowserBrave { get; init; } = true;
    /// <summary>
    /// Opera is the one browser whose capture starts off; the other capture flags above default to
    /// true.
    /// </summary>
    public bool CaptureBrowserOpera { get; init; }

    /// <summary>
    /// First-run flags start false, so a fresh instance reports the first run, the smart intro and
    /// the AI notice as not yet done.
    /// </summary>
    public bool FirstRunCompleted { get; init; }
    public bool SmartIntroSeen { get; init; }
    public bool AiFirstNoticeShown { get; init; }
    /// <summary><c>ShowDownloadCompleteDialog</c>. Defaults to <b>true</b>.</summary>
    public bool ShowDownloadCompleteDialog { get; init; } = true;
    /// <summary><c>AiBadgeSeen</c> (default: empty — see
    /// <see cref="AiBadgeSeenCap"/>).</summary>
    public string[] AiBadgeSeen { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Bound named in the AiBadgeSeen summary; the record itself stores any array it is given. A
    /// `with` copy shares the same array reference, so changing its elements changes every copy.
    /// Record equality compares that array by reference, so two instances with equal contents are
    /// not equal.
    /// </summary>
    public const int AiBadgeSeenCap = 2000;

    // ── Persisted scheduler settings ──
    // Times are in minutes from midnight.

    /// <summary><c>SchedulerEnabled</c>. Default true.</summary>
    public bool SchedulerEnabled { get; init; } = true;

    /// <summary><c>SchedulerMode</c> — <c>"schedule"</c> (default).</summary>
    public string SchedulerMode { get; init; } = "schedule";

    /// <summary><c>SchedulerStartMinutes</c> — local time-of-day, minutes since midnight.
    /// Default 02:00.</summary>
    public int SchedulerStartMinutes { get; init; } = 120;

    /// <summary><c>SchedulerStopMinutes</c> — default 07:00.</summary>
    public int SchedulerStopMinutes { get; init; } = 420;

    /// <summary><c>SchedulerDaysMask</c> — one bit per day of the week.</summary>
    public int SchedulerDaysMask { get; init; }

    /// <summary><c>SchedulerWhenDone</c> — default <c>"nothing"</c>.</summary>
    public string SchedulerWhenDone { get; init; } = "nothing";

    // ── Reporting quota and request-list column widths ──

    /// <summary><c>ReportQuotaGb</c>. Default 0.</summary>
    public double ReportQuotaGb { get; init; } = 0.0;

    /// <summary>
    /// All seven widths default to 0.0, so a fresh instance carries no stored column width.
    /// </summary>
    public double ColWidthName { get; init; } = 0.0;
    public double ColWidthSize { get; init; } = 0.0;
    public double ColWidthStatus { get; init; } = 0.0;
    public double ColWidthSpeed { get; init; } = 0.0;
    public double ColWidthQueue { get; init; } = 0.0;
    public double ColWidthEta { get; init; } = 0.0;
    public double ColWidthDate { get; init; } = 0.0;

    /// <summary>A fresh all-defaults settings instance, created on every access.</summary>
    public static UiSettings Default => new();
}
