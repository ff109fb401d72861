/*
 * Holds one set of localized interface strings per UI language and turns daemon codes into display
 * text. For(UiLang) returns the table for Fa, En, Ar, De or Tr and throws
 * ArgumentOutOfRangeException for any other value, so a new UiLang member needs its own table
 * before it can be used. Every text is a required init-only property, so creating a UiStrings must
 * set all of them, and none can change afterwards; switching language means fetching another
 * table. StatusLabel, CategoryLabel, FailureLabel and FileOpMessage match daemon strings exactly
 * and case-sensitively, returning this table's own property for a known code and a fallback
 * otherwise. FbDiagSub is the only text whose value depends on the running operating system,
 * chosen at each read.
 */
using System;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// Localized interface strings, one table per UI language, plus the lookups that
/// turn daemon status, category, failure and file-operation codes into labels.
/// </summary>
public sealed partial class UiStrings
{
    // Details panel
    public required string DetRate { get; init; }
    /// <summary>
    /// Like every text in this class, the details-panel labels are required and init-only: leaving
    /// one out where a UiStrings is created is a compile error, so adding a property anywhere in
    /// this class means adding a value to every table that For can return.
    /// </summary>
    public required string DetLeft { get; init; }
    public required string DetGot { get; init; }
    public required string DetResume { get; init; }
    public required string DetConns { get; init; }
    public required string DetPriority { get; init; }
    public required string DetSource { get; init; }
    public required string DetResponse { get; init; }
    public required string DetMs { get; init; }
    public required string DetAtStart { get; init; }
    public required string DetSaveAs { get; init; }
    public required string DetSegments { get; init; }
    public required string DetWhy { get; init; }
    public required string Yes { get; init; }
    public required string No { get; init; }
    public required string Close { get; init; }
    public required string Cancel { get; init; }
    public required string Later { get; init; }
    public required string StartNow { get; init; }
    public required string NotImplemented { get; init; }
    public required string RemoveTitle { get; init; }
    public required string RemoveMsg { get; init; }
    public required string RemoveActiveMsg { get; init; }
    public required string CmRemove { get; init; }
    public required string RemoveAlsoDelete { get; init; }
    public required string RemovePermanentWarn { get; init; }

    // Properties window
    public required string PrTitle { get; init; }
    public required string PrType { get; init; }
    public required string PrStatus { get; init; }
    public required string PrSize { get; init; }
    public required string PrName { get; init; }
    public required string PrDate { get; init; }
    public required string PrBytes { get; init; }
    public required string PrSaveTo { get; init; }
    public required string PrMove { get; init; }
    public required string PrAddr { get; init; }
    public required string PrDesc { get; init; }
    public required string PrFrom { get; init; }
    public required string PrReferer { get; init; }
    public required string PrLogin { get; init; }
    public required string PrPass { get; init; }
    public required string PrOpen { get; init; }
    public required string PrOk { get; init; }

    // Context menu (Downloads view)
    public required string CmResume { get; init; }
    public required string CmPause { get; init; }
    public required string CmCancel { get; init; }
    public required string CmRaise { get; init; }
    public required string CmLower { get; init; }
    public required string CmChangeCategory { get; init; }
    public required string CmDetails { get; init; }
    public required string CmOpenFile { get; init; }
    public required string CmShowInFolder { get; init; }
    public required string CmCopyLink { get; init; }
    public required string LinkCopiedOne { get; init; }
    public required string LinkCopiedManyFmt { get; init; }
    public required string OpenNotAllowedMsg { get; init; }
    public required string OpenFileMissingMsg { get; init; }
    public required string StatusFileMissing { get; init; }
    public required string CmRedownload { get; init; }
    public required string RedownloadNoSourceMsg { get; init; }

    // Humanized file-operation daemon errors
    public required string FileErrNotFound { get; init; }
    /// <summary>
    /// The FileErr texts are reached through FileOpMessage, which matches the daemon's exact
    /// English sentence; "file not found" yields FileErrNotFound, while "File not found" differs in
    /// case, matches no case and is shown to the user untranslated.
    /// </summary>
    public required string FileErrNotAFile { get; init; }
    public required string FileErrNotAllowed { get; init; }
    /// <summary>
    /// FileOpMessage has no partial matching: an unlisted message such as "disk is full" is passed
    /// through unchanged, and a null message matches no case and becomes string.Empty through the
    /// ?? in the fallback.
    /// </summary>
    public required string FileErrFailed { get; init; }
    public required string FileErrInvalidName { get; init; }
    public required string FileErrAlreadyExists { get; init; }
    /// <summary>
    /// Mapped from the sentence "the file is in use by another program"; any change to that daemon
    /// wording drops back to the raw text, because only the whole string is compared.
    /// </summary>
    public required string FileErrInUse { get; init; }

    /// <summary>Maps a daemon file-operation error message to its localized text.</summary>
    public string FileOpMessage(string daemonMessage) => daemonMessage switch
    {
        "file not found" => FileErrNotFound,
        "target is not a file" => FileErrNotAFile,
        "file operation is not allowed" => FileErrNotAllowed,
        "file operation failed" => FileErrFailed,
        "invalid filename" => FileErrInvalidName,
        "a file with that name already exists" => FileErrAlreadyExists,
        "the file is in use by another program" => FileErrInUse,
        "renewal_refused:size_mismatch" => RenewErrSize,
        "renewal_refused:size_unknown" => RenewErrSizeUnknown,
        "renewal_refused:original_size_unknown" => RenewErrOriginalUnknown,
        "renewal_refused:no_range_support" => RenewErrNoRange,
        "renewal_refused:not_renewable" => RenewErrNotRenewable,
        "renewal_refused:link_unreachable" => RenewErrUnreachable,
        "renewal_refused:destination_exists" => RenewErrDestExists,
        _ => daemonMessage ?? string.Empty,
    };

