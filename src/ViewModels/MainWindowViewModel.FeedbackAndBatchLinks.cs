/*
 * Drives the main window's multi-row selection and bulk actions over downloads, the feedback
 * dialog, the entry into the playlist dialog and the batch-links dialog, all as one partial view
 * model whose open sheet is chosen by the ActiveModal string. Selection changes funnel into
 * RaiseSelectionState, which re-raises every dependent property and re-queries command
 * availability. BulkAsync walks the selected rows one at a time, then applies removals, refreshes
 * and a summary in a single _dispatch callback. Feedback starts at BeginFeedback, which resets the
 * form, and ends in SendFeedbackAsync, which maps the service result to a sent state or a status
 * line. Batch links arrive through CollectPendingBatchLinksAsync, and BeginBatchLinks turns them
 * into ordered, prechecked rows before opening the sheet.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Alvavan.UI.Models;
using Alvavan.UI.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    // === multi-select helpers ===========================================
    // Re-raise everything that hangs off the selection / checked sets, so
    // every view (selection bar, toolbar counts, menu items) stays coherent
    // after any single-row or bulk state change.
    private void RaiseSelectionState()
    {
        Raise(nameof(AreAllVisibleSelected));
        Raise(nameof(SelectedRows));
        Raise(nameof(SelectedCount));
        Raise(nameof(HasMultiSelection));
        Raise(nameof(HasSingleSelection));
        Raise(nameof(SelectedCountText));
        Raise(nameof(SelectedCountBadge));
        Raise(nameof(CheckedCount));
        Raise(nameof(HasCheckedRows));
        Raise(nameof(CheckedCountBadge));
        Raise(nameof(IsToolbarBandVisible));
        Raise(nameof(CanBulkMove));
        Raise(nameof(CanBulkRetry));
        // Command availability is refreshed after the properties because the bulk and selected-row
        // commands read the same selection that those properties describe.
        RaiseBulkActionState();
        RaiseSelectedActionState();
    }

    /// <summary>
    /// True when at least one selected row passes the predicate; an empty selection gives false.
    /// </summary>
    private bool AnySelected(Func<DownloadItemViewModel, bool> eligible) =>
        SelectedRows.Any(eligible);

    /// <summary>
    /// Each bulk command re-queries its CanExecute, so its button re-evaluates after any selection
    /// change.
    /// </summary>
    private void RaiseBulkActionState()
    {
        BulkPauseCommand.RaiseCanExecuteChanged();
        BulkResumeCommand.RaiseCanExecuteChanged();
        BulkCancelCommand.RaiseCanExecuteChanged();
        BulkRetryCommand.RaiseCanExecuteChanged();
        BulkRemoveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Bulk actions are incremental: rows where the action doesn't
    /// apply are skipped, not aborted. A daemon rejection on one row must not
    /// stop the rest, so it is counted as skipped here.</summary>
    private async Task BulkAsync(Func<DownloadItemViewModel, bool> eligible, Func<DownloadItemViewModel, Task> action,
        bool removeOnSuccess = false, bool closeModal = false,
        System.Func<UiStrings, string>? summaryFmt = null)
    {
        // Bulk needs live daemon lists; a restored session has none yet. Say
        // so once instead of letting it read as a row rejection.
        if (IsDemoMode)
        {
            // Demo mode shows one note and touches no rows; the modal is closed only when the
            // caller asked for it.
            SetActionError(t => t.DemoActionNote);
            if (closeModal) _dispatch(() => ActiveModal = null);
            return;
        }
        // The selection is read once into rows; an empty selection only closes the modal if asked,
        // and no summary is shown.
        var rows = SelectedRows;
        if (rows.Count == 0)
        {
            if (closeModal) ActiveModal = null;
            return;
        }

        // total counts every selected row, so total always equals updated plus skipped; e.g. 5
        // selected with 2 ineligible and 1 daemon error gives total 5, updated 2, skipped 3.
        int total = rows.Count, updated = 0, skipped = 0;
        var done = new List<DownloadItemViewModel>();
        foreach (var row in rows)
        {
            // Ineligible rows are counted as skipped without ever calling the action.
            if (!eligible(row)) { skipped++; continue; }
            try
            {
                // Rows run strictly one after another; after ConfigureAwait(false) the loop may
                // continue off the original context. Only the two daemon exceptions are caught, so
                // any other exception leaves the method before the summary.
                await action(row).ConfigureAwait(false);
                updated++;
                done.Add(row);
            }
            catch (DaemonErrorException) { skipped++; }
            catch (DaemonUnavailableException) { skipped++; }
        }

        // Every collection and UI-state change happens inside this one callback after the loop,
        // not row by row.
        _dispatch(() =>
        {
            // Only rows whose action completed are removed; ineligible or rejected rows stay in
            // the list.
            if (removeOnSuccess)
                foreach (var row in done) _store.Downloads.Remove(row);
            RefreshDerivedState();
            RaiseSelectionState();
            if (closeModal) ActiveModal = null;
            // A caller-supplied format replaces the default one; either is filled with total,
            // updated and skipped as arguments 0, 1 and 2.
            SetActionError(t => string.Format(summaryFmt?.Invoke(t) ?? t.BulkSummaryFmt,
                total, updated, skipped));
        });
    }

    /// <summary>
    /// Eligibility is an exact, case-sensitive comparison against the raw status string.
    /// </summary>
    private static bool CanBulkPause(DownloadItemViewModel r) => r.Status == "downloading";

    private static bool CanBulkResume(DownloadItemViewModel r) => r.Status == "paused";

    /// <summary>
    /// Cancel applies to rows that are downloading, queued or paused.
    /// </summary>
    private static bool CanBulkCancel(DownloadItemViewModel r) =>
        r.Status is "downloading" or "queued" or "paused";

    /// <summary>
    /// Remove applies to every status except downloading.
    /// </summary>
    private static bool CanBulkRemove(DownloadItemViewModel r) => r.Status != "downloading";

    /// <summary>
    /// Needs more than one selected row, and every one of them completed; a single completed row
    /// does not qualify.
    /// </summary>
    public bool CanBulkMove =>
        SelectedCount > 1 && SelectedRows.All(r => r.Status == "completed");

    public void MoveCurrent(int delta, bool extend)
    {
        // Movement is over the visible rows only; with none visible nothing changes.
        var visible = VisibleDownloads;
        if (visible.Count == 0) return;

        // current is -1 when nothing is selected or the selected row is not visible.
        var current = Selected is { } selected ? visible.IndexOf(selected) : -1;
        // Without a current row, a forward move lands on the first row and any other delta on the
        // last. Otherwise the move is clamped, e.g. 10 rows, index 8, delta +5 gives index 9.
        var next = current < 0
            ? (delta > 0 ? 0 : visible.Count - 1)
            : Math.Clamp(current + delta, 0, visible.Count - 1);
        var row = visible[next];
        if (extend)
        {
            // An existing anchor is kept. Only when none is set does the current selection, or
            // failing that the target row, become the anchor.
            _selectionAnchor ??= Selected ?? row;
            // An extending move is handed to HandleRowClick with its third flag set, instead of
            // replacing the selection.
            HandleRowClick(row, false, true);
            return;
        }
        SelectRow(row);
    }

    public void SelectAllVisible()
    {
        // Rows whose IsVisible is false are skipped and keep their flags; they are not cleared.
        DownloadItemViewModel? last = null;
        foreach (var row in Downloads)
        {
            if (!row.IsVisible) continue;
            row.IsSelected = true;
            row.IsChecked = true;
            last = row;
        }
        // Selected and the anchor both become the last visible row in Downloads order, or null
        // when no row is visible.
        Selected = last;
        _selectionAnchor = last;
        RaiseSelectionState();
    }

    // === feedback =====================================================

    public bool IsFeedbackVisible => ActiveModal == "feedback";

    public bool IsFeedbackIdea
    {
        get => _feedbackKind == FeedbackKind.Idea;
        set
        {
            // Only assigning true has any effect; assigning false is ignored, so the Idea/Bug pair
            // can never both be false.
            if (value && _feedbackKind != FeedbackKind.Idea)
            {
                _feedbackKind = FeedbackKind.Idea;
                RaiseFeedbackKind();
            }
        }
    }

    public bool IsFeedbackBug
    {
        get => _feedbackKind == FeedbackKind.Bug;
        set
        {
            if (value && _feedbackKind != FeedbackKind.Bug)
            {
                _feedbackKind = FeedbackKind.Bug;
                RaiseFeedbackKind();
            }
        }
    }

    public RelayCommand SetFeedbackKindCommand => _setFeedbackKindCommand ??= new RelayCommand(p =>
    {
        // The parameter "bug" selects Bug; any other value, null included, selects Idea.
        if (p as string == "bug") IsFeedbackBug = true;
        else IsFeedbackIdea = true;
    });

    private void RaiseFeedbackKind()
    {
        Raise(nameof(IsFeedbackIdea));
        Raise(nameof(IsFeedbackBug));
        // The kind also decides the placeholder, the hint and the sent sub-line, so those are
        // re-raised with it.
        RaiseFeedbackTexts();
    }

    private void RaiseFeedbackTexts()
    {
        Raise(nameof(FeedbackPlaceholder));
        Raise(nameof(FeedbackHintText));
        Raise(nameof(FeedbackSentSub));
        Raise(nameof(FeedbackCountText));
    }

    /// <summary>
    /// Trimmed, so a message of only whitespace counts as length 0.
    /// </summary>
    private int FeedbackLength => FeedbackMessage.Trim().Length;

    public string FeedbackPlaceholder => IsFeedbackBug ? T.FbPhBug : T.FbPhIdea;

    /// <summary>
    /// The short hint wins whenever the trimmed text is under the minimum, including when it is
    /// empty.
    /// </summary>
    public string FeedbackHintText =>
        FeedbackLength < FeedbackMinChars ? T.FbHintShort
        : IsFeedbackBug ? T.FbHintBug : T.FbHintIdea;

    public bool IsFeedbackTooShort
    {
        get
        {
            var length = FeedbackLength;
            // False for an empty message, so an untouched box shows no too-short warning.
            return length > 0 && length < FeedbackMinChars;
        }
    }

    /// <summary>
    /// Turns true once the trimmed length exceeds 1900 characters.
    /// </summary>
    public bool IsFeedbackNearLimit => FeedbackLength > 1900;

    /// <summary>
    /// A fresh array is built on every read. BuildFeedbackDiagnostics joins this same list, so the
    /// text that is sent matches the items shown.
    /// </summary>
    public IReadOnlyList<FeedbackDiagItem> FeedbackDiagItems
    {
        get
        {
            // A stored 0 is reported as 8 connections.
            var conns = Settings.MaxConnectionsPerDownload == 0 ? 8u : Settings.MaxConnectionsPerDownload;
            return new FeedbackDiagItem[]
            {
                new FeedbackDiagItem("app", AppVersion.DisplayPlain),
                new FeedbackDiagItem("os", FriendlyOsName()),
                new FeedbackDiagItem("lang", UiCulture.Code(UiCulture.Lang).ToUpperInvariant()),
                new FeedbackDiagItem("theme", IsDark ? "dark" : "light"),
                new FeedbackDiagItem("conns", conns.ToString(CultureInfo.InvariantCulture)),
                new FeedbackDiagItem("proxy", EditProxyMode),
            };
        }
    }

    private static string FriendlyOsName()
    {
        try
        {
            // On Linux the os-release description is preferred; if LinuxOsRelease.Read returns
            // null, the runtime's OS description is used instead.
            if (OperatingSystem.IsLinux())
                return LinuxOsRelease.Read(null) ?? RuntimeInformation.OSDescription;
            if (!OperatingSystem.IsWindows())
                return RuntimeInformation.OSDescription;

            // Build 22000 is the first Windows 11 build, so any build from that number up is named
            // Windows 11.
            var name = Environment.OSVersion.Version.Build >= 22000 ? "Windows 11" : "Windows 10";
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A blank or missing DisplayVersion leaves just the Windows name.
            var displayVersion = key?.GetValue("DisplayVersion") as string;
            return string.IsNullOrWhiteSpace(displayVersion) ? name : name + " " + displayVersion;
        }
        catch
        {
            // Any exception, such as a failed registry read, falls back to the runtime's OS
            // description.
            return RuntimeInformation.OSDescription;
        }
    }

    public RelayCommand ToggleFeedbackDiagnosticsCommand => _toggleFeedbackDiagCommand ??= new RelayCommand(() =>
    {
        // The setter raises FeedbackDiagItems, so the preview list follows the toggle.
        FeedbackAttachDiagnostics = !FeedbackAttachDiagnostics;
    });

    public bool FeedbackSendingAnimating => IsFeedbackVisible && IsFeedbackSending;

    public bool FeedbackSentAnimating => IsFeedbackVisible && IsFeedbackSent;

    public bool IsFeedbackSent
    {
        get => _feedbackSent;
        private set
        {
            // The dependent raises run only when the value actually changes.
            if (Set(ref _feedbackSent, value, nameof(IsFeedbackSent)))
            {
                Raise(nameof(IsFeedbackEditPhase));
                Raise(nameof(CanSendFeedback));
                Raise(nameof(FeedbackSentAnimating));
                SendFeedbackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The form is editable only while it is neither sending nor sent.
    /// </summary>
    public bool IsFeedbackEditPhase => !IsFeedbackSending && !IsFeedbackSent;

    /// <summary>
    /// Reads the kind captured when the send succeeded, not the current selection, so the line
    /// describes what was actually sent.
    /// </summary>
    public string FeedbackSentSub => _feedbackSentKind == FeedbackKind.Bug ? T.FbSentBug : T.FbSentIdea;

    /// <summary>
    /// Sending another message reuses BeginFeedback, which resets the whole form.
    /// </summary>
    public RelayCommand FeedbackAnotherCommand => _feedbackAnotherCommand ??= new RelayCommand(BeginFeedback);

    public string FeedbackMessage
    {
        get => _feedbackMessage;
        set
        {
            // Every edit re-evaluates the length checks, the hint and count texts, and whether
            // Send is enabled.
            if (Set(ref _feedbackMessage, value, nameof(FeedbackMessage)))
            {
                Raise(nameof(CanSendFeedback));
                Raise(nameof(IsFeedbackTooShort));
                Raise(nameof(IsFeedbackNearLimit));
                RaiseFeedbackTexts();
                SendFeedbackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string FeedbackEmail
    {
        get => _feedbackEmail;
        set
        {
            // Email validity feeds both the error flag and whether Send is enabled.
            if (Set(ref _feedbackEmail, value, nameof(FeedbackEmail)))
            {
                Raise(nameof(HasFeedbackEmailError));
                Raise(nameof(CanSendFeedback));
                SendFeedbackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Validity is decided entirely by IsValidReplyEmail.
    /// </summary>
    public bool HasFeedbackEmailError => !AppFeedbackService.IsValidReplyEmail(FeedbackEmail);

    public bool FeedbackAttachDiagnostics
    {
        get => _feedbackAttachDiagnostics;
        set
        {
            if (Set(ref _feedbackAttachDiagnostics, value, nameof(FeedbackAttachDiagnostics)))
                Raise(nameof(FeedbackDiagItems));
        }
    }

    /// <summary>
    /// Each item becomes a "key: value" line, and the lines are joined with '\n'.
    /// </summary>
    private string BuildFeedbackDiagnostics() =>
        string.Join('\n', FeedbackDiagItems.Select(i => $"{i.Key}: {i.Value}"));

    /// <summary>
    /// The count shows the trimmed length against the service's maximum length.
    /// </summary>
    public string FeedbackCountText => UiCulture.Digits($"{FeedbackLength} / {AppFeedbackService.MaxMessageLength}");

    public bool IsFeedbackSending
    {
        get => _feedbackSending;
        private set
        {
            if (Set(ref _feedbackSending, value, nameof(IsFeedbackSending)))
            {
                Raise(nameof(CanSendFeedback));
                Raise(nameof(FeedbackSendButtonText));
                Raise(nameof(IsFeedbackEditPhase));
                Raise(nameof(FeedbackSendingAnimating));
                SendFeedbackCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string FeedbackSendButtonText => IsFeedbackSending ? T.FbSending : T.FbSend;

    /// <summary>
    /// All five conditions must hold: not sending, not already sent, at least the minimum trimmed
    /// length, accepted by IsSendable, and a reply email accepted by IsValidReplyEmail.
    /// </summary>
    public bool CanSendFeedback =>
        !IsFeedbackSending
        && !IsFeedbackSent
        && FeedbackLength >= FeedbackMinChars
        && AppFeedbackService.IsSendable(FeedbackMessage)
        && AppFeedbackService.IsValidReplyEmail(FeedbackEmail);

    /// <summary>
    /// The status is stored as a function of the strings, so its text is looked up again from the
    /// current T on every read.
    /// </summary>
    public string? FeedbackStatus => _feedbackStatusText?.Invoke(T);

    public bool HasFeedbackStatus => _feedbackStatusText != null;

    private void SetFeedbackStatus(Func<UiStrings, string>? text)
    {
        _feedbackStatusText = text;
        Raise(nameof(FeedbackStatus));
        Raise(nameof(HasFeedbackStatus));
    }

    public RelayCommand OpenFeedbackCommand => _openFeedbackCommand ??= new RelayCommand(BeginFeedback);

    /// <summary>
    /// The backing fields are written directly and each property is raised afterwards, so no
    /// setter's partial side effects run between the individual resets.
    /// </summary>
    private void BeginFeedback()
    {
        _feedbackKind = FeedbackKind.Idea;
        _feedbackMessage = "";
        _feedbackEmail = "";
        _feedbackAttachDiagnostics = false;
        // Goes through the setter so the edit phase and Send availability are raised if a previous
        // message was sent.
        IsFeedbackSent = false;
        SetFeedbackStatus(null);
        Raise(nameof(FeedbackMessage));
        Raise(nameof(FeedbackEmail));
        Raise(nameof(FeedbackAttachDiagnostics));
        Raise(nameof(FeedbackDiagItems));
        Raise(nameof(HasFeedbackEmailError));
        Raise(nameof(IsFeedbackTooShort));
        Raise(nameof(IsFeedbackNearLimit));
        Raise(nameof(CanSendFeedback));
        RaiseFeedbackKind();
        _uiLog.Log("feedback_dialog_opened", null);
        // The modal is opened last, after the form is already in its reset state.
        ActiveModal = "feedback";
    }

    /// <summary>
    /// Diagnostics are attached only when the user opted in, and the friendly OS name is passed
    /// only on Linux.
    /// </summary>
    private AppFeedbackSubmission BuildFeedbackSubmission() =>
        AppFeedbackService.Build(
            _feedbackKind,
            FeedbackMessage,
            FeedbackEmail,
            AppVersion.DisplayPlain,
            CurrentChannel,
            UiCulture.Code(UiCulture.Lang),
            UpdateDistribution,
            FeedbackAttachDiagnostics ? BuildFeedbackDiagnostics() : null,
            OperatingSystem.IsLinux() ? FriendlyOsName() : null);

    /// <summary>
    /// The command's availability is tied to CanSendFeedback.
    /// </summary>
    public RelayCommand SendFeedbackCommand =>
        _sendFeedbackCommand ??= RelayCommand.FromAsync(SendFeedbackAsync, () => CanSendFeedback);

    private async Task SendFeedbackAsync()
    {
        // Checked again because the command can still be invoked when its availability is stale.
        if (!CanSendFeedback) return;

        // Marking the dialog as sending first disables Send before any await, so a second press
        // cannot start a parallel send.
        IsFeedbackSending = true;
        SetFeedbackStatus(null);
        var submission = BuildFeedbackSubmission();
        _uiLog.Log("feedback_send_started",
            submission.KindCode + " diag=" + (submission.Diagnostics == null ? "no" : "yes"));
        // The send cannot be cancelled, and the code after it may run off the original context, so
        // all result handling goes through _dispatch.
        var result = await _feedback.SendAsync(submission, CancellationToken.None).ConfigureAwait(false);

        _dispatch(() =>
        {
            IsFeedbackSending = false;
            _uiLog.Log("feedback_send_result", result.ToString());
            switch (result)
            {
                case FeedbackSendResult.Sent:
                    // The kind is recorded before IsFeedbackSent flips, so FeedbackSentSub reads
                    // it correctly.
                    _feedbackSentKind = submission.Kind;
                    SetFeedbackStatus(null);
                    // Cleared through the setter so the count and length checks are raised as
                    // well.
                    FeedbackMessage = "";
                    IsFeedbackSent = true;
                    Raise(nameof(FeedbackSentSub));
                    break;
                case FeedbackSendResult.Rejected:
                    SetFeedbackStatus(t => t.FbRejected);
                    break;
                // Any result other than Sent or Rejected is shown as unavailable.
                default:
                    SetFeedbackStatus(t => t.FbUnavailable);
                    break;
            }
        });
    }

    // === playlist ========================================================
    // The dialog that opens from an ordinary Add URL once a playlist is
    // recognised. Its own sheet, on top of Add URL.

    public PlaylistDialogViewModel Playlist => _playlist ??= CreatePlaylistDialog();

    private PlaylistDialogViewModel CreatePlaylistDialog()
    {
        // The strings and the folder picker are passed as functions, so the dialog reads their
        // current values. Playlist creates this dialog once, so Finished is subscribed only once.
        var dialog = new PlaylistDialogViewModel(_client, _uiLog, () => T, () => _folderPicker, _dispatch, IsDemoMode);
        dialog.Finished += OnPlaylistFinished;
        return dialog;
    }

    /// <summary>
    /// True only when the typed URL classifies as a video inside a playlist.
    /// </summary>
    public bool AddUrlIsInsidePlaylist =>
        PlaylistUrl.Classify(AddUrlText) == PlaylistLinkKind.VideoInPlaylist;

    /// <summary>"Add whole playlist" — one tap opens the playlist dialog for
    /// the list the video URL belongs to.</summary>
    public RelayCommand AddUrlWholePlaylistCommand => _addUrlWholePlaylist ??= new RelayCommand(() =>
    {
        // When no playlist URL can be derived, nothing happens.
        var playlistUrl = PlaylistUrl.PlaylistOf(AddUrlText);
        if (playlistUrl != null) OpenPlaylistDialog(playlistUrl);
    });

    public void OpenPlaylistDialog(string url)
    {
        // The dialog is created, if it does not exist yet, before the modal switches.
        _uiLog.Log("playlist_dialog_requested", null);
        var dialog = Playlist;
        _dispatch(() =>
        {
            // A standalone Add URL window is hidden, and the main window shown and focused, before
            // the playlist sheet opens there.
            if (IsStandaloneAddUrlVisible)
            {
                IsStandaloneAddUrlVisible = false;
                _window?.ShowAndFocus();
            }
            ActiveModal = "playlist";
        });
        // A missing default save directory is passed as an empty string.
        dialog.LoadAsync(url, Settings.DefaultSaveDir ?? "");
    }

    /// <summary>The sheet closes on its own outcome; a URL that turned out not
    /// to be a playlist goes back into Add URL, so the follow-up video lands
    /// somewhere sensible.</summary>
    private void OnPlaylistFinished(PlaylistDialogOutcome outcome, string url)
    {
        _dispatch(() =>
        {
            // The sheet is closed only if it is still the active modal, so a modal opened
            // meanwhile stays.
            if (ActiveModal == "playlist") ActiveModal = null;
            // For a non-playlist URL, the Add URL form is reset and refilled with that URL, the
            // URL is recorded in _suppressPlaylistRouting, and Add URL is reopened; an empty URL
            // just closes.
            if (outcome == PlaylistDialogOutcome.NotAPlaylist && url.Length > 0)
            {
                ResetAddUrlForm();
                AddUrlText = url;
                _suppressPlaylistRouting = url;
                ActiveModal = "addurl";
            }
        });
    }

    // === batch links =====================================================

    public ObservableCollection<BatchLinkItemViewModel> BatchLinks { get; }

    /// <summary>The line above the list — an imported file's name, or the
    /// page title of the extension's batch.</summary>
    public string BatchPageTitleLine
    {
        get
        {
            // An imported file takes precedence over a page title; its stem is passed through
            // Isolate before formatting.
            if (_batchImport is { } import)
                return string.Format(T.BlImportTitleFmt, Isolate(import.FileStem));
            // With neither a file nor a page title, the line is empty.
            return string.IsNullOrWhiteSpace(_batchPageTitle)
                ? ""
                : string.Format(T.BlFromPageFmt, _batchPageTitle);
        }
    }

    public string BatchFilter
    {
        get => _batchFilter;
        set
        {
            // A new filter re-applies row visibility and refreshes the count text.
            if (Set(ref _batchFilter, value, nameof(BatchFilter)))
            {
                RefreshBatchVisibility();
                Raise(nameof(BatchSelectedCountText));
            }
        }
    }

    public bool IsBatchLinksVisible => ActiveModal == "batchlinks";

    /// <summary>"5 selected of 42" — checked rows out of the whole list.</summary>
    public string BatchSelectedCountText =>
        string.Format(T.BlSelectedFmt,
            UiCulture.Digits(BatchLinks.Count(r => r.IsChecked).ToString()),
            UiCulture.Digits(BatchLinks.Count.ToString()));

    /// <summary>"Add to queue (N)" — how many the confirm adds, so the footer says
    /// what the click will do before they click it.</summary>
    public string BatchAddButtonText =>
        Counted(BatchLinks.Count(r => r.IsChecked), T.BlAddOne, T.BlAddFmt);

    /// <summary>
    /// Only exactly 1 uses the singular text; 0 and larger counts use the plural format.
    /// </summary>
    private static string Counted(long n, string one, string other) =>
        string.Format(n == 1 ? one : other, UiCulture.Digits(n.ToString()));

    /// <summary>
    /// Counts checked rows whether or not they are currently visible.
    /// </summary>
    public bool CanConfirmBatch => BatchLinks.Any(r => r.IsChecked);

    private void BeginBatchLinks(BatchLinksDto dto)
    {
        // Any mode other than "file" drops a previous import and cancels its probe.
        if (dto.Mode != "file")
        {
            _batchImport = null;
            _batchProbeCts?.Cancel();
            Raise(nameof(IsBatchFromFile));
        }

        // Only a "page" batch is filtered by file type; every other mode prechecks and shows every
        // row.
        var checkAll = dto.Mode != "page";
        var captureTypes = BuildCaptureTypeSet();
        // Keys of the current downloads, compared ordinally, mark links that are already in the
        // list.
        var existing = _store.Downloads
            .Select(d => LinkKey.Of(d.SourceUrl))
            .ToHashSet(StringComparer.Ordinal);

        var rows = new List<BatchLinkItemViewModel>();
        foreach (var url in dto.Urls)
        {
            var row = new BatchLinkItemViewModel(url, OnBatchCheckChanged);
            // A row is prechecked when the batch is not from a page or when its extension is in
            // the capture set.
            row.IsPrecheckedFile = checkAll || row.HasExtensionIn(captureTypes);
            row.IsChecked = row.IsPrecheckedFile;
            if (existing.Contains(LinkKey.Of(url)))
            {
                // A link already in the list is unchecked but keeps IsPrecheckedFile, so it stays
                // in the upper group.
                row.IsAlreadyInList = true;
                row.IsChecked = false;
            }
            rows.Add(row);
        }

        BatchLinks.Clear();
        // Prechecked rows come first and the rest follow, each group in arrival order; e.g. a.zip,
        // b.html, c.zip with ZIP captured gives a.zip, c.zip, b.html.
        foreach (var row in rows.Where(r => r.IsPrecheckedFile).Concat(rows.Where(r => !r.IsPrecheckedFile)))
            BatchLinks.Add(row);

        // Page batches start collapsed, other batches start fully shown.
        _batchShowAll = checkAll;
        _batchPageTitle = dto.PageTitle;
        // The field is reset directly, then raised, and visibility is re-applied below.
        _batchFilter = "";
        Raise(nameof(BatchFilter));
        Raise(nameof(BatchPageTitleLine));
        // Refreshes the counts and confirm availability for the new rows.
        OnBatchCheckChanged();
        RefreshBatchVisibility();
        Raise(nameof(BatchHiddenCount));
        Raise(nameof(BatchHasHidden));
        Raise(nameof(BatchToggleText));
        Raise(nameof(BatchToggleVisible));
        _uiLog.Log("batch_links_dialog_opened", dto.Urls.Count.ToString());
        // The modal is set before the window is surfaced, and BatchLinksArrived fires last.
        ActiveModal = "batchlinks";
        _window?.ShowAndFocus();
        _uiLog.Log("batch_links_window_surfaced", null);
        BatchLinksArrived?.Invoke();
    }

    /// <summary>
    /// Exposes the private collection step so it can be invoked directly.
    /// </summary>
    public Task CollectPendingBatchLinksForTestAsync() => CollectPendingBatchLinksAsync();

    /// <summary>Takes the server's pending batch, if there is one, and opens the
    /// window on it.</summary>
    private async Task CollectPendingBatchLinksAsync()
    {
        try
        {
            var reply = await _client.TakePendingBatchLinksAsync(CancellationToken.None).ConfigureAwait(false);
            // A reply without an object-valued "batch" property means there is no batch, and the
            // window is left alone.
            if (!reply.TryGetProperty("batch", out var batch) || batch.ValueKind != JsonValueKind.Object)
                return;

            var dto = JsonSerializer.Deserialize<BatchLinksDto>(batch, Json.Options);
            // A batch with null or empty Urls is ignored.
            if (dto?.Urls is not { Count: > 0 })
                return;

            _uiLog.Log("pending_batch_links_collected", dto.Urls.Count.ToString());
            // The rows are built and the sheet is opened through _dispatch.
            _dispatch(() => BeginBatchLinks(dto));
        }
        catch
        {
            // No batch to show; the window stays as it was.
        }
    }

    /// <summary>
    /// Always 0 when fully shown; otherwise counts the rows that are neither prechecked nor
    /// checked, i.e. those RefreshBatchVisibility hides.
    /// </summary>
    public int BatchHiddenCount =>
        _batchShowAll ? 0 : BatchLinks.Count(r => !r.IsPrecheckedFile && !r.IsChecked);

    /// <summary>
    /// While collapsed, any non-prechecked row counts, checked or not.
    /// </summary>
    public bool BatchHasHidden =>
        !_batchShowAll && BatchLinks.Any(r => !r.IsPrecheckedFile);

    /// <summary>The words on the link beside the count, so the button reads as
    /// what it will do next.</summary>
    public string BatchToggleText =>
        _batchShowAll
            ? T.BlShowLess
            : string.Format(T.BlShowMoreFmt,
                UiCulture.Digits(BatchLinks.Count(r => !r.IsPrecheckedFile).ToString()));

    /// <summary>
    /// Shown only when some row is not prechecked, which never happens for a batch outside page
    /// mode.
    /// </summary>
    public bool BatchToggleVisible => BatchLinks.Any(r => !r.IsPrecheckedFile);

    public RelayCommand BatchToggleShowAllCommand => _batchToggleShowAllCommand ??= new RelayCommand(() =>
    {
        // Flipping the mode re-applies visibility and refreshes the texts and counts that depend
        // on it.
        _batchShowAll = !_batchShowAll;
        RefreshBatchVisibility();
        Raise(nameof(BatchToggleText));
        Raise(nameof(BatchHiddenCount));
        Raise(nameof(BatchHasHidden));
    });

    private void RefreshBatchVisibility()
    {
        // A row is visible when it matches the filter and the list is fully shown, or the row is
        // prechecked, or it is checked; a checked extra row therefore stays visible while
        // collapsed.
        foreach (var row in BatchLinks)
            row.IsVisibleInFilter = row.Matches(_batchFilter)
                && (_batchShowAll || row.IsPrecheckedFile || row.IsChecked);
    }

    /// <summary>The page-batch filter: every row holding one of these extensions
    /// starts checked and in view; the rest start unchecked and hidden until
    /// asked for. A batch that did not come from a page skips this and is
    /// checked and shown in full. The set is read from the current settings on
    /// every batch.</summary>
    private HashSet<string> BuildCaptureTypeSet() =>
        (string.IsNullOrWhiteSpace(_store.Settings.CaptureFileTypes)
                ? DefaultCaptureFileTypes
                : _store.Settings.CaptureFileTypes)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.ToUpperInvariant())
            .ToHashSet();

    /// <summary>Raised after a batch has been put on screen, so the code-behind
    /// can reveal the window.</summary>
    public event Action? BatchLinksArrived;

    /// <summary>
    /// Each row calls this when its check changes, keeping the counts and both confirm commands
    /// current.
    /// </summary>
    private void OnBatchCheckChanged()
    {
        Raise(nameof(BatchSelectedCountText));
        Raise(nameof(BatchAddButtonText));
        Raise(nameof(CanConfirmBatch));
        ConfirmBatchLinksCommand.RaiseCanExecuteChanged();
        AddBatchToQueueCommand.RaiseCanExecuteChanged();
    }

    public RelayCommand BatchSelectAllCommand => _batchSelectAllCommand ??= new RelayCommand(() => SetAllBatchChecks(true));

    public RelayCommand BatchSelectNoneCommand => _batchSelectNoneCommand ??= new RelayCommand(() => SetAllBatchChecks(false));

    private void SetAllBatchChecks(bool value)
    {
        // Only rows in view are changed; hidden rows keep their check state.
        foreach (var row in BatchLinks)
            if (row.IsVisibleInFilter)
                row.IsChecked = value;
    }

    /// <summary>
    /// Confirm is enabled only while at least one row is checked.
    /// </summary>
    public RelayCommand ConfirmBatchLinksCommand =>
        _confirmBatchLinksCommand ??= RelayCommand.FromAsync(ConfirmBatchLinksAsync, () => CanConfirmBatch);

    /// <summary>
    /// Confirming hands off to SubmitBatchAsync with its flag set to false.
    /// </summary>
    private Task ConfirmBatchLinksAsync() => SubmitBatchAsync(false);
}
