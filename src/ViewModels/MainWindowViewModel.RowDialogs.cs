using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    // --- Bug report modal ---
    private async Task BeginBugReportAsync()
    {
        var (version, osVersion) = BugReportSummaries();
        // The report entries are built off the UI thread. The preview and modal are then updated
        // through the dispatcher.
        var entries = await _bugReport.BuildEntriesAsync(version, osVersion, !IsDemoMode).ConfigureAwait(false);
        _dispatch(() =>
        {
            _bugReportEntries = entries;
            BugReportPreview = BugReportService.BuildPreview(entries);
            SetActionError(null);
            ActiveModal = "bugreport";
        });
    }

    private async Task ConfirmBugReportAsync()
    {
        if (IsDemoMode)
        {
            // Never write a demo report to disk.
            SetActionError(t => t.DemoActionNote);
            _dispatch(() => ActiveModal = null);
            return;
        }

        var entries = _bugReportEntries;
        if (entries is null || _fileSaver is null)
            return;
        // The zip is built from the entries captured at open time, not rebuilt on confirm.
        var zip = BugReportService.ToZip(entries);
        var name = BugReportService.FileName(DateTimeOffset.Now);
        string? destination;
        try
        {
            destination = await _fileSaver.SaveAsync(name, zip).ConfigureAwait(false);
            _dispatch(() =>
            {
                // Confirmation only after SaveAsync resolved;
                // Cancel leaves the modal open.
                if (destination is null)
                    return;
                _uiLog.Log("bug_report_exported");
                _notifications.ShowInfo(T.BugReportSavedTitle, destination);
                ActiveModal = null;
            });
        }
        catch
        {
            // Any failure from SaveAsync lands here, and the modal stays open for a retry.
            _dispatch(() => SetActionError(t => t.BugReportFailedMsg));
        }
    }

    // --- Remove (remove-confirm modal) ---
    public DownloadItemViewModel? RemoveTarget { get => _removeTarget; private set => Set(ref _removeTarget, value); }

    public bool DeleteFileChecked
    {
        get => _deleteFileChecked;
        set
        {
            if (Set(ref _deleteFileChecked, value))
                Raise(nameof(ShowPermanentWarning));
        }
    }

    public bool DeletePermanent
    {
        get => _deletePermanent;
        set
        {
            if (Set(ref _deletePermanent, value))
            {
                Raise(nameof(DeleteToTrash));
                Raise(nameof(ShowPermanentWarning));
            }
        }
    }

    // Radio-bind the pair two-way via the group's trash option. Selecting it
    // clears the permanent choice; merely re-reading the unchecked value never
    // clears a permanent selection.
    public bool DeleteToTrash
    {
        // The trash option is the negation of DeletePermanent, so the two radio options can never
        // be selected at the same time.
        get => !_deletePermanent;
        set
        {
            if (value)
                DeletePermanent = false;
        }
    }

    public bool ShowPermanentWarning => DeleteFileChecked && DeletePermanent;

    // The delete-file option is offered for completed downloads only.
    public bool CanDeleteFile => string.Equals(RemoveTarget?.Status, "completed", StringComparison.Ordinal);

    // RemoveShowsFileOptions / RemoveShowsFilename: false during a QUEUE
    // removal — the file options and the filename detail don't
    // apply.
    public bool RemoveShowsFileOptions => !_removeFromQueue;

    public bool RemoveShowsFilename => !_removeFromQueue;

    // --- Remove confirm (remove-confirm modal) ---
    private void BeginRemove(object? parameter) => BeginRemove(parameter, fromQueue: false);

    private void BeginRemove(object? parameter, bool fromQueue)
    {
        var row = Resolve(parameter);
        if (row is null)
            return;

        // Defense in depth: downloading rows hide remove at the trigger,
        // but gate here too in case the state changed between render and click.
        if (row.Status == "downloading")
        {
            SetActionError(t => t.RemoveActiveMsg);
            return;
        }

        _removeFromQueue = fromQueue;
        Raise(nameof(RemoveShowsFileOptions));
        Raise(nameof(RemoveShowsFilename));
        RemoveTarget = row;
        // Each removal starts from an unchecked, trash-mode default, so a permanent choice from an
        // earlier dialog never carries over.
        DeleteFileChecked = false;
        DeletePermanent = false;
        // When confirmation is disabled, the remove runs immediately with the defaults just set
        // above. This means it removes the entry only and never the file.
        if (!_uiSettings.ConfirmBeforeDelete)
        {
            // Dialog disabled → simple remove of the archive only (unchecked default).
            _ = ConfirmRemoveAsync();
            return;
        }

        // These dependents read RemoveTarget and the flags, so they are raised only when the
        // dialog is actually shown.
        Raise(nameof(CanDeleteFile));
        Raise(nameof(DeleteToTrash));
        Raise(nameof(ShowPermanentWarning));
        ActiveModal = "removeconfirm";
    }

    private async Task ConfirmRemoveAsync()
    {
        var row = RemoveTarget;
        if (row is null)
            return;

        // A file is deleted only for completed rows, even if the checkbox was ticked. Any other
        // status always sends "none".
        var deleteFile = DeleteFileChecked && CanDeleteFile;
        var deleteMode = deleteFile ? (DeletePermanent ? "permanent" : "trash") : "none";
        // Captured before the await: the row may leave the store meanwhile.
        var filename = row.Filename;
        await GuardAsync(() => _client.RemoveDownloadAsync(row.Id, deleteFile, deleteMode)).ConfigureAwait(false);
        _dispatch(() =>
        {
            // daemon-first: remove from the store only after the daemon succeeded.
            if (HasActionError)
                return;
            _store.Downloads.Remove(row);
            RefreshDerivedState();
            ActiveModal = null;
            // Confirm via system notification (daemon-first: after success).
            if (!IsDemoMode)
            {
                // DeletePermanent is read on the UI thread after the await. It picks the trashed
                // or deleted wording only when a file was actually deleted.
                var ntTitle = !deleteFile ? T.NtRemovedTitle
                    : DeletePermanent ? T.NtRemovedDeletedTitle : T.NtRemovedTrashedTitle;
                _notifications.ShowInfo(ntTitle, filename);
            }
        });
    }

    // --- Rename completed-file archive (rename_download_file) ---
    public DownloadItemViewModel? RenameTarget { get => _renameTarget; private set => Set(ref _renameTarget, value); }

    public string? RenameText
    {
        get => _renameText;
        set
        {
            if (Set(ref _renameText, value))
                Raise(nameof(IsRenameValid));
        }
    }

    // Manual rename: a trim check plus a
    // pre-check for '/' or '\\'.
    public bool IsRenameValid
    {
        get
        {
            // The null-forgiving access assumes RenameText is never null while bindings evaluate
            // it. BeginRename always seeds it from the row's filename.
            var name = RenameText!.Trim();
            return name.Length > 0
                && !name.Contains('/')
                && !name.Contains('\\')
                && name != "."
                && name != ".."
                // Symmetric with the GLib guard: reject any `..` sequence,
                // even mid-name.
                && !name.Contains("..", StringComparison.Ordinal)
                && !(name.Length >= 2 && char.IsLetter(name[0]) && name[1] == ':');
        }
    }

    public bool IsRenameVisible => string.Equals(ActiveModal, "rename", StringComparison.Ordinal);

    private void BeginRename(object? parameter)
    {
        var row = Resolve(parameter);
        if (row is null || BlockedByMultiSelect())
            return;

        if (!string.Equals(row.Status, "completed", StringComparison.Ordinal))
        {
            SetActionError(t => t.RenameNotAllowedMsg);
            return;
        }

        RenameTarget = row;
        RenameText = row.Filename;
        ActiveModal = "rename";
    }

    private async Task ConfirmRenameAsync()
    {
        var row = RenameTarget;
        if (row is null || !IsRenameValid)
            return;

        // The same trimmed text that passed IsRenameValid is sent to the daemon and then applied
        // to the row.
        var newName = RenameText!.Trim();
        await GuardAsync(() => _client.RenameDownloadFileAsync(row.Id, newName)).ConfigureAwait(false);
        _dispatch(() =>
        {
            if (HasActionError)
                return;
            row.ApplyRename(newName);
            RefreshDerivedState();
            ActiveModal = null;
        });
    }

    // --- Verify hash (VM is the DOM; mirrors
    // the rename/remove dialog pattern: modal is the single source of
    // truth, small dependents are Raise()d, enabled=false stays as
    // defense-in-depth only) ---

    public bool IsHashVerifyVisible => string.Equals(ActiveModal, "hashverify", StringComparison.Ordinal);

    public DownloadItemViewModel? HashTarget
    {
        get => _hashTarget;
        private set
        {
            if (Set(ref _hashTarget, value))
                Raise(nameof(HashVerifyFilename));
        }
    }

    // Read-only dialog note: which file the pasted hash is expected to match
    // (informational, never gating). FlowDirection.LTR at the view keeps the
    // name in reading order in Arabic UI (U+202F precedent).
    public string HashVerifyFilename => HashTarget?.Filename ?? ""; // strings-lint:ok

    public string HashExpectedText
    {
        get => _hashExpectedText;
        set
        {
            if (!Set(ref _hashExpectedText, value))
                return;
            // A new expectation invalidates any previously shown verdict.
            HashVerdict = "";
            HashDialogError = null;
        }
    }

    public string HashComputedText
    {
        get => _hashComputedText;
        private set
        {
            if (Set(ref _hashComputedText, value))
                Raise(nameof(HasComputedHash));
        }
    }

    public bool HasComputedHash => HashComputedText.Length > 0;

    public string HashAlgorithmLabel
    {
        get => _hashAlgorithmLabel;
        private set => Set(ref _hashAlgorithmLabel, value);
    }

    // "", "match" or "mismatch" — the compare result state.
    public string HashVerdict
    {
        get => _hashVerdict;
        private set
        {
            if (Set(ref _hashVerdict, value))
            {
                Raise(nameof(IsHashMatch));
                Raise(nameof(IsHashMismatch));
            }
        }
    }

    public bool IsHashMatch => HashVerdict == "match";

    public bool IsHashMismatch => HashVerdict == "mismatch";

    public bool IsHashComputing
    {
        get => _isHashComputing;
        private set => Set(ref _isHashComputing, value);
    }

    // Dialog-local error: shown inside the dialog, never
    // SetActionError — the dialog stays open for a retry, so the main
    // banner would only duplicate it.
    public string? HashDialogError
    {
        get => _hashDialogError;
        private set
        {
            if (Set(ref _hashDialogError, value))
                Raise(nameof(HasHashDialogError));
        }
    }

    public bool HasHashDialogError => HashDialogError is not null;

    private void BeginVerifyHash(object? parameter)
    {
        var row = Resolve(parameter);
        if (row is null || BlockedByMultiSelect())
            return;

        if (!string.Equals(row.Status, "completed", StringComparison.Ordinal))
        {
            SetActionError(t => t.VhNotAllowedMsg);
            return;
        }

        HashTarget = row;
        HashExpectedText = "";
        HashComputedText = "";
        HashAlgorithmLabel = "";
        HashVerdict = "";
        HashDialogError = null;
        IsHashComputing = false;
        _uiLog.Log("hash_verify_opened");
        ActiveModal = "hashverify";
    }

    // "Mit ALVAVAN prüfen": interrogate the daemon, never an in-process hasher
    // At most ONE algorithm is ever requested per job — the
    // algorithm is picked from what the user pasted; nothing is computed
    // preventively. While IsHashComputing is set, a double click cannot fire
    // a second hash_download_file.
    private async Task ComputeHashAsync()
    {
        var row = HashTarget;
        if (row is null || IsHashComputing)
            return;

        if (IsDemoMode)
        {
            HashDialogError = T.DemoActionNote;
            return;
        }

        (string Algorithm, string? Expected) algorithmAndExpected;
        // An algorithm and hex value recognised in the pasted text take priority. Blank input
        // falls back to a sha256 compute-only run, and anything else is refused without calling
        // the daemon.
        var extracted = HashText.Extract(HashExpectedText);
        if (extracted is not null)
        {
            algorithmAndExpected = (extracted.Value.Algorithm, extracted.Value.Hex);
        }
        else if (string.IsNullOrWhiteSpace(HashExpectedText))
        {
            // No expectation: just compute (sha256).
            algorithmAndExpected = ("sha256", null);
        }
        else
        {
            // Pasted something, but nothing looks like a hash.
            HashDialogError = T.VhBadPasteMsg;
            _uiLog.Log("hash_verify_paste_unrecognized");
            return;
        }

        var (algorithm, expected) = algorithmAndExpected;
        // ToUpperInvariant keeps the label stable regardless of the UI culture. For example,
        // "sha256" becomes "SHA256".
        var algoLabel = algorithm.ToUpperInvariant();

        HashDialogError = null;
        HashVerdict = "";
        HashComputedText = "";
        HashAlgorithmLabel = algoLabel;
        // This is set before the await so that a second click, which checks IsHashComputing above,
        // returns early.
        IsHashComputing = true;
        _uiLog.Log($"hash_verify_requested algo={algorithm}");
        try
        {
            var reply = await _client.HashDownloadFileAsync(row.Id, algorithm).ConfigureAwait(false);
            // A reply without a string "hash" property produces an empty hash. With an expected
            // value, that becomes a mismatch verdict.
            var hash = reply.TryGetProperty("hash", out var hashProp) ? hashProp.GetString() ?? "" : "";
            _dispatch(() =>
            {
                HashComputedText = hash;
                HashVerdict = expected is null
                    ? ""
                    : (string.Equals(hash, expected, StringComparison.Ordinal) ? "match" : "mismatch");
                _uiLog.Log($"hash_verify_result algo={algorithm} verdict="
                    + (expected is null ? "computed_only" : HashVerdict));
            });
        }
        catch (DaemonErrorException e)
        {
            _dispatch(() =>
            {
                HashDialogError = T.FileOpMessage(e.Message);
            });
        }
        catch (DaemonUnavailableException e)
        {
            _dispatch(() =>
            {
                HashDialogError = e.Message;
            });
        }
        finally
        {
            // Busy is cleared on every path, including exceptions other than the two caught types.
            _dispatch(() => IsHashComputing = false);
        }
    }

    // --- Renew dialog (renew-link modal) ---
    public DownloadItemViewModel? RenewLinkTarget
    {
        get => _renewLinkTarget;
        private set
        {
            if (Set(ref _renewLinkTarget, value))
                Raise(nameof(RenewLinkHeading));
        }
    }

    public string? RenewLinkText
    {
        get => _renewLinkText;
        set
        {
            if (Set(ref _renewLinkText, value))
            {
                Raise(nameof(IsRenewLinkValid));
                // Editing the URL clears the previous error, and through SetRenewLinkError it also
                // hides the "download as new" option.
                SetRenewLinkError(null);
            }
        }
    }

    // Busy flag: while checking, the confirm label flips to
    // "Checking link…" and the button is disabled.
    public bool IsRenewLinkBusy
    {
        get => _isRenewLinkBusy;
        private set
        {
            if (Set(ref _isRenewLinkBusy, value))
                Raise(nameof(RenewConfirmLabel));
        }
    }

    public string RenewConfirmLabel => IsRenewLinkBusy ? T.RenewChecking : T.RenewConfirm;

    // Stored as a delegate (mirrors FileOpError) so a language switch
    // re-resolves the text in the new UI language.
    public string? RenewLinkError => _renewLinkErrorText?.Invoke(T);

    public bool HasRenewLinkError => _renewLinkErrorText is not null;

    // True while the last renew failure was the daemon refusing because the
    // FINAL destination already exists (HTTP 409 ->
    // renewal_refused:destination_exists): only that case has a
    // "download as new" escape, so the secondary button appears for it alone.
    public bool IsRenewDestConflict
    {
        get => _isRenewDestConflict;
        private set => Set(ref _isRenewDestConflict, value);
    }

    private void SetRenewLinkError(Func<UiStrings, string>? text)
    {
        _renewLinkErrorText = text;
        Raise(nameof(RenewLinkError));
        Raise(nameof(HasRenewLinkError));
        // The "download as new" escape is only valid for THIS error: any
        // clear resets the flag, a fresh destination conflict re-sets it.
        if (text is null)
            IsRenewDestConflict = false;
    }

    public string RenewLinkHeading => RenewLinkTarget?.Filename ?? "";

    // Client-side plausibility only; the daemon's download_engine validation
    // is the ground truth (same relaxation as theirs —
    // IDNA punycode and userinfo URLs pass here even though the engine may
    // reject them: never a guaranteed false positive).
    public bool IsRenewLinkValid => UrlValidation.IsDownloadableUrl(RenewLinkText!.Trim());

    public bool IsRenewLinkVisible => string.Equals(ActiveModal, "renewlink", StringComparison.Ordinal);

    private void BeginRenewLink(object? parameter)
    {
        var row = Resolve(parameter);
        if (row is null || BlockedByMultiSelect())
            return;
        // Defense in depth: the trigger only shows when the row state has
        // a stale concept, but guard here too in case state changed since.
        if (!row.CanRenewLink)
            return;

        RenewLinkTarget = row;
        RenewLinkText = "";
        SetRenewLinkError(null);
        IsRenewLinkBusy = false;
        ActiveModal = "renewlink";
        _uiLog.Log("renew_link_dialog_opened");
    }

    private async Task ConfirmRenewLinkAsync(bool downloadAsNew)
    {
        var row = RenewLinkTarget;
        if (row is null || IsRenewLinkBusy)
            return;

        var url = RenewLinkText!.Trim();
        // The primary button stays disabled while !IsRenewLinkValid; this is
        // the defense-in-depth backstop (mirrors the "invalid_url" UI error).
        if (!UrlValidation.IsDownloadableUrl(url))
        {
            _uiLog.Log("renew_link_submitted", "invalid_url");
            SetRenewLinkError(t => t.RenewErrBadUrl);
            return;
        }

        if (IsDemoMode)
        {
            SetRenewLinkError(t => t.DemoActionNote);
            return;
        }

        // The busy flag is set before the await. A second confirm while busy returns early at the
        // guard above.
        IsRenewLinkBusy = true;
        try
        {
            await _client.RenewDownloadUrlAsync(row.Id, url, downloadAsNew).ConfigureAwait(false);
            _dispatch(() =>
            {
                _uiLog.Log("renew_link_submitted", "accepted");
                SetRenewLinkError(null);
                // daemon-first: the row flips back on the daemon's own
                // download_renewed task event, not an optimistic flip here.
                ActiveModal = null;
            });
        }
        catch (DaemonErrorException e)
        {
            _dispatch(() =>
            {
                // Category only for the log — never the URL or filename.
                var cat = e.Message?.StartsWith("renewal_refused:", StringComparison.Ordinal) == true
                        ? e.Message
                        : "daemon_error";
                _uiLog.Log("renew_link_submitted", cat);
                SetRenewLinkError(t => t.FileOpMessage(e.Message));
                // This is set after SetRenewLinkError, because a non-null error does not clear the
                // flag.
                IsRenewDestConflict =
                    string.Equals(cat, "renewal_refused:destination_exists", StringComparison.Ordinal);
            });
        }
        catch (DaemonUnavailableException e)
        {
            _dispatch(() =>
            {
                // The new URL never leaves the UI — only the error
                // category lands in the UI log, the message in the dialog.
                _uiLog.Log("renew_link_submitted", "daemon_unavailable");
                // A lambda that ignores the strings keeps the exception text as it is, even across
                // a language switch.
                SetRenewLinkError(_ => e.Message);
            });
        }
        finally
        {
            _dispatch(() => IsRenewLinkBusy = false);
        }
    }

    // --- Site password (per-site archive password) ---
    public string? SitePassHost
    {
        get => _sitePassHost;
        set => Set(ref _sitePassHost, value);
    }

    public string? SitePassText
    {
        get => _sitePassText;
        set => Set(ref _sitePassText, value);
    }

    public bool IsSitePassVisible => string.Equals(ActiveModal, "sitepass", StringComparison.Ordinal);

    // The download the open site-password dialog was opened for.
    private ulong SitePassDownloadId { get; set; }

    private void BeginSitePassword(object? parameter)
    {
        var row = Resolve(parameter);
        if (row is null || BlockedByMultiSelect())
            return;

        // The dash placeholder means no host is known, so the field starts empty instead.
        SitePassHost = row.ProbeHostDisplay == "—" ? "" : row.ProbeHostDisplay;
        SitePassText = "";
        SitePassDownloadId = row.Id;
        ActiveModal = "sitepass";
        _uiLog.Log("site_password_dialog_opened");
        _ = PrefillSitePasswordAsync(row.Id);
    }

    // Fallback guess: "www." + the registrable parent (the last two host
    // labels; the host itself when it has no more than two).
    public static string GuessArchivePassword(string host)
    {
        var labels = host.Split('.');
        var parent = labels.Length <= 2 ? host : string.Join(".", labels[^2..]);
        return "www." + parent;
    }

    // Prefill the dialog with the captured hoster cover — the daemon first,
    // the local guess when it has none. Guarded so a slow response can
    // never overwrite text the user has already started typing.
    private async Task PrefillSitePasswordAsync(ulong downloadId)
    {
        if (IsDemoMode)
            return;

        try
        {
            var root = await _client.GetDownloadArchivePasswordAsync(downloadId).ConfigureAwait(false);
            var password = root.TryGetProperty("password", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()
                : null;
            string? siteHost = root.TryGetProperty("site_host", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString()
                : null;

            _dispatch(() =>
            {
                // The response may arrive after the dialog was closed or replaced. It is applied
                // only while the site-password modal is still open for the same download.
                if (!Equals(ActiveModal, "sitepass") || SitePassDownloadId != downloadId)
                    return;
                if (siteHost is { Length: > 0 })
                    SitePassHost = siteHost;
                // The prefill is written only into an empty field, so text the user typed during
                // the request is kept.
                if (SitePassText!.Length == 0)
                    SitePassText = password ?? GuessArchivePassword(siteHost is { Length: > 0 } ? siteHost : SitePassHost!);
            });
        }
        catch (DaemonErrorException) { /* field starts empty */ }
        catch (DaemonUnavailableException) { /* field starts empty */ }
    }

    // Empty password = remove the captured cover.
    private async Task ConfirmSitePasswordAsync()
    {
        var host = SitePassHost!.Trim();
        // A blank host cannot be keyed, so nothing is sent. An empty password, however, is sent
        // and removes the cover.
        if (host.Length == 0)
            return;

        var password = SitePassText!.Trim();
        await GuardAsync(() => _client.SetSiteArchivePasswordAsync(host, password)).ConfigureAwait(false);
        _dispatch(() =>
        {
            if (HasActionError)
                return;
            _uiLog.Log("site_password_saved", password.Length == 0 ? "removed" : "saved");
            // The success notice is routed through the action-error banner.
            SetActionError(t => password.Length == 0 ? t.SpRemoved : t.SpSaved);
            ActiveModal = null;
        });
    }

    // Auto-copy on dialog open: the daemon cover when it has one, else the
    // client-side guess.
    private async Task AutoCopyArchivePasswordAsync(DownloadItemViewModel row)
    {
        if (IsDemoMode)
            return;

        try
        {
            var root = await _client.GetDownloadArchivePasswordAsync(row.Id).ConfigureAwait(false);
            var password = root.TryGetProperty("password", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()
                : null;
            var host = root.TryGetProperty("site_host", out var h) && h.ValueKind == JsonValueKind.String
                && h.GetString() is { Length: > 0 } captured
                ? captured
                : row.ProbeHostDisplay == "—" ? "" : row.ProbeHostDisplay;
            // When neither the daemon nor the row gives a host, nothing is copied, not even a
            // guess.
            if (host.Length == 0)
                return;

            if (password is { Length: > 0 })
            {
                _dispatch(() =>
                {
                    ClipboardRequested?.Invoke(password);
                    _uiLog.Log("site_password_autocopied_on_open");
                    SetActionError(t => t.SpAutoCopied);
                });
                return;
            }

            // No cover captured — fall back to the guess.
            var guess = GuessArchivePassword(host);
            _dispatch(() =>
            {
                ClipboardRequested?.Invoke(guess);
                _uiLog.Log("site_password_guess_copied_on_open");
                SetActionError(t => string.Format(CultureInfo.InvariantCulture, t.SpGuessCopiedFmt, guess));
            });
        }
        catch (DaemonErrorException) { /* no auto-copy on error */ }
        catch (DaemonUnavailableException) { /* no auto-copy on error */ }
    }

    // Explicit copy button: the dialog may hold the daemon cover or the
    // guess — either way it is what the user asked to copy.
    private void CopySitePassword(object? parameter)
    {
        var password = SitePassText!.Trim();
        if (password.Length == 0)
            return;

        ClipboardRequested?.Invoke(password);
        _uiLog.Log("site_password_copied");
        SetActionError(t => t.SpCopied);
    }

    // --- Speed limit (per-download, 0 = follow the global limit). The unit
    // selector (KiB/s | MiB/s) mirrors the GTK client: the raw numeric input
    // silently read "525" as kbit/s and dropped the bucket to 64 KiB/s (a 2 MB
    // archive downloaded minutes instead of seconds).
    public DownloadItemViewModel? SpeedLimitTarget
    {
        get => _speedLimitTarget;
        private set => Set(ref _speedLimitTarget, value);
    }

    public string SpeedLimitText
    {
        get => _speedLimitText;
        set
        {
            if (Set(ref _speedLimitText, value))
                Raise(nameof(IsSpeedLimitValid));
        }
    }

    // false = KiB/s (the default), true = MiB/s.
    public bool SpeedLimitUnitIsMb
    {
        get => _speedLimitUnitIsMb;
        set
        {
            if (Set(ref _speedLimitUnitIsMb, value))
                Raise(nameof(IsSpeedLimitValid));
        }
    }

    public bool IsSpeedLimitVisible => string.Equals(ActiveModal, "speedlimit", StringComparison.Ordinal);

    // The line under the field: the row's current limit (0 = unlimited).
    public string SpeedLimitCurrentStr
    {
        get
        {
            var row = SpeedLimitTarget;
            if (row is null)
                return "";
            return string.Format(CultureInfo.InvariantCulture, T.SpeedLimitCurrentFmt,
                row.SpeedLimitBytes == 0
                    ? T.SpeedLimitUnlimited
                    : UiCulture.LtrValue(Formatting.Speed(row.SpeedLimitBytes)));
        }
    }

    // The daemon refuses anything below MIN_SPEED_LIMIT (1 KiB/s) above 0 and
    // anything above MAX_SPEED_LIMIT (10 GiB/s); empty = unlimited (reset).
    public bool IsSpeedLimitValid => TryParseSpeedLimitBytes(out _);

    private bool TryParseSpeedLimitBytes(out ulong bytesPerSec)
    {
        bytesPerSec = 0;
        var raw = SpeedLimitText.Trim();
        // A blank field or "0" means unlimited and yields 0 bytes, so it skips the lower bound
        // that applies to positive values.
        if (raw.Length == 0 || raw == "0")
            return true;
        // Only invariant culture is accepted, so a comma decimal such as "1,5" does not parse.
        // Zero and negative values are rejected here because only the exact text "0" means
        // unlimited.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            return false;
        var multiplier = SpeedLimitUnitIsMb ? 1048576.0 : 1024.0;
        var bytes = value * multiplier;
        // Limit window in bytes per second: at least 1024 (1 KiB/s) and at most 10 × 1073741824
        // (10 GiB/s). For example, "0.5" in KiB/s gives 512 bytes and is rejected, while "0.5" in
        // MiB/s gives 524288 and passes.
        if (bytes < 1024 || bytes > 10.0 * 1073741824)
            return false;
        // The cast truncates any fractional byte. For example, "1.5" in KiB/s gives 1536, and
        // "1.0001" gives 1024.
        bytesPerSec = (ulong)bytes;
        return true;
    }

    private void BeginSetSpeedLimit(object? parameter)
    {
        var row = Resolve(parameter);
        if (row is null || BlockedByMultiSelect())
            return;

        SpeedLimitTarget = row;
        // Pre-fill in the adaptive unit (MiB/s when exact, else KiB/s), so a
        // round-number daemon limit round-trips without lossy conversion.
        if (row.SpeedLimitBytes == 0)
        {
            // 0 = unlimited / follow the global limit: empty + KiB/s.
            SpeedLimitText = "";
            // The unit is set before the text here, but after it in the other branches. Each
            // setter re-raises IsSpeedLimitValid, so the order only affects intermediate validity
            // notifications.
            SpeedLimitUnitIsMb = false;
        }
        else if (row.SpeedLimitBytes >= 1048576 && row.SpeedLimitBytes % 1048576 == 0)
        {
            SpeedLimitUnitIsMb = true;
            SpeedLimitText = (row.SpeedLimitBytes / 1048576).ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            SpeedLimitUnitIsMb = false;
            // Integer division drops any remainder below 1 KiB. For example, 1500 bytes pre-fills
            // as "1".
            SpeedLimitText = (row.SpeedLimitBytes / 1024).ToString(CultureInfo.InvariantCulture);
        }
        Raise(nameof(SpeedLimitCurrentStr));
        ActiveModal = "speedlimit";
    }

    private async Task ConfirmSpeedLimitAsync()
    {
        var row = SpeedLimitTarget;
        if (row is null || !TryParseSpeedLimitBytes(out var bytesPerSec))
        {
            // The numeric entry: invalid -> hint; 0 = unlimited.
            if (SpeedLimitTarget is not null)
                SetActionError(t => t.SpeedLimitInvalidMsg);
            return;
        }

        await GuardAsync(() => _client.SetDownloadSpeedLimitAsync(row.Id, bytesPerSec)).ConfigureAwait(false);
        _dispatch(() =>
        {
            if (HasActionError)
                return;
            row.SpeedLimitBytes = bytesPerSec;
            ActiveModal = null;
        });
    }

    // "Remove limit" sends 0 directly without first validating the text.
    private async Task ClearSpeedLimitAsync()
    {
        var row = SpeedLimitTarget;
        if (row is null)
            return;

        // The limit is cleared regardless of what the text field currently holds.
        await GuardAsync(() => _client.SetDownloadSpeedLimitAsync(row.Id, 0)).ConfigureAwait(false);
        _dispatch(() =>
        {
            if (HasActionError)
                return;
            row.SpeedLimitBytes = 0;
            ActiveModal = null;
        });
    }

    // Context-menu presets with immediate effect (no dialog): sets the GLOBAL
    // limit. Unlimited = 0; the bytes/s arrive as the parameter string.
    // Daemon-first via the guard.
    private Task SetGlobalSpeedPresetAsync(object? parameter)
    {
        // The preset string is parsed with the current culture's integer rules, and any
        // non-numeric parameter is ignored silently.
        if (parameter is not string raw || !ulong.TryParse(raw, out var bytesPerSec))
            return Task.CompletedTask;
        return GuardAsync(() => _client.SetSpeedLimitAsync(bytesPerSec));
    }

    // --- Check: content checkbox column (deluge/utorrent data column — a
    // property of the ROW, never an action on every checked row).
    // Display-only: a downloads/list reply can land mid-delete, so
    // the computed props access Downloads directly.
    public IReadOnlyList<DownloadItemViewModel> SelectedRows => Downloads.Where(d => d.IsSelected).ToList();

    /// <summary>
    /// The count is recomputed from Downloads on each read, so it reflects the list at the moment
    /// of binding.
    /// </summary>
    public int SelectedCount => Downloads.Count(d => d.IsSelected);

    public bool HasMultiSelection => SelectedCount > 1;

    public int CheckedCount => Downloads.Count(d => d.IsChecked);

    public bool HasCheckedRows => CheckedCount > 0;

    public string CheckedCountBadge => UiCulture.Digits(CheckedCount.ToString(CultureInfo.InvariantCulture));

    // Toolbar count in the "Sel: N" badge styling
    // without changing the English "2 Selected" wording.
    public string SelectedCountText => string.Format(CultureInfo.InvariantCulture, T.SelectedCountFmt, SelectedCount);

    public string SelectedCountBadge => UiCulture.Digits(SelectedCount.ToString(CultureInfo.InvariantCulture));

    private void ToggleRowSelection(object? parameter)
    {
        if (parameter is not DownloadItemViewModel row)
            return;

        var check = !row.IsChecked;
        // PromoteSelectionToChecked runs before the row changes, and the target state is captured
        // first from the row's checked flag, not its selected flag.
        PromoteSelectionToChecked();
        row.IsChecked = check;
        row.IsSelected = check;
        if (row.IsSelected)
        {
            _selectionAnchor = row;
            Selected ??= row;
        }
        else if (ReferenceEquals(Selected, row))
        {
            // Active row deselected: promote the first remaining selection.
            Selected = SelectedRows.FirstOrDefault();
        }
        RaiseSelectionState();
    }

    public bool AreAllVisibleSelected
    {
        get
        {
            var any = false;
            foreach (var d in Downloads)
            {
                if (!d.IsVisible)
                    continue;
                any = true;
                if (!d.IsChecked)
                    return false;
            }
            // With no visible rows this returns false, so select-all selects rather than clears.
            return any;
        }
    }

    public RelayCommand ToggleSelectAllCommand => _toggleSelectAllCommand ??= new RelayCommand(_ =>
    {
        // Checked toggles between select-visible-all and clear-selection.
        if (AreAllVisibleSelected)
            ClearSelection();
        else
            SelectAllVisible();
    });
}