    /// <summary>
    /// The notification, remove-option and clipboard texts below are plain labels; none of the
    /// lookup methods in this class returns them.
    /// </summary>
    public required string NtRemovedTitle { get; init; }
    public required string NtRemovedDeletedTitle { get; init; }
    public required string NtRemovedTrashedTitle { get; init; }
    public required string RemoveDeleteFile { get; init; }
    public required string RemoveToTrash { get; init; }
    public required string RemovePermanentOpt { get; init; }
    public required string CmRename { get; init; }
    public required string CtxCut { get; init; }
    public required string CtxCopy { get; init; }
    public required string CtxPaste { get; init; }
    public required string CtxSelectAll { get; init; }

    // Link renewal
    public required string CmRenewLink { get; init; }
    public required string RenewTitle { get; init; }
    public required string RenewSub { get; init; }
    public required string RenewUrlLabel { get; init; }
    public required string RenewConfirm { get; init; }
    /// <summary>
    /// FileOpMessage maps seven renewal_refused codes onto RenewErrSize, RenewErrSizeUnknown,
    /// RenewErrOriginalUnknown, RenewErrNoRange, RenewErrNotRenewable, RenewErrUnreachable and
    /// RenewErrDestExists; prefix and reason must arrive as one string, e.g.
    /// "renewal_refused:size_mismatch" yields RenewErrSize.
    /// </summary>
    public required string RenewErrSize { get; init; }
    public required string RenewErrSizeUnknown { get; init; }
    public required string RenewErrOriginalUnknown { get; init; }
    public required string RenewErrNoRange { get; init; }
    public required string RenewErrNotRenewable { get; init; }
    /// <summary>
    /// RenewErrBadUrl, like RenewChecking, has no daemon code in FileOpMessage's table, so no
    /// lookup method in this class returns it; it is read directly.
    /// </summary>
    public required string RenewErrBadUrl { get; init; }
    public required string RenewChecking { get; init; }
    public required string RenewErrUnreachable { get; init; }
    public required string RenewErrDestExists { get; init; }

    // Site passwords
    public required string CmSitePass { get; init; }
    public required string SpTitle { get; init; }
    public required string SpHostLabel { get; init; }
    public required string SpPassLabel { get; init; }
    public required string SpHint { get; init; }
    public required string SpCopy { get; init; }
    public required string SpSaved { get; init; }
    public required string SpRemoved { get; init; }
    public required string SpCopied { get; init; }
    public required string PgArchivePass { get; init; }
    public required string SpAutoCopied { get; init; }
    public required string SpGuessCopiedFmt { get; init; }

    // Progress window
    public required string PgConnLabel { get; init; }
    public required string PgPause { get; init; }
    public required string PgResume { get; init; }
    public required string ProgRestart { get; init; }
    public required string ProgResumeQueue { get; init; }
    public required string ProgStartNow { get; init; }
    public required string ProgQueueSuspended { get; init; }
    public required string ProgWaitingSlot { get; init; }
    public required string ProgNoRange { get; init; }
    public required string ProgMerging { get; init; }
    public required string PgTabDone { get; init; }
    public required string PgOcScan { get; init; }

    // Reports
    public required string RepNav { get; init; }
    public required string RepTitle { get; init; }
    public required string RepSub { get; init; }
    public required string RepExport { get; init; }
    public required string RepM { get; init; }
    public required string RepPrevM { get; init; }
    public required string RepY { get; init; }
    public required string RepTotal { get; init; }
    public required string RepFiles { get; init; }
    public required string RepAvg { get; init; }
    public required string RepPeak { get; init; }
    public required string RepDaily { get; init; }
    public required string RepLegDay { get; init; }
    public required string RepLegPeak { get; init; }
    public required string RepLegToday { get; init; }
    public required string RepByCat { get; init; }
    public required string RepQuota { get; init; }
    public required string RepQuotaLimit { get; init; }
    public required string RepQuotaOk { get; init; }
    public required string RepQuotaWarn { get; init; }
    public required string RepQuotaOver { get; init; }
    public required string RepTop { get; init; }
    public required string RepTopSub { get; init; }
    public required string RepVsPrev { get; init; }
    public required string RepInProgressFmt { get; init; }
    public required string RepPeakDayFmt { get; init; }

    /// <summary>Maps a category key to its localized label; unknown keys are returned as is.</summary>
    public string CategoryLabel(string key) => key switch
    {
        "compressed" => Compressed,
        "documents" => Documents,
        "music" => Music,
        "programs" => Programs,
        "video" => Video,
        "pictures" => Pictures,
        _ => key,
    };

    // Category labels
    public required string Compressed { get; init; }
    /// <summary>
    /// The six category labels are what CategoryLabel returns for the keys "compressed",
    /// "documents", "music", "programs", "video" and "pictures"; the match is exact, so a key such
    /// as "Video" or any other category name is returned unchanged and displayed as given.
    /// </summary>
    public required string Documents { get; init; }
    public required string Music { get; init; }
    public required string Programs { get; init; }
    public required string Video { get; init; }
    public required string Pictures { get; init; }

