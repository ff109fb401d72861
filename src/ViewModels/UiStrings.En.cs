namespace Alvavan.UI.ViewModels;

public sealed partial class UiStrings
{
    /// <summary>
    /// The English table. It is also the source the other tables are translated from: a
    /// <c>// comment</c> above an entry says what its placeholders are filled with or where a
    /// short word appears. Every {n} placeholder of a format entry must stay in each translation.
    /// </summary>
    public static UiStrings En { get; } = new()
    {
        // Details panel
        // Label of the current download speed.
        DetRate = "Speed",
        DetLeft = "Time left",
        // Label of the amount downloaded so far.
        DetGot = "Downloaded",
        // Label saying whether the server lets the download resume after a pause.
        DetResume = "Resumable",
        DetConns = "Connections",
        DetPriority = "Priority",
        DetSource = "Source",
        // Label of the server's response time; the value is a number followed by DetMs.
        DetResponse = "Response",
        // Unit after a number: milliseconds.
        DetMs = "ms",
        // Label of the time the download was started.
        DetAtStart = "Started",
        DetSaveAs = "Save as",
        DetSegments = "Segments",
        // Label in front of the reason a file went to its category or folder (followed by the reason).
        DetWhy = "Why here:",
        Yes = "Yes",
        No = "No",
        Close = "Close",
        Cancel = "Cancel",
        // Button: add the download to the list without starting it.
        Later = "Later",
        StartNow = "Start now",
        NotImplemented = "This isn't available yet.",
        RemoveTitle = "Remove download",
        RemoveMsg = "Remove this download from the list?",
        RemoveActiveMsg = "Pause the download before removing it.",
        // Context-menu item.
        CmRemove = "Remove",
        RemoveAlsoDelete = "Also delete the downloaded file",
        RemovePermanentWarn = "The file will be deleted permanently and can't be restored.",

        // Properties window
        PrTitle = "Properties",
        // Row label in a narrow column (about 12 characters): file type.
        PrType = "Type",
        PrStatus = "Status",
        PrSize = "Size",
        // Column headers of the download list (beside PrSize and PrStatus).
        PrName = "File name",
        // The date the download was added or last changed.
        PrDate = "Date",
        // Unit after the exact byte count, as in "1,048,576 bytes".
        PrBytes = "bytes",
        PrSaveTo = "Saved to",
        // Button: move the finished file to another folder.
        PrMove = "Move…",
        // Row label: the download's web address.
        PrAddr = "Address",
        PrDesc = "Description",
        // Row label: the site the download came from.
        PrFrom = "From",
        // Row label: the page that linked to the file (HTTP referrer).
        PrReferer = "Referrer",
        PrLogin = "Username",
        PrPass = "Password",
        PrOpen = "Open",
        PrOk = "OK",

        // Context menu (Downloads view)
        CmResume = "Resume",
        CmPause = "Pause",
        CmCancel = "Cancel",
        // Moves the download up in the queue.
        CmRaise = "Raise priority",
        CmLower = "Lower priority",
        CmChangeCategory = "Change category…",
        // Opens the properties window.
        CmDetails = "Properties",
        CmOpenFile = "Open file",
        CmShowInFolder = "Show in folder",
        CmCopyLink = "Copy link",
        LinkCopiedOne = "Link copied.",
        // {0} = number of links copied.
        LinkCopiedManyFmt = "{0} links copied.",
        OpenNotAllowedMsg = "This file can't be opened from here.",
        OpenFileMissingMsg = "The file is no longer where it was saved.",
        // Short status chip shown instead of the status when the finished file is gone.
        StatusFileMissing = "File missing",
        CmRedownload = "Download again",
        RedownloadNoSourceMsg = "This download has no link to download it again from.",

        // Humanized file-operation daemon errors
        FileErrNotFound = "File not found.",
        FileErrNotAFile = "The target is not a file.",
        FileErrNotAllowed = "This file operation is not allowed.",
        FileErrFailed = "The file operation failed.",
        FileErrInvalidName = "That file name is not valid.",
        FileErrAlreadyExists = "A file with that name already exists.",
        FileErrInUse = "The file is in use by another program.",
        // Notification titles; the notification's text is the file name.
        NtRemovedTitle = "Download removed",
        NtRemovedDeletedTitle = "Download and file deleted",
        NtRemovedTrashedTitle = "Download removed, file moved to trash",
        RemoveDeleteFile = "Delete the file too",
        RemoveToTrash = "Move to trash",
        RemovePermanentOpt = "Delete permanently",
        CmRename = "Rename…",
        // Text-box context menu.
        CtxCut = "Cut",
        CtxCopy = "Copy",
        CtxPaste = "Paste",
        CtxSelectAll = "Select all",

        // Link renewal
        CmRenewLink = "Renew link…",
        RenewTitle = "Renew download link",
        RenewSub = "Paste a fresh link to the same file; the download continues where it stopped.",
        RenewUrlLabel = "New link",
        RenewConfirm = "Renew",
        RenewErrSize = "The new link points to a file of a different size.",
        RenewErrSizeUnknown = "The new link doesn't report the file's size, so it can't be checked.",
        RenewErrOriginalUnknown = "The original file's size is unknown, so the new link can't be checked.",
        RenewErrNoRange = "The new link's server can't resume downloads.",
        RenewErrNotRenewable = "This download's link can't be renewed.",
        RenewErrBadUrl = "That doesn't look like a valid link.",
        // Button text while the new link is being checked.
        RenewChecking = "Checking…",
        RenewErrUnreachable = "The new link can't be reached.",
        RenewErrDestExists = "A file with this name already exists in the destination folder.",

        // Site passwords
        // Context-menu item: the password for archives from this site.
        CmSitePass = "Archive password…",
        SpTitle = "Archive password for this site",
        SpHostLabel = "Site",
        SpPassLabel = "Password",
        SpHint = "Archives from this site will open with this password. Leave it empty to remove it.",
        SpCopy = "Copy",
        SpSaved = "Password saved.",
        SpRemoved = "Password removed.",
        SpCopied = "Password copied.",
        // Progress-window tab.
        PgArchivePass = "Password",
        SpAutoCopied = "The archive password was copied to the clipboard.",
        // {0} = the guessed password that was copied (usually "www." plus the site name).
        SpGuessCopiedFmt = "No saved password; copied the likely one: {0}",

        // Progress window
        // Prefix of a connection row, followed by its number ("Conn 3"); at most 5 characters.
        PgConnLabel = "Conn",
        PgPause = "Pause",
        PgResume = "Resume",
        // Button for a paused download whose server can't resume: it starts over.
        ProgRestart = "Restart",
        ProgResumeQueue = "Resume queue",
        ProgStartNow = "Start now",
        ProgQueueSuspended = "The queue is stopped, so this download is waiting.",
        ProgWaitingSlot = "Waiting for a free slot in the queue.",
        ProgNoRange = "This server can't resume: pausing will restart the download from the beginning.",
        // Phase label while the downloaded video and audio are joined into one file.
        ProgMerging = "Merging…",
        // Progress-window tab: what happens when the download completes.
        PgTabDone = "When done",
        // Check box on that tab: scan the finished file for viruses.
        PgOcScan = "Scan for viruses",

        // Reports
        // Navigation item (short).
        RepNav = "Report",
        RepTitle = "Usage report",
        RepSub = "How much you downloaded, and when.",
        RepExport = "Export CSV",
        // Period selector chip.
        RepM = "This month",
        RepPrevM = "Last month",
        RepY = "This year",
        RepTotal = "Total downloaded",
        RepFiles = "Files completed",
        RepAvg = "Average speed",
        RepPeak = "Peak speed",
        RepDaily = "Downloaded per day",
        // Chart legend entries.
        RepLegDay = "Day",
        RepLegPeak = "Peak day",
        RepLegToday = "Today",
        RepByCat = "By category",
        RepQuota = "Monthly quota",
        RepQuotaLimit = "Limit (GB)",
        RepQuotaOk = "Within your quota",
        RepQuotaWarn = "Close to your quota",
        RepQuotaOver = "Over your quota",
        RepTop = "Largest downloads",
        RepTopSub = "The biggest files of this period",
        // Follows a percentage with an arrow, as in "▲ 12% vs previous period".
        RepVsPrev = "vs previous period",
        // {0} = number of downloads in progress.
        RepInProgressFmt = "{0} in progress",
        // {0} = the largest day's amount, such as "17.8 GB".
        RepPeakDayFmt = "Peak: {0}",

        // Category labels
        Compressed = "Compressed",
        Documents = "Documents",
        Music = "Music",
        Programs = "Programs",
        Video = "Video",
        Pictures = "Pictures",

        // Smart categories
        // Badge (2-3 characters) on files whose category the AI chose.
        AiBadge = "AI",
        AiBadgeTip = "Category chosen by AI. Right-click the download to change it.",
        AiNoticeTitle = "Sorted automatically",
        // {0} = file name, {1} = category label (Compressed, Documents …). A notification: no "?", "/", "&" or "=" in it.
        AiNoticeBodyFmt = "“{0}” was filed under {1}. Right-click a download to change its category.",
        // Content classes, lower case: shown inside WhyAiFmt/WhyTitleFmt, and capitalized by the code in the category list.
        ClsSeries = "series",
        ClsMovie = "movie",
        ClsCourse = "course",
        ClsClip = "clip",
        ClsMusic = "music",
        ClsPodcast = "podcast",
        ClsBook = "book",
        ClsDocument = "document",
        ClsSoftware = "software",
        ClsImage = "image",
        ClsSubtitle = "subtitle",
        ClsArchive = "archive",
        // Reasons a file went to its folder; several are joined with " · " after DetWhy.
        WhyBesideVideo = "saved next to its video",
        WhyUserChoice = "you chose the category",
        WhyUserFolder = "you chose the folder",
        WhyUserRule = "your rule for this site",
        WhyFilename = "file name",
        WhyMediaEngine = "media download",
        WhyUrlExtension = "link's file extension",
        WhyContentType = "server's content type",
        WhyAi = "AI",
        WhyContentSniff = "file contents",
        WhyFoldersOff = "category folders are off",
        WhyNone = "default folder",
        // {0} = a content class (ClsSeries … ClsArchive).
        WhyAiFmt = "AI: {0}",
        // {0} = a content class (ClsSeries … ClsArchive).
        WhyTitleFmt = "title: {0}",
        // {0} = a decoy name (DecoyVideo … DecoyArchive).
        WhyDisguisedFmt = "disguised as {0}",
        // Decoy names, inserted into "disguised as {0}": give them the article or case those sentences need.
        DecoyVideo = "a video",
        DecoyAudio = "an audio file",
        DecoyDocument = "a document",
        DecoyImage = "an image",
        DecoyArchive = "an archive",
        // {0} = a decoy name (DecoyVideo … DecoyArchive).
        DisguisedBadgeTip = "Disguised as {0}: the content doesn't match the name.",
        DisguisedTitle = "Disguised file",
        // {0} = file name, {1} = a decoy name. A notification: no "?", "/", "&" or "=" in it.
        DisguisedBodyFmt = "“{0}” is disguised as {1} but contains something else. Open it only if you trust the source.",
        CorrectDoneTitle = "Category changed",
        // {0} = file name, {1} = category label. A notification: no "?", "/", "&" or "=" in it.
        CorrectDoneFmt = "“{0}” is now under {1}.",
        // {0} = site host name, {1} = category label.
        RuleAskBodyFmt = "Always put downloads from {0} under {1}?",
        SvSmartOn = "Smart categories are on: files are sorted by content and site, not only by extension.",
        SvSmartOff = "Smart categories aren't available; files are sorted by extension.",
        SvLearnNone = "Nothing learned yet.",
        // {0} = number of corrections applied.
        SvLearnCountFmt = "Applied {0} times",
        // {0} = site host name, {1} = category label.
        SvLearnRuleFmt = "{0} → {1}",
        // Settings group: the corrections and site rules ALVAVAN learned.
        StLearnGroup = "What ALVAVAN learned",
        StLearnReset = "Forget what was learned",
        // Inline question, answered with Cancel or Yes.
        StLearnResetConfirm = "Forget all corrections and site rules?",
        SvGeneralTypes = "Files that fit no other category are saved here.",
        SvOtherTypes = "Programs, and every file type not listed in another category.",

        // Rename
        RenameTitle = "Rename file",
        RenameLabel = "New name",
        RenameNotAllowedMsg = "Only a finished file that is still on disk can be renamed.",

        // Hash verification
        CmVerifyHash = "Verify hash…",
        VhTitle = "Verify file hash",
        VhPasteLabel = "Expected hash",
        VhPasteHint = "Paste the expected hash, or leave it empty to just compute one",
        VhVerify = "Verify",
        VhComputing = "Computing…",
        VhComputedLabel = "File's hash",
        VhMatch = "Match: the file is intact.",
        VhMismatch = "No match: the file differs from the expected one.",
        VhBadPasteMsg = "That isn't a hash this app recognizes.",
        VhNotAllowedMsg = "Only a finished file that is still on disk can be verified.",

        // Selection and bulk actions
        // {0} = number of downloads the action failed for.
        BulkFailedFmt = "Failed for {0} downloads.",
        // {0} = number of selected downloads (toolbar).
        SelectedCountFmt = "{0} Selected",
        SelectedLabel = "Selected",
        // Toolbar tooltips while downloads are selected.
        SelTipClear = "Clear selection",
        SelTipResume = "Resume selected",
        SelTipPause = "Pause selected",
        SelTipPauseAll = "Pause all",
        SelTipRetry = "Retry selected",
        SelTipRemove = "Remove selected",
        SelTipSettings = "Settings",
        // {0} = downloads selected, {1} = downloads the action was applied to, {2} = downloads skipped.
        BulkSummaryFmt = "{1} of {0} updated, {2} skipped.",
        SingleOnlyMsg = "Select a single download for this.",
        BulkPause = "Pause",
        BulkResume = "Resume",
        BulkCancel = "Cancel",
        BulkRemove = "Remove",
        // Button: clear the selection.
        BulkClear = "Clear",
        CmMove = "Move to…",
        MoveTitle = "Move file",
        MoveLabel = "Destination folder",
        MoveNotAllowedMsg = "Only a finished file that is still on disk can be moved.",
        // Notification title; the text is the file name.
        NtMovedTitle = "File moved",
        BulkMove = "Move",
        // {0} = downloads selected, {1} = files moved, {2} = downloads skipped.
        BulkMoveSummaryFmt = "{1} of {0} moved, {2} skipped.",
        BulkRemoveTitle = "Remove downloads",
        BulkRemoveMsg = "Remove the selected downloads from the list?",
        StFoldersGroup = "Move-to folders",
        StAddFolder = "Add folder…",
        // Marks the default save folder in the folder list.
        StFolderDefault = "Default",

        // Speed limit
        SetSpeedLimit = "Speed limit…",
        SpeedLimitTitle = "Speed limit for this download",
        SpeedLimitLabel = "Limit",
        SpeedLimitHint = "Leave it empty or enter 0 for no limit.",
        // {0} = the current limit (a speed such as "512 KB/s", or SpeedLimitUnlimited).
        SpeedLimitCurrentFmt = "Current limit: {0}",
        SpeedLimitUnlimited = "unlimited",
        SpeedLimitClear = "Remove limit",
        SpeedLimitInvalidMsg = "Enter a speed between 1 KB/s and 10 GB/s, or leave it empty.",
        DetailsSpeedLimit = "Speed limit",

        // Retries
        CmRetryNow = "Retry now",
        RetryNotAllowedMsg = "Only a failed download can be retried.",
        // Short status chip of a failed download that will be retried automatically.
        StatusRetryWaiting = "Retrying soon",
        DetFailure = "Failure",
        DetRetries = "Retries",
        DetNextRetry = "Next retry",
        CmRetryPolicy = "Retry policy…",
        RetryPolicyTitle = "Retry policy for this download",
        RetryPolicyEnableLabel = "Retry automatically when it fails",
        RetryPolicyMaxLabel = "Maximum retries",
        RetryPolicyDisable = "Turn off retries",
        RetryDefaultsInvalidMsg = "Enter a number of retries from 0 to 10.",
        StRetryGroup = "Automatic retry",
        StRetryEnable = "Retry failed downloads automatically",
        StRetryMax = "Maximum retries",
        BulkRetry = "Retry",
        // {0} = downloads selected, {1} = downloads retried, {2} = downloads skipped.
        BulkRetrySummaryFmt = "{1} of {0} retried, {2} skipped.",

        // Diagnostics
        StDiagnosticsGroup = "Diagnostics",
        StDiagnosticsBlurb = "Save a report with the app's recent log to send with a bug report. Links and file names are left out.",
        ExportBugReport = "Export bug report…",
        BugReportTitle = "Export bug report",
        BugReportSave = "Save report",
        // Notification title; the text is where the report was saved.
        BugReportSavedTitle = "Bug report saved",
        BugReportFailedMsg = "The bug report could not be saved.",

        // Browser integration (settings page, startup check, repair)
        // Notification title and text shown by the "add browser" button. A notification: no "?", "/", "&" or "=" in it.
        BrAdd = "Add a browser",
        BrAddInfo = "Install the ALVAVAN extension from your browser's extension store, then run the check again.",
        // Short status labels of the browser connection (badge).
        BiLblUnknown = "Not checked",
        BiLblDemo = "Demo",
        BiLblCheckFailed = "Check failed",
        BiLblHealthy = "Connected",
        BiLblDaemonIssue = "Engine problem",
        BiLblRegistrationMissing = "Not registered",
        BiLblHkcuBlocked = "Blocked",
        BiLblForbidden = "Not allowed",
        BiLblHostExited = "Host stopped",
        BiLblFraming = "Message error",
        BiLblProtocol = "Version mismatch",
        // One-sentence explanations under the label.
        BiUnknown = "Run the check to see whether your browsers can hand downloads to ALVAVAN.",
        BiCheckFailedSummary = "The check itself failed. Try again, or repair the connection.",
        BiHealthy = "Your browsers can hand downloads to ALVAVAN.",
        BiDaemonIssue = "The browser connection is fine, but the download engine isn't responding.",
        BiRegistrationMissing = "The browser connector isn't registered. Repair to register it.",
        BiHkcuBlocked = "A system policy blocks the per-user registration. Repair to register for all users.",
        BiForbidden = "The browser isn't allowed to start the connector. Check the extension's permissions.",
        BiHostExited = "The connector started but stopped right away. Repair usually fixes this.",
        BiFraming = "The browser and the connector couldn't understand each other's messages.",
        BiProtocol = "The extension and the app are different versions. Update both.",
        // Per-browser row details.
        BiRowOk = "Registered",
        BiRowHostMissing = "Connector program missing",
        BiRowNotRegistered = "Not registered",
        BiRowWindowsOnly = "Windows only",
        // Followed by ": " and a technical detail.
        BiRowManifestProblem = "Registration file problem",
        BiDiagCopied = "Diagnostics copied to the clipboard.",
        StBrowserRepair = "Repair connection",
        StBrowserRepairOk = "Browser connection repaired.",
        StBrowserRepairFail = "The browser connection could not be fully repaired.",
        StBrowserRepairUnavailable = "Repair isn't available in this build.",
        // Check box: browsers may hand their downloads over.
        StBrowserIntegration = "Let browsers hand downloads to ALVAVAN",
        // Registers the browser connector for the current user only.
        StBrowserRegisterUser = "Register for this user",
        StBrowserExtId = "Extension id (32 letters a–p)",
        // Registers it for every user of the computer; asks for administrator rights.
        StBrowserFixAdmin = "Register for all users (administrator)",
        StBrowserCopyDiag = "Copy diagnostics",
        // Headings of the two lists on the file-types settings page.
        StCaptureTypes = "File types to take from the browser",
        StCaptureExclusions = "Sites whose downloads stay in the browser",
        // Per-browser repair result, after the browser's name and ": ".
        StBrowserStateReady = "ready",
        StBrowserStateRepaired = "repaired",
        StBrowserStateUnavailable = "not available",
        StBrowserStartupConnected = "Connected",
        StBrowserStartupConnectedSummary = "The browser connector is registered and working.",
        StBrowserStartupRepairNeeded = "Needs repair",
        StBrowserStartupRepairSummary = "The browser connector needs repair before browsers can hand over downloads.",
        StBrowserSnapPermissionLabel = "Permission needed",
        // {0} = the terminal command that grants the permission (shown as is).
        StBrowserSnapPermissionFmt = "The Snap package needs permission to talk to your browser. Run this in a terminal: {0}",
        // Extension presence.
        ExtConnected = "Extension connected",
        ExtNeverSeen = "Extension not seen yet",
        ExtUnknown = "Extension status unknown",
        // Followed by a date and time.
        ExtLastSeen = "Extension last seen",

        // First-run wizard
        FrTitle = "Welcome to ALVAVAN",
        FrBack = "Back",
        FrNext = "Next",
        FrDone = "Finish",
        FrSkip = "Skip setup",
        // Button of the main window's setup banner, beside FrSkip: opens the wizard.
        FrBannerSetup = "Start setup",
        // Step names in the wizard's side bar.
        FrStepWelcome = "Welcome",
        FrStepExtension = "Browser extension",
        FrStepVerify = "Check",
        FrStepFinish = "Done",
        FrWelcomeTitle = "Fast, resumable downloads",
        FrWelcomeBody = "ALVAVAN downloads files in several parts at once, resumes after interruptions and sorts what you download into folders.",
        FrWelcomeHint = "Setup takes about a minute.",
        FrExtTitle = "Add the browser extension",
        FrExtBody = "The extension hands downloads from your browser to ALVAVAN. Install it in each browser you use.",
        // Buttons, about 22 characters at most.
        FrExtInstallChrome = "Add to Chrome",
        FrExtInstallEdge = "Add to Edge",
        FrExtInstallFirefox = "Add to Firefox",
        FrExtNeverSilent = "ALVAVAN never installs anything in your browser without you.",
        FrVerifyTitle = "Check the connection",
        FrVerifyBody = "Make sure your browser can reach ALVAVAN.",
        FrVerifyRun = "Run check",
        // Check-list rows.
        FrVerifyRegistration = "Browser connector registered",
        FrVerifyHost = "Connector program found",
        FrVerifyDaemon = "Download engine running",
        FrVerifyPopupHint = "You can also open the extension's popup in your browser to see whether it is connected.",
        FrConnected = "All set: your browser is connected.",
        FrPolicyBlocked = "A system policy blocks the browser connector.",
        FrRepairNeeded = "The connection needs repair.",
        FrFinishTitle = "You're ready",
        FrFinishBody = "Click a download link in your browser, or paste a link with Add URL.",

        // Scheduler
        // Navigation item (short).
        ScNav = "Scheduler",
        ScTime = "Time",
        ScRepeat = "Repeat",
        ScAddStart = "Add start time",
        ScAddPause = "Add pause time",
        ScNoTasks = "No scheduled tasks.",
        ScTasksTitle = "Scheduled tasks",
        ScStartQueue = "Start the queue",
        ScPauseActive = "Pause active downloads",
        ScDelete = "Delete",
        ScEnabled = "Enabled",
        ScDaily = "Every day",
        ScEnable = "Turn on the scheduler",
        // Scheduler mode: run the queue right away.
        ScModeNow = "Now",
        // Scheduler mode: run the queue in a time window.
        ScModeSched = "On a schedule",
        ScStartNow = "Start now",
        ScStopNow = "Stop now",
        // Queue state.
        ScRunning = "Running",
        ScIdle = "Idle",
        ScEmptyQ = "The queue is empty.",
        ScConcurrent = "Downloads at once",
        // Tooltips of the queue row buttons.
        ScUp = "Move up",
        ScDown = "Move down",
        ScRemoveQ = "Remove from queue",
        // Day presets: chips, and also the days part of the summary sentence below.
        ScPresetAll = "Every day",
        ScPresetWeek = "Workdays",
        ScPresetEnd = "Weekend",
        ScPresetCustom = "Selected days",
        // Summary pieces, put together as: "{ScSumA} {days} {ScSumStart} 01:00 {ScSumTo} 07:00. {ScSumThen}: {after}."
        ScSumA = "Schedule:",
        ScSumStart = "— start at",
        ScSumTo = "and stop at",
        ScSumThen = "Then",
        ScSumNow = "The queue runs now, without a time window.",
        ScSumOff = "The scheduler is off.",
        // After a number: "3 in queue".
        ScInQueue = "in queue",
        ScTimeTitle = "Time window",
        ScStartAt = "Start at",
        ScStopAt = "Stop at",
        ScDays = "Days",
        // Section label, and the title of the notification when the queue is done (its text is ScSleep or ScShutdown).
        ScWhenDone = "When the queue is done",
        ScNothing = "Do nothing",
        ScSleep = "Sleep",
        ScShutdown = "Shut down",
        // Day chips (2-3 letters), in display order: this language's week starts on Monday.
        ScDayLabels = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"],

        // Tray and notifications
        TrayShow = "Show ALVAVAN",
        TrayExit = "Exit",
        // Tray tooltip after a number: "ALVAVAN — 3 active — 2.1 MB/s".
        TrayActive = "active",
        // Menu items (main menu and tray menu).
        MAddUrl = "Add URL…",
        MPauseAll = "Pause all",
        MResumeAll = "Resume all",
        MStartQ = "Start queue",
        MStopQ = "Stop queue",
        MLang = "Language",
        // The category list: sidebar heading, menu item that shows or hides it, settings group.
        MCategories = "Categories",
        // Switches between the light and the dark theme.
        MTheme = "Switch theme",
        MFontSize = "Text size",
        // Text-size choices (menu items and chips).
        MFontSmall = "Small",
        MFontNormal = "Normal",
        MFontLarge = "Large",
        MHideToolbar = "Hide toolbar",
        MShowToolbar = "Show toolbar",
        // Removes every completed download from the list.
        MRemoveCompleted = "Remove completed",
        MHelp = "Help",
        // Menu item and the title of the About box.
        MAbout = "About ALVAVAN",
        // About-box buttons.
        MWebsite = "Website",
        MTelegram = "Telegram channel",
        StTitle = "Settings",
        // Settings pages (side list).
        StCatGeneral = "General",
        StCatDownload = "Downloads",
        StCatProxy = "Proxy",
        StCatBrowser = "Browsers",
        StCatFileTypes = "File types",
        // Check boxes.
        StLaunchAtStartup = "Start ALVAVAN when you sign in",
        StClipboardMonitor = "Watch the clipboard for links",
        StConfirmDelete = "Ask before removing a download",
        StDoubleClickOpens = "Double-click opens the finished file",
        StShowCompleteDialog = "Show a window when a download completes",
        StFolderFollowsLast = "Save new downloads to the last folder you chose",
        StAutoStartOnAdd = "Start downloads as soon as they are added",
        StResumeEnabled = "Resume interrupted downloads",
        StCategoryFolders = "Save each category in its own folder",
        StMinTray = "Hide in the tray when minimized",
        StStartMin = "Start minimized",
        StShowTray = "Show the tray icon",
        StTrayGroup = "Tray",
        StNotifyGroup = "Notifications",
        StNotifyEnable = "Show notifications",
        StNotifyCompleted = "When a download completes",
        StNotifyFailed = "When a download fails",
        StNotifyDisconnect = "When the download engine disconnects",
        NtCompletedTitle = "Download complete",
        // {0} = file name.
        NtCompletedBody = "{0} has finished downloading.",
        NtFailedTitle = "Download failed",
        // {0} = file name, {1} = error code and message (may be empty).
        NtFailedBody = "{0} could not be downloaded. {1}",
        NtDisconnectTitle = "Engine disconnected",
        NtDisconnectBody = "The download engine stopped responding. ALVAVAN is reconnecting.",

        // Failure labels
        FcNetworkTimeout = "The connection timed out.",
        FcConnectionLost = "The connection was lost.",
        FcDnsFailed = "The server's name could not be found.",
        FcTlsFailed = "A secure connection could not be made.",
        FcHttp403 = "The server refused access (403).",
        FcHttp404 = "The file was not found on the server (404).",
        FcHttp429 = "The server got too many requests; try again later (429).",
        FcHttp5xx = "The server had an error (5xx).",
        FcHttpOther = "The server returned an unexpected response.",
        FcDiskFull = "The disk is full.",
        FcPermissionDenied = "No permission to write to the save folder.",
        FcFileMissing = "The partly downloaded file is missing.",
        FcSizeMismatch = "The downloaded file doesn't match the expected size or checksum.",
        FcInterrupted = "The download engine was interrupted.",
        FcServerErrorPage = "The server sent an error page instead of the file.",
        FcProxyConfigInvalid = "The proxy settings are not valid.",
        FcProxyUnreachable = "The proxy can't be reached.",
        FcMediaLinkExpired = "The media link has expired. Renew the link to continue.",
        FcUnknown = "An unknown error occurred.",
        FcFileExistsMsg = "A file with the same name already exists in the save folder. Download it under a new name, or remove the existing file.",
        // Short form of FcFileExistsMsg, for small cards.
        FcFileExistsShort = "File already exists",
        BtnDownloadAsNew = "Download as new",
        // {0} = number of selected downloads that are finished (their files can be deleted), {1} = number selected.
        BulkDeleteEligibleFmt = "Files can be deleted for {0} of the {1} selected downloads.",

        // Proxy settings and routing
        // Proxy modes (chips): the system's proxy, none, or the one entered below.
        StProxySystem = "System proxy",
        StProxyDirect = "No proxy",
        StProxyManual = "Manual",
        // Placeholder of the field listing the sites that go direct; the list is split at commas.
        StProxyBypass = "Sites that bypass the proxy (separate with commas)",
        StProxyErrMissingUrl = "Enter the proxy address.",
        StProxyErrScheme = "The proxy address must start with http://, https://, socks5:// or socks5h://.",
        StProxyErrPort = "The proxy port is not valid.",
        StProxyErrNoUser = "A proxy password needs a username.",
        StProxyErrMalformed = "The proxy address is not valid.",
        // {0} = number of domains, {1} = number of IP ranges, {2} = the list's date.
        StRoutingListFmt = "{0} domains and {1} IP ranges, updated {2}",
        // Why the download went direct or through the proxy.
        RouteDomestic = "Direct: domestic site",
        RouteProxyNotListed = "Proxy: site not on the domestic list",
        RouteProxyForeign = "Proxy: listed, but the address is abroad",
        RouteProxyPoisoned = "Proxy: the site's address looked tampered with",
        RouteProxyUnresolved = "Proxy: the site's name couldn't be resolved",
        RouteProxyNeverRoute = "Proxy: site always uses the proxy",
        RouteProxyIsProxyHost = "Direct: the site is the proxy itself",

        // Add URL
        AuTitle = "Add download",
        AuSub = "Paste a link to a file, a video or a playlist.",
        AuAddr = "Link",
        AuCat = "Category",
        // Followed by ": " and the folder path.
        AuDestination = "Saves to",
        AuAuth = "Login (if the site needs one)",
        AuUser = "Username",
        AuPass = "Password",
        AuQueue = "Add to the queue only",
        AuAddToQueue = "Add to queue",
        AuErrScheme = "Only http and https links can be downloaded.",
        AuErrInvalid = "That doesn't look like a valid link.",

        // Browser capture confirm
        CapDlgTitle = "New download",
        CapUrl = "Link",
        CapSizeUnknown = "Unknown size",
        // Banner titles when the same file was downloaded before.
        CapPrevDone = "You already downloaded this file",
        CapPrevInList = "This file is already in your list",
        CapPrevOtherLink = "from a different link",
        CapPrevGone = "no longer in its folder",
        // Button: show the earlier download.
        CapPrevShow = "Show",
        FmQuality = "Quality",
        FmLoading = "Loading formats…",
        FmDownloadDisabled = "Downloading from this site is turned off.",
        CapCategory = "Category",
        // First entry of the category list: let the app decide. Must differ from every category label.
        CapAuto = "Automatic",
        CapSaveAs = "Save to",
        CapRememberPath = "Always save this type of file here",
        CapNotes = "Notes",
        // Main button of the dialog.
        CaptureConfirm = "Start download",
        CapLater = "Download later",

        // Download complete dialog
        DcTitle = "Download complete",
        DcAddress = "Address",
        DcSavedAs = "Saved as",
        DcOpen = "Open",
        DcOpenWith = "Open with…",
        DcOpenFolder = "Open folder",
        DcClose = "Close",
        DcDontShowAgain = "Don't show this again",

        // Batch-links add
        BlTitle = "Add links",
        // {0} = the page's title.
        BlFromPageFmt = "From: {0}",
        BlFilterHint = "Filter links",
        BlSelectAll = "All",
        BlSelectNone = "None",
        // {0} = links checked, {1} = links in the list.
        BlSelectedFmt = "{0} of {1} selected",
        // {0} = number of links to add (used when it is not 1).
        BlAddFmt = "Add {0} links",
        // Used when exactly one link is checked: {0} = 1, in the UI's digits.
        BlAddOne = "Add {0} link",

        // Playlist add
        PlTitle = "Download playlist",
        PlSelectAll = "All",
        PlSelectNone = "None",
        // {0} = videos checked, {1} = videos in the list.
        PlSelectedFmt = "{0} of {1} selected",
        PlQuality = "Quality",
        // Quality choices: the best compatible (MP4) format, and the best in any format.
        PlQBest = "Best quality",
        PlQBestAny = "Best quality (any format)",
        // {0} = the audio format's label, such as "MP3 192k".
        PlQAudioFmt = "Audio only ({0})",
        PlOptFolder = "Put the videos in a folder named after the playlist",
        PlOptNumber = "Number the files in playlist order",
        // {0} = number of videos to add.
        PlAddFmt = "Add {0} videos",
        PlAddStart = "Add and start",
        PlReading = "Reading the playlist…",
        // Chip on a video that can't be downloaded.
        PlUnavailable = "Unavailable",
        // Singular: {0} = 1, in the UI's digits.
        PlSkippedOne = "{0} unavailable video will be skipped.",
        // {0} = number of unavailable videos.
        PlSkippedFmt = "{0} unavailable videos will be skipped.",
        PlLarge = "This is a large playlist; reading it may take a while.",
        // {0} = number of videos shown.
        PlTruncatedFmt = "Only the first {0} videos are shown.",
        PlError = "The playlist could not be read.",
        PlEmpty = "This playlist has no videos.",
        PlRetry = "Try again",
        // Singular: {0} = 1, in the UI's digits.
        PlVideosOne = "{0} video",
        // {0} = number of videos.
        PlVideosFmt = "{0} videos",
        // Total duration: {0} = hours, {1} = minutes.
        PlDurHmFmt = "{0} h {1} min",
        // Total duration: {0} = minutes.
        PlDurMFmt = "{0} min",
        PlUntitled = "Untitled video",
        PlAddFailed = "The videos could not be added.",
        PlWholePlaylist = "Download the whole playlist",
        // {0} = number of hidden links.
        BlShowMoreFmt = "Show {0} more",
        BlShowLess = "Show less",
        MImportTxt = "Import links from a text file…",
        // {0} = the text file's name.
        BlImportTitleFmt = "From file: {0}",
        // {0} = number of links found (used when it is not 1).
        BlImportLinksFmt = "{0} links",
        // Singular: {0} = 1, in the UI's digits.
        BlImportLinksOne = "{0} link",
        // {0} = number of duplicate links (used when it is not 1).
        BlImportDupFmt = "{0} duplicates",
        // Singular: {0} = 1, in the UI's digits.
        BlImportDupOne = "{0} duplicate",
        // {0} = number of lines without a link (used when it is not 1).
        BlImportNoLinkFmt = "{0} lines without a link",
        // Singular: {0} = 1, in the UI's digits.
        BlImportNoLinkOne = "{0} line without a link",
        // {0} = the number of links kept (500).
        BlImportTruncatedFmt = "only the first {0} were kept",
        BlSaveTo = "Save to",
        // {0} = the folder's name (the text file's name).
        BlMakeFolderFmt = "Put them in a folder named “{0}”",
        BlAddToQueue = "Add to queue",
        // Chip on a link already in the download list.
        BlInList = "In list",
        // Chip on a video link.
        BlVideo = "Video",
        BlImportEmpty = "No links were found in that file.",
        BlImportTooLarge = "That file is too large (the limit is 1 MB).",
        BlImportUnreadable = "That file could not be read.",
        BlPickTextTitle = "Choose a text file with links",

        // Feedback window
        FbMenu = "Send feedback…",
        FbTitle = "Send feedback",
        FbSubtitle = "Suggest an idea or report a problem.",
        FbKindIdea = "Idea",
        FbKindBug = "Problem",
        FbMessageLabel = "Message",
        FbIdeaHint = "What would make ALVAVAN better for you?",
        FbBugHint = "What happened, and what did you expect?",
        FbPhIdea = "Describe your idea…",
        FbPhBug = "Describe the problem and how to make it happen…",
        FbHintShort = "A few more words, please.",
        FbHintIdea = "One idea per message helps us most.",
        FbHintBug = "Steps to reproduce help us fix it faster.",
        FbDiagSub = "App version, Windows version and recent log lines. No links or file names.",
        FbDiagSubLinux = "App version, Linux distribution and recent log lines. No links or file names.",
        FbDiagNote = "You can see exactly what is attached below.",
        FbSendingSub = "Sending your message…",
        FbSentIdea = "Thanks! Your idea reached us.",
        FbSentBug = "Thanks! Your report reached us.",
        FbAnother = "Send another",
        FbOk = "OK",
        FbEmailLabel = "Email (optional, if you'd like a reply)",
        FbAttachDiag = "Attach diagnostics",
        FbPrivacy = "Your email is used only to answer this message.",
        FbSend = "Send",
        FbSending = "Sending…",
        FbSentTitle = "Thank you",
        FbRejected = "The message was not accepted. Check it and try again.",
        FbUnavailable = "Feedback can't be sent right now. Try again later.",
        // Failure label for any failure code without a label of its own.
        FcGeneric = "The download failed.",

        // Updates
        UpdHeadline = "Software update",
        UpdChecking = "Checking for updates…",
        UpdCheckingSub = "This takes a few seconds.",
        UpdUpToDateTitle = "You're up to date",
        UpdUpToDateSub = "ALVAVAN checks for updates automatically.",
        // {0} = the installed version number, such as "3.5".
        UpdNoneFmt = "You have the latest version ({0}).",
        UpdUpdatedOkTitle = "Update installed",
        // {0} = the new version, such as "v3.6".
        UpdUpdatedOkFmt = "ALVAVAN was updated to {0}.",
        UpdSnapTitle = "Updates managed by Snap",
        UpdSnapManaged = "This copy is installed from the Snap Store, which keeps it up to date.",
        UpdCheckFailedTitle = "Couldn't check for updates",
        UpdError = "The update check failed. Check your connection and try again.",
        UpdNotConfigured = "Updates aren't set up for this build.",
        // {0} = the update channel's name (UpdChannelStable or UpdChannelBeta).
        UpdFeedUnavailable = "No updates are published on the {0} channel yet.",
        UpdProxyNeedsPassword = "Your proxy needs a password that ALVAVAN can't supply, so the update check failed.",
        UpdStoreAvailable = "An update is available in the Microsoft Store.",
        UpdStoreCheckUnavailable = "The Microsoft Store couldn't be checked for updates right now.",
        // {0} = the new version number, such as "3.6".
        UpdAvailableFmt = "Version {0} is available.",
        // {0} = installed version, {1} = new version (both like "v3.6").
        UpdAvailableBannerFmt = "Update available: {0} → {1}",
        // {0} = new version number, {1} = its release date.
        UpdSublineFmt = "ALVAVAN {0} · {1}",
        // {0} = the new version number.
        UpdPillTipFmt = "Version {0} is ready to download",
        UpdToastTitle = "Update available",
        // {0} = the new version number. A notification: no "?", "/", "&" or "=" in it.
        UpdToastBodyFmt = "ALVAVAN {0} is available. Open the update panel to install it.",
        // Release-note groups: a chip and, after a count, a label ("3 New").
        UpdTagNew = "New",
        UpdTagImp = "Improved",
        UpdTagFix = "Fixed",
        UpdTagSec = "Security",
        UpdTagAi = "AI",
        UpdNotesN = "Notes",
        UpdDownloading = "Downloading the update…",
        // {0} = seconds left.
        UpdEtaFmt = "{0} s left",
        UpdVerifying = "Verifying the update…",
        UpdCancelled = "The update download was cancelled.",
        UpdDownloadFailedTitle = "Update download failed",
        UpdDownloadNotFoundMsg = "The update package was not found on the server.",
        UpdDownloadCorruptMsg = "The downloaded update was damaged and has been discarded.",
        UpdDownloadFailedMsg = "The update could not be downloaded. Try again later.",
        UpdReady = "The update is ready to install.",
        // Button once the update is downloaded.
        UpdInstall = "Install update",
        UpdOpenInBrowser = "Open in browser",
        UpdInstallVerifying = "Checking the update package…",
        UpdInstallStarted = "The installer is starting; ALVAVAN will close.",
        UpdInstallStartedLinux = "Installing the update; ALVAVAN will restart.",
        UpdInstallTampered = "The update package failed its integrity check and was not installed.",
        UpdInstallRejectedLinux = "The update package doesn't fit this system and was not installed.",
        UpdInstallFailed = "The installer could not be started.",
        UpdInstallFailedLinux = "The update could not be installed. Your current version still works.",
        // Labels in the line "Source: … · Channel: … · Last check: …".
        UpdSource = "Source",
        UpdSourceDirect = "Direct download",
        UpdSourceStore = "Microsoft Store",
        UpdSourceSnap = "Snap Store",
        UpdSourceTest = "Test build",
        UpdChannel = "Channel",
        UpdChannelStable = "Stable",
        UpdChannelBeta = "Beta",
        UpdLastCheck = "Last check",

        // Status labels (column and chips: keep them short)
        Downloading = "Downloading",
        Completed = "Completed",
        Paused = "Paused",
        Queued = "Queued",
        // Status of a download that failed.
        Error = "Failed",
        Cancelled = "Cancelled",

        // App, navigation and connection
        AppName = "ALVAVAN",
        // Navigation filters.
        All = "All",
        Unfinished = "Unfinished",
        Finished = "Finished",
        SmartSearchTip = "Smart search: also finds downloads by site, type and date.",
        // Overlay while connecting to the download engine for the first time.
        Preparing = "Preparing…",
        // Overlay after the connection to the download engine was lost.
        Reconnecting = "Reconnecting…",
        DemoActionNote = "Not available in demo mode.",
    };
}