    // Smart categories: why a file went where it did, AI classes, disguised files, learning
    public required string AiBadge { get; init; }
    public required string AiBadgeTip { get; init; }
    public required string AiNoticeTitle { get; init; }
    public required string AiNoticeBodyFmt { get; init; }
    /// <summary>
    /// Unlike categories, statuses and failures, the Cls, Why and Decoy texts have no lookup method
    /// in this class; code that turns a class or reason into one of them has to name each property
    /// itself.
    /// </summary>
    public required string ClsSeries { get; init; }
    public required string ClsMovie { get; init; }
    public required string ClsCourse { get; init; }
    public required string ClsClip { get; init; }
    public required string ClsMusic { get; init; }
    public required string ClsPodcast { get; init; }
    public required string ClsBook { get; init; }
    public required string ClsDocument { get; init; }
    public required string ClsSoftware { get; init; }
    public required string ClsImage { get; init; }
    public required string ClsSubtitle { get; init; }
    public required string ClsArchive { get; init; }
    public required string WhyBesideVideo { get; init; }
    public required string WhyUserChoice { get; init; }
    public required string WhyUserFolder { get; init; }
    public required string WhyUserRule { get; init; }
    public required string WhyFilename { get; init; }
    public required string WhyMediaEngine { get; init; }
    public required string WhyUrlExtension { get; init; }
    public required string WhyContentType { get; init; }
    public required string WhyAi { get; init; }
    public required string WhyContentSniff { get; init; }
    public required string WhyFoldersOff { get; init; }
    public required string WhyNone { get; init; }
    public required string WhyAiFmt { get; init; }
    public required string WhyTitleFmt { get; init; }
    public required string WhyDisguisedFmt { get; init; }
    public required string DecoyVideo { get; init; }
    public required string DecoyAudio { get; init; }
    public required string DecoyDocument { get; init; }
    public required string DecoyImage { get; init; }
    public required string DecoyArchive { get; init; }
    public required string DisguisedBadgeTip { get; init; }
    public required string DisguisedTitle { get; init; }
    public required string DisguisedBodyFmt { get; init; }
    public required string CorrectDoneTitle { get; init; }
    public required string CorrectDoneFmt { get; init; }
    public required string RuleAskBodyFmt { get; init; }
    public required string SvSmartOn { get; init; }
    public required string SvSmartOff { get; init; }
    public required string SvLearnNone { get; init; }
    public required string SvLearnCountFmt { get; init; }
    public required string SvLearnRuleFmt { get; init; }
    public required string StLearnGroup { get; init; }
    public required string StLearnReset { get; init; }
    public required string StLearnResetConfirm { get; init; }
    public required string SvGeneralTypes { get; init; }
    public required string SvOtherTypes { get; init; }

    public required string RenameTitle { get; init; }
    public required string RenameLabel { get; init; }
    public required string RenameNotAllowedMsg { get; init; }

    // Hash verification
    public required string CmVerifyHash { get; init; }
    public required string VhTitle { get; init; }
    public required string VhPasteLabel { get; init; }
    public required string VhPasteHint { get; init; }
    public required string VhVerify { get; init; }
    public required string VhComputing { get; init; }
    public required string VhComputedLabel { get; init; }
    public required string VhMatch { get; init; }
    public required string VhMismatch { get; init; }
    public required string VhBadPasteMsg { get; init; }
    public required string VhNotAllowedMsg { get; init; }

    // Selection and bulk actions
    public required string BulkFailedFmt { get; init; }
    public required string SelectedCountFmt { get; init; }
    public required string SelectedLabel { get; init; }
    public required string SelTipClear { get; init; }
    public required string SelTipResume { get; init; }
    public required string SelTipPause { get; init; }
    public required string SelTipPauseAll { get; init; }
    public required string SelTipRetry { get; init; }
    public required string SelTipRemove { get; init; }
    public required string SelTipSettings { get; init; }
    public required string BulkSummaryFmt { get; init; }
    public required string SingleOnlyMsg { get; init; }
    public required string BulkPause { get; init; }
    public required string BulkResume { get; init; }
    public required string BulkCancel { get; init; }
    public required string BulkRemove { get; init; }
    public required string BulkClear { get; init; }
    public required string CmMove { get; init; }
    public required string MoveTitle { get; init; }
    public required string MoveLabel { get; init; }
    public required string MoveNotAllowedMsg { get; init; }
    public required string NtMovedTitle { get; init; }
    public required string BulkMove { get; init; }
    public required string BulkMoveSummaryFmt { get; init; }
    public required string BulkRemoveTitle { get; init; }
    public required string BulkRemoveMsg { get; init; }
    public required string StFoldersGroup { get; init; }
    public required string StAddFolder { get; init; }
    public required string StFolderDefault { get; init; }

    // Speed limit
    public required string SetSpeedLimit { get; init; }
    public required string SpeedLimitTitle { get; init; }
    public required string SpeedLimitLabel { get; init; }
    public required string SpeedLimitHint { get; init; }
    public required string SpeedLimitCurrentFmt { get; init; }
    public required string SpeedLimitUnlimited { get; init; }
    public required string SpeedLimitClear { get; init; }
    public required string SpeedLimitInvalidMsg { get; init; }
    public required string DetailsSpeedLimit { get; init; }

    // Retries
    public required string CmRetryNow { get; init; }
    public required string RetryNotAllowedMsg { get; init; }
    public required string StatusRetryWaiting { get; init; }
    public required string DetFailure { get; init; }
    public required string DetRetries { get; init; }
    public required string DetNextRetry { get; init; }
    public required string CmRetryPolicy { get; init; }
    public required string RetryPolicyTitle { get; init; }
    public required string RetryPolicyEnableLabel { get; init; }
    public required string RetryPolicyMaxLabel { get; init; }
    public required string RetryPolicyDisable { get; init; }
    public required string RetryDefaultsInvalidMsg { get; init; }
    public required string StRetryGroup { get; init; }
    public required string StRetryEnable { get; init; }
    public required string StRetryMax { get; init; }
    public required string BulkRetry { get; init; }
    public required string BulkRetrySummaryFmt { get; init; }

    // Diagnostics
    public required string StDiagnosticsGroup { get; init; }
    public required string StDiagnosticsBlurb { get; init; }
    public required string ExportBugReport { get; init; }
    public required string BugReportTitle { get; init; }
    public required string BugReportSave { get; init; }
    public required string BugReportSavedTitle { get; init; }
    public required string BugReportFailedMsg { get; init; }

    // Browser integration (settings page, startup check, repair)
    public required string BrAdd { get; init; }
    public required string BrAddInfo { get; init; }
    /// <summary>
    /// The BiLbl texts pair with Bi texts of the same suffix (Unknown, Healthy, DaemonIssue,
    /// RegistrationMissing, HkcuBlocked, Forbidden, HostExited, Framing, Protocol); the
    /// check-failed pair is named BiLblCheckFailed and BiCheckFailedSummary, and BiLblDemo has no
    /// partner. No member here links a pair, so each text is set on its own.
    /// </summary>
    public required string BiLblUnknown { get; init; }
    public required string BiLblDemo { get; init; }
    public required string BiLblCheckFailed { get; init; }
    public required string BiLblHealthy { get; init; }
    public required string BiLblDaemonIssue { get; init; }
    public required string BiLblRegistrationMissing { get; init; }
    public required string BiLblHkcuBlocked { get; init; }
    public required string BiLblForbidden { get; init; }
    public required string BiLblHostExited { get; init; }
    public required string BiLblFraming { get; init; }
    public required string BiLblProtocol { get; init; }
    public required string BiUnknown { get; init; }
    public required string BiCheckFailedSummary { get; init; }
    public required string BiHealthy { get; init; }
    public required string BiDaemonIssue { get; init; }
    public required string BiRegistrationMissing { get; init; }
    public required string BiHkcuBlocked { get; init; }
    public required string BiForbidden { get; init; }
    public required string BiHostExited { get; init; }
    public required string BiFraming { get; init; }
    public required string BiProtocol { get; init; }
    public required string BiRowOk { get; init; }
    public required string BiRowHostMissing { get; init; }
    public required string BiRowNotRegistered { get; init; }
    public required string BiRowWindowsOnly { get; init; }
    public required string BiRowManifestProblem { get; init; }
    public required string BiDiagCopied { get; init; }
    public required string StBrowserRepair { get; init; }
    public required string StBrowserRepairOk { get; init; }
    public required string StBrowserRepairFail { get; init; }
    public required string StBrowserRepairUnavailable { get; init; }
    public required string StBrowserIntegration { get; init; }
    public required string StBrowserRegisterUser { get; init; }
    public required string StBrowserExtId { get; init; }
    public required string StBrowserFixAdmin { get; init; }
    public required string StBrowserCopyDiag { get; init; }
    public required string StCaptureTypes { get; init; }
    public required string StCaptureExclusions { get; init; }
    public required string StBrowserStateReady { get; init; }
    public required string StBrowserStateRepaired { get; init; }
    public required string StBrowserStateUnavailable { get; init; }
    public required string StBrowserStartupConnected { get; init; }
    public required string StBrowserStartupConnectedSummary { get; init; }
    public required string StBrowserStartupRepairNeeded { get; init; }
    public required string StBrowserStartupRepairSummary { get; init; }
    public required string StBrowserSnapPermissionLabel { get; init; }
    public required string StBrowserSnapPermissionFmt { get; init; }
    public required string ExtConnected { get; init; }
    public required string ExtNeverSeen { get; init; }
    public required string ExtUnknown { get; init; }
    public required string ExtLastSeen { get; init; }

    // First-run wizard
    public required string FrTitle { get; init; }
    public required string FrBack { get; init; }
    public required string FrNext { get; init; }
    public required string FrDone { get; init; }
    public required string FrSkip { get; init; }
    public required string FrBannerSetup { get; init; }
    public required string FrStepWelcome { get; init; }
    public required string FrStepExtension { get; init; }
    public required string FrStepVerify { get; init; }
    public required string FrStepFinish { get; init; }
    public required string FrWelcomeTitle { get; init; }
    public required string FrWelcomeBody { get; init; }
    public required string FrWelcomeHint { get; init; }
    public required string FrExtTitle { get; init; }
    public required string FrExtBody { get; init; }
    public required string FrExtInstallChrome { get; init; }
    public required string FrExtInstallEdge { get; init; }
    public required string FrExtInstallFirefox { get; init; }
    public required string FrExtNeverSilent { get; init; }
    public required string FrVerifyTitle { get; init; }
    public required string FrVerifyBody { get; init; }
    public required string FrVerifyRun { get; init; }
    public required string FrVerifyRegistration { get; init; }
    public required string FrVerifyHost { get; init; }
    public required string FrVerifyDaemon { get; init; }
    public required string FrVerifyPopupHint { get; init; }
    public required string FrConnected { get; init; }
    public required string FrPolicyBlocked { get; init; }
    public required string FrRepairNeeded { get; init; }
    public required string FrFinishTitle { get; init; }
    public required string FrFinishBody { get; init; }

    // Scheduler
    public required string ScNav { get; init; }
    public required string ScTime { get; init; }
    public required string ScRepeat { get; init; }
    public required string ScAddStart { get; init; }
    public required string ScAddPause { get; init; }
    public required string ScNoTasks { get; init; }
    public required string ScTasksTitle { get; init; }
    public required string ScStartQueue { get; init; }
    public required string ScPauseActive { get; init; }
    public required string ScDelete { get; init; }
    public required string ScEnabled { get; init; }
    public required string ScDaily { get; init; }
    public required string ScEnable { get; init; }
    public required string ScModeNow { get; init; }
    public required string ScModeSched { get; init; }
    public required string ScStartNow { get; init; }
    public required string ScStopNow { get; init; }
    public required string ScRunning { get; init; }
    public required string ScIdle { get; init; }
    public required string ScEmptyQ { get; init; }
    public required string ScConcurrent { get; init; }
    public required string ScUp { get; init; }
    public required string ScDown { get; init; }
    public required string ScRemoveQ { get; init; }
    public required string ScPresetAll { get; init; }
    public required string ScPresetWeek { get; init; }
    public required string ScPresetEnd { get; init; }
    public required string ScPresetCustom { get; init; }
    public required string ScSumA { get; init; }
    public required string ScSumStart { get; init; }
    public required string ScSumTo { get; init; }
    public required string ScSumThen { get; init; }
    public required string ScSumNow { get; init; }
    public required string ScSumOff { get; init; }
    public required string ScInQueue { get; init; }
    public required string ScTimeTitle { get; init; }
    public required string ScStartAt { get; init; }
    public required string ScStopAt { get; init; }
    public required string ScDays { get; init; }
    public required string ScWhenDone { get; init; }
    public required string ScNothing { get; init; }
    public required string ScSleep { get; init; }
    public required string ScShutdown { get; init; }
    /// <summary>
    /// The only array-valued text. Init-only fixes which array the property holds, not the elements
    /// inside it, and its length is not checked here, so code that indexes it by day relies on each
    /// table supplying every entry it reads.
    /// </summary>
    public required string[] ScDayLabels { get; init; }

    // Tray and notifications
    public required string TrayShow { get; init; }
    public required string TrayExit { get; init; }
    public required string TrayActive { get; init; }
    public required string MAddUrl { get; init; }
    public required string MPauseAll { get; init; }
    public required string MResumeAll { get; init; }
    public required string MStartQ { get; init; }
    public required string MStopQ { get; init; }
    public required string MLang { get; init; }
    public required string MCategories { get; init; }
    public required string MTheme { get; init; }
    public required string MFontSize { get; init; }
    public required string MFontSmall { get; init; }
    public required string MFontNormal { get; init; }
    public required string MFontLarge { get; init; }
    public required string MHideToolbar { get; init; }
    public required string MShowToolbar { get; init; }
    public required string MRemoveCompleted { get; init; }
    public required string MHelp { get; init; }
    public required string MAbout { get; init; }
    public required string MWebsite { get; init; }
    public required string MTelegram { get; init; }
    public required string StTitle { get; init; }
    public required string StCatGeneral { get; init; }
    public required string StCatDownload { get; init; }
    public required string StCatProxy { get; init; }
    public required string StCatBrowser { get; init; }
    public required string StCatFileTypes { get; init; }
    public required string StLaunchAtStartup { get; init; }
    public required string StClipboardMonitor { get; init; }
    public required string StConfirmDelete { get; init; }
    public required string StDoubleClickOpens { get; init; }
    public required string StShowCompleteDialog { get; init; }
    public required string StFolderFollowsLast { get; init; }
    public required string StAutoStartOnAdd { get; init; }
    public required string StResumeEnabled { get; init; }
    public required string StCategoryFolders { get; init; }
    public required string StMinTray { get; init; }
    public required string StStartMin { get; init; }
    public required string StShowTray { get; init; }
    public required string StTrayGroup { get; init; }
    public required string StNotifyGroup { get; init; }
    public required string StNotifyEnable { get; init; }
    public required string StNotifyCompleted { get; init; }
    public required string StNotifyFailed { get; init; }
    public required string StNotifyDisconnect { get; init; }
    public required string NtCompletedTitle { get; init; }
    public required string NtCompletedBody { get; init; }
    public required string NtFailedTitle { get; init; }
    public required string NtFailedBody { get; init; }
    public required string NtDisconnectTitle { get; init; }
    public required string NtDisconnectBody { get; init; }

    /// <summary>
    /// Maps a daemon failure code to its localized label: empty for no code,
    /// <see cref="FcGeneric"/> for codes without a dedicated label.
    /// </summary>
    public string FailureLabel(string code) => code switch
    {
        "network_timeout" => FcNetworkTimeout,
        "connection_lost" => FcConnectionLost,
        "dns_failed" => FcDnsFailed,
        "tls_failed" => FcTlsFailed,
        "http_403" => FcHttp403,
        "http_404" => FcHttp404,
        "http_429" => FcHttp429,
        "http_5xx" => FcHttp5xx,
        "http_other" => FcHttpOther,
        "disk_full" => FcDiskFull,
        "permission_denied" => FcPermissionDenied,
        "file_missing" => FcFileMissing,
        "checksum_or_size_mismatch" => FcSizeMismatch,
        "daemon_interrupted" => FcInterrupted,
        "server_error_page" => FcServerErrorPage,
        "proxy_config_invalid" => FcProxyConfigInvalid,
        "proxy_unreachable" => FcProxyUnreachable,
        "media_link_expired" => FcMediaLinkExpired,
        "unknown" => FcUnknown,
        null or "" => "",
        _ => FcGeneric,
    };

    // Failure labels
    public required string FcNetworkTimeout { get; init; }
    /// <summary>
    /// The Fc texts are what FailureLabel returns for daemon failure codes. HTTP errors arrive as
    /// grouped codes: "http_5xx" yields FcHttp5xx, while a specific code such as "http_502" matches
    /// no case and falls through to FcGeneric.
    /// </summary>
    public required string FcConnectionLost { get; init; }
    public required string FcDnsFailed { get; init; }
    public required string FcTlsFailed { get; init; }
    public required string FcHttp403 { get; init; }
    public required string FcHttp404 { get; init; }
    public required string FcHttp429 { get; init; }
    public required string FcHttp5xx { get; init; }
    public required string FcHttpOther { get; init; }
    public required string FcDiskFull { get; init; }
    public required string FcPermissionDenied { get; init; }
    public required string FcFileMissing { get; init; }
    /// <summary>
    /// Returned for the code "checksum_or_size_mismatch", and FcInterrupted below for
    /// "daemon_interrupted"; the property names differ from the codes, so trace by the code string
    /// in FailureLabel.
    /// </summary>
    public required string FcSizeMismatch { get; init; }
    public required string FcInterrupted { get; init; }
    public required string FcServerErrorPage { get; init; }
    public required string FcProxyConfigInvalid { get; init; }
    public required string FcProxyUnreachable { get; init; }
    public required string FcMediaLinkExpired { get; init; }
    /// <summary>
    /// Distinct from FcGeneric: FcUnknown is returned only for the literal code "unknown",
    /// FcGeneric covers every other non-empty code that FailureLabel does not list, and null or ""
    /// yields an empty string rather than any label.
    /// </summary>
    public required string FcUnknown { get; init; }
    /// <summary>
    /// Neither FcFileExistsMsg nor FcFileExistsShort is returned by FailureLabel despite the Fc
    /// prefix; they are read directly.
    /// </summary>
    public required string FcFileExistsMsg { get; init; }
    public required string FcFileExistsShort { get; init; }
    public required string BtnDownloadAsNew { get; init; }
    public required string BulkDeleteEligibleFmt { get; init; }

    // Proxy settings and routing
    public required string StProxySystem { get; init; }
    public required string StProxyDirect { get; init; }
    public required string StProxyManual { get; init; }
    public required string StProxyBypass { get; init; }
    public required string StProxyErrMissingUrl { get; init; }
    public required string StProxyErrScheme { get; init; }
    public required string StProxyErrPort { get; init; }
    public required string StProxyErrNoUser { get; init; }
    public required string StProxyErrMalformed { get; init; }
    public required string StRoutingListFmt { get; init; }
    public required string RouteDomestic { get; init; }
    public required string RouteProxyNotListed { get; init; }
    public required string RouteProxyForeign { get; init; }
    public required string RouteProxyPoisoned { get; init; }
    public required string RouteProxyUnresolved { get; init; }
    public required string RouteProxyNeverRoute { get; init; }
    public required string RouteProxyIsProxyHost { get; init; }

    // Add URL
    public required string AuTitle { get; init; }
    public required string AuSub { get; init; }
    public required string AuAddr { get; init; }
    public required string AuCat { get; init; }
    public required string AuDestination { get; init; }
    public required string AuAuth { get; init; }
    public required string AuUser { get; init; }
    public required string AuPass { get; init; }
    public required string AuQueue { get; init; }
    public required string AuAddToQueue { get; init; }
    public required string AuErrScheme { get; init; }
    public required string AuErrInvalid { get; init; }

    // Browser capture confirm
    public required string CapDlgTitle { get; init; }
    public required string CapUrl { get; init; }
    public required string CapSizeUnknown { get; init; }
    public required string CapPrevDone { get; init; }
    public required string CapPrevInList { get; init; }
    public required string CapPrevOtherLink { get; init; }
    public required string CapPrevGone { get; init; }
    public required string CapPrevShow { get; init; }
    public required string FmQuality { get; init; }
    public required string FmLoading { get; init; }
    public required string FmDownloadDisabled { get; init; }
    public required string CapCategory { get; init; }
    public required string CapAuto { get; init; }
    public required string CapSaveAs { get; init; }
    public required string CapRememberPath { get; init; }
    public required string CapNotes { get; init; }
    public required string CaptureConfirm { get; init; }
    public required string CapLater { get; init; }

    // Download complete dialog
    public required string DcTitle { get; init; }
    public required string DcAddress { get; init; }
    public required string DcSavedAs { get; init; }
    public required string DcOpen { get; init; }
    public required string DcOpenWith { get; init; }
    public required string DcOpenFolder { get; init; }
    public required string DcClose { get; init; }
    public required string DcDontShowAgain { get; init; }

    // Batch-links add
    public required string BlTitle { get; init; }
    public required string BlFromPageFmt { get; init; }
    public required string BlFilterHint { get; init; }
    public required string BlSelectAll { get; init; }
    public required string BlSelectNone { get; init; }
    public required string BlSelectedFmt { get; init; }
    public required string BlAddFmt { get; init; }
    public required string BlAddOne { get; init; }

    // Playlist add
    public required string PlTitle { get; init; }
    public required string PlSelectAll { get; init; }
    public required string PlSelectNone { get; init; }
    public required string PlSelectedFmt { get; init; }
    public required string PlQuality { get; init; }
    public required string PlQBest { get; init; }
    public required string PlQBestAny { get; init; }
    public required string PlQAudioFmt { get; init; }
    public required string PlOptFolder { get; init; }
    public required string PlOptNumber { get; init; }
    public required string PlAddFmt { get; init; }
    public required string PlAddStart { get; init; }
    public required string PlReading { get; init; }
    public required string PlUnavailable { get; init; }
    public required string PlSkippedOne { get; init; }
    public required string PlSkippedFmt { get; init; }
    public required string PlLarge { get; init; }
    public required string PlTruncatedFmt { get; init; }
    public required string PlError { get; init; }
    public required string PlEmpty { get; init; }
    public required string PlRetry { get; init; }
    public required string PlVideosOne { get; init; }
    public required string PlVideosFmt { get; init; }
    public required string PlDurHmFmt { get; init; }
    public required string PlDurMFmt { get; init; }
    public required string PlUntitled { get; init; }
    public required string PlAddFailed { get; init; }
    public required string PlWholePlaylist { get; init; }
    public required string BlShowMoreFmt { get; init; }
    public required string BlShowLess { get; init; }
    public required string MImportTxt { get; init; }
    public required string BlImportTitleFmt { get; init; }
    public required string BlImportLinksFmt { get; init; }
    public required string BlImportLinksOne { get; init; }
    public required string BlImportDupFmt { get; init; }
    public required string BlImportDupOne { get; init; }
    public required string BlImportNoLinkFmt { get; init; }
    public required string BlImportNoLinkOne { get; init; }
    public required string BlImportTruncatedFmt { get; init; }
    public required string BlSaveTo { get; init; }
    public required string BlMakeFolderFmt { get; init; }
    public required string BlAddToQueue { get; init; }
    public required string BlInList { get; init; }
    public required string BlVideo { get; init; }
    public required string BlImportEmpty { get; init; }
    public required string BlImportTooLarge { get; init; }
    public required string BlImportUnreadable { get; init; }
    public required string BlPickTextTitle { get; init; }

    // Feedback window
    public required string FbMenu { get; init; }
    public required string FbTitle { get; init; }
    public required string FbSubtitle { get; init; }
    public required string FbKindIdea { get; init; }
    public required string FbKindBug { get; init; }
    public required string FbMessageLabel { get; init; }
    public required string FbIdeaHint { get; init; }
    public required string FbBugHint { get; init; }
    public required string FbPhIdea { get; init; }
    public required string FbPhBug { get; init; }
    public required string FbHintShort { get; init; }
    public required string FbHintIdea { get; init; }
    public required string FbHintBug { get; init; }

    /// <summary>On Linux the <see cref="FbDiagSubLinux"/> wording is shown instead.</summary>
    public required string FbDiagSub
    {
        // Evaluated on every read, not at construction: on Linux the value given to init is
        // ignored and FbDiagSubLinux is returned, elsewhere the stored _fbDiagSub is returned.
        // Because both properties are required, a table must supply both wordings whatever system
        // it runs on.
        get => OperatingSystem.IsLinux() ? FbDiagSubLinux : _fbDiagSub;
        // Writes to a backing field instead of using an auto-property so the getter above can
        // substitute the Linux text; the value is still stored on Linux, it is just not returned
        // there.
        init => _fbDiagSub = value;
    }

    /// <summary>
    /// Only returned through FbDiagSub when OperatingSystem.IsLinux() is true; on other systems
    /// nothing in this class reads it.
    /// </summary>
    public required string FbDiagSubLinux { get; init; }
    public required string FbDiagNote { get; init; }
    public required string FbSendingSub { get; init; }
    public required string FbSentIdea { get; init; }
    public required string FbSentBug { get; init; }
    public required string FbAnother { get; init; }
    public required string FbOk { get; init; }
    public required string FbEmailLabel { get; init; }
    public required string FbAttachDiag { get; init; }
    public required string FbPrivacy { get; init; }
    public required string FbSend { get; init; }
    public required string FbSending { get; init; }
    public required string FbSentTitle { get; init; }
    public required string FbRejected { get; init; }
    public required string FbUnavailable { get; init; }
    /// <summary>
    /// The fallback of FailureLabel for any non-empty code it does not list, so a daemon failure
    /// code with no case there is shown to the user as this text.
    /// </summary>
    public required string FcGeneric { get; init; }

    // Updates
    public required string UpdHeadline { get; init; }
    public required string UpdChecking { get; init; }
    public required string UpdCheckingSub { get; init; }
    public required string UpdUpToDateTitle { get; init; }
    public required string UpdUpToDateSub { get; init; }
    public required string UpdNoneFmt { get; init; }
    public required string UpdUpdatedOkTitle { get; init; }
    public required string UpdUpdatedOkFmt { get; init; }
    public required string UpdSnapTitle { get; init; }
    public required string UpdSnapManaged { get; init; }
    public required string UpdCheckFailedTitle { get; init; }
    public required string UpdError { get; init; }
    public required string UpdNotConfigured { get; init; }
    public required string UpdFeedUnavailable { get; init; }
    public required string UpdProxyNeedsPassword { get; init; }
    public required string UpdStoreAvailable { get; init; }
    public required string UpdStoreCheckUnavailable { get; init; }
    public required string UpdAvailableFmt { get; init; }
    public required string UpdAvailableBannerFmt { get; init; }
    public required string UpdSublineFmt { get; init; }
    public required string UpdPillTipFmt { get; init; }
    public required string UpdToastTitle { get; init; }
    public required string UpdToastBodyFmt { get; init; }
    public required string UpdTagNew { get; init; }
    public required string UpdTagImp { get; init; }
    public required string UpdTagFix { get; init; }
    public required string UpdTagSec { get; init; }
    public required string UpdTagAi { get; init; }
    public required string UpdNotesN { get; init; }
    public required string UpdDownloading { get; init; }
    public required string UpdEtaFmt { get; init; }
    public required string UpdVerifying { get; init; }
    public required string UpdCancelled { get; init; }
    public required string UpdDownloadFailedTitle { get; init; }
    public required string UpdDownloadNotFoundMsg { get; init; }
    public required string UpdDownloadCorruptMsg { get; init; }
    public required string UpdDownloadFailedMsg { get; init; }
    public required string UpdReady { get; init; }
    public required string UpdInstall { get; init; }
    public required string UpdOpenInBrowser { get; init; }
    public required string UpdInstallVerifying { get; init; }
    public required string UpdInstallStarted { get; init; }
    /// <summary>
    /// The Linux install texts are separate properties; unlike FbDiagSub, no getter here chooses
    /// between them by operating system, so the code that reads them decides which one applies.
    /// </summary>
    public required string UpdInstallStartedLinux { get; init; }
    public required string UpdInstallTampered { get; init; }
    public required string UpdInstallRejectedLinux { get; init; }
    public required string UpdInstallFailed { get; init; }
    public required string UpdInstallFailedLinux { get; init; }
    public required string UpdSource { get; init; }
    public required string UpdSourceDirect { get; init; }
    public required string UpdSourceStore { get; init; }
    public required string UpdSourceSnap { get; init; }
    public required string UpdSourceTest { get; init; }
    public required string UpdChannel { get; init; }
    public required string UpdChannelStable { get; init; }
    public required string UpdChannelBeta { get; init; }
    public required string UpdLastCheck { get; init; }

    /// <summary>Returns the string table for the given UI language.</summary>
    public static UiStrings For(UiLang lang) => lang switch
    {
        UiLang.Fa => Fa,
        UiLang.En => En,
        UiLang.Ar => Ar,
        UiLang.De => De,
        UiLang.Tr => Tr,
        _ => throw new ArgumentOutOfRangeException(nameof(lang), lang, "This language has no UiStrings table — add one below."),
    };

    /// <summary>Maps a daemon download status to its localized label; unknown statuses are returned as is.</summary>
    public string StatusLabel(string status) => status switch
    {
        "downloading" => Downloading,
        "completed" => Completed,
        "paused" => Paused,
        "queued" => Queued,
        "failed" => Error,
        "cancelled" => Cancelled,
        _ => status,
    };

    // Status labels
    public required string Downloading { get; init; }
    /// <summary>
    /// The six status labels are what StatusLabel returns; the match is exact and case-sensitive,
    /// and any other status string, including an empty one, is returned unchanged.
    /// </summary>
    public required string Completed { get; init; }
    public required string Paused { get; init; }
    public required string Queued { get; init; }
    /// <summary>
    /// Returned for the daemon status "failed", not "error"; a status spelled "error" matches no
    /// case and is shown as the raw word.
    /// </summary>
    public required string Error { get; init; }
    /// <summary>
    /// Returned only for "cancelled" spelled with two l's; "canceled" falls through StatusLabel and
    /// is shown as is.
    /// </summary>
    public required string Cancelled { get; init; }

    // App, navigation and connection
    public required string AppName { get; init; }
    public required string All { get; init; }
    public required string Unfinished { get; init; }
    public required string Finished { get; init; }
    public required string SmartSearchTip { get; init; }
    public required string Preparing { get; init; }
    public required string Reconnecting { get; init; }
    public required string DemoActionNote { get; init; }

    private readonly string _stProxyModeSystemNote = "";
    private readonly string _stProxyModeDirectNote = "";
    /// <summary>
    /// Backing store for FbDiagSub; its initial "" is replaced whenever FbDiagSub is set during
    /// construction, since FbDiagSub's init accessor writes here.
    /// </summary>
    private readonly string _fbDiagSub = "";
}
