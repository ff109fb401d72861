using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text.Json;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

/// <summary>
/// Main window state: batch link import, per-row and bulk grid actions, the per-download
/// retry policy editor and the move modal.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    // ── Batch import ──

    /// <summary>
    /// The shared body behind the batch submit: registers every checked row in one call,
    /// optionally queued but not started.  Does nothing when no row is checked.
    /// </summary>
    private async Task SubmitBatchAsync(bool hold)
    {
        // Only checked rows are submitted. The URL list and the row list are built from the same
        // rows in the same order, so the probed-name lookup below lines up with what is sent.
        List<BatchLinkItemViewModel> rows = BatchLinks.Where(r => r.IsChecked).ToList();
        List<string> urls = rows.Select(r => r.Url).ToList();
        if (urls.Count == 0)
        {
            return;
        }

        // The count is logged only for a non-empty batch, because the early return above skips the
        // log line.
        _uiLog.Log("batch_links_confirmed", urls.Count.ToString());

        // Probes still running are cancelled before submitting. A late probe result can then no
        // longer write into rows that are about to be cleared.
        _batchProbeCts?.Cancel();
        // A non-null import context means the modal came from a text file. Only that path carries
        // a save folder, a subfolder and probed names. The other path sends the bare URLs with the
        // "ui" origin.
        ImportContext? import = _batchImport;
        if (import != null)
        {
            // The probed names the rows already display, keyed by URL.  Unprobed rows contribute
            // nothing and the daemon resolves their names itself.
            Dictionary<string, string> names = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.ProbedName))
                .ToDictionary(r => r.Url, r => r.ProbedName!);
            // The subfolder is named after the imported file's stem. For example, "lecture1.txt"
            // gives "lecture1". Null asks for no subfolder.
            string? folder = BatchMakeFolder ? import.FileStem : null;
            // Null leaves the save folder to the daemon's default. A folder is sent only when the
            // user picked one or it was pre-filled from a remembered folder that differs from the
            // default.
            string? chosenDir = _batchSaveDirChosen ? BatchSaveDir : null;
            if (_batchSaveDirChosen)
            {
                // The folder is remembered before the submit runs, so it is kept even if the
                // daemon call then fails.
                RememberImportFolder(BatchSaveDir);
            }

            await GuardAsync(() => _client.AddDownloadsBatchAsync(urls, chosenDir, folder, hold, names, "file")).ConfigureAwait(false);
        }
        else
        {
            await GuardAsync(() => _client.AddDownloadsBatchAsync(urls, "ui")).ConfigureAwait(false);
        }

        // The modal is closed and the import state dropped only when the submit raised no action
        // error. On failure the rows stay on screen so the user can try again.
        _dispatch(() =>
        {
            if (!HasActionError)
            {
                BatchLinks.Clear();
                _batchImport = null;
                ActiveModal = null;
            }
        });
    }

    /// <summary>Opens a text-file picker through the host; null for a build with no picker.</summary>
    public ITextFileOpener? TextFileOpener { get; set; }

    /// <summary>True while the batch-import modal is the file-based one.</summary>
    public bool IsBatchFromFile => _batchImport != null;

    /// <summary>"N links ready to queue · M duplicates removed · K lines without a link".</summary>
    public string BatchImportSummary
    {
        get
        {
            ImportContext? import = _batchImport;
            if (import == null)
            {
                return "";
            }

            string main = string.Join(" · ", [
                Counted(import.Result.Links.Count, T.BlImportLinksOne, T.BlImportLinksFmt),
                Counted(import.Result.Duplicates, T.BlImportDupOne, T.BlImportDupFmt),
                Counted(import.Result.LinesWithoutLink, T.BlImportNoLinkOne, T.BlImportNoLinkFmt)]);

            if (import.Result.Truncated)
            {
                // The truncation note always quotes 500, formatted with the UI's digits. That is
                // the figure shown to the user whenever the reader reports truncation.
                return main + "  ·  " + string.Format(T.BlImportTruncatedFmt, UiCulture.Digits(LinkFileReader.MaxLinks.ToString()));
            }
            return main;
        }
    }

    /// <summary>The save-folder field's text.</summary>
    public string BatchSaveDir
    {
        get => _batchSaveDir;
        set => Set(ref _batchSaveDir, value ?? "");
    }

    /// <summary>Whether the batch is saved into a subfolder named after the imported file.</summary>
    public bool BatchMakeFolder
    {
        get => _batchMakeFolder;
        set => Set(ref _batchMakeFolder, value);
    }

    /// <summary>"Create subfolder "lecture1" in the save folder", with the file stem direction-marked.</summary>
    public string BatchMakeFolderText
    {
        get
        {
            ImportContext? import = _batchImport;
            // The stem is followed by a direction mark, so a right-to-left or left-to-right file
            // name does not pull the neighbouring translated words out of order.
            return import == null ? "" : string.Format(T.BlMakeFolderFmt, Isolate(import.FileStem));
        }
    }

    /// <summary>Bidi mark for user-supplied text (a file stem) inside a translated string.</summary>
    private static string Isolate(string s)
    {
        // An RLM/LRM mark so the stem does not reorder the surrounding prose.
        return s + (UiCulture.IsRtl ? "\u200F" : "\u200E");
    }

    /// <summary>Opens the text-file picker and hands the result to ImportLinksFromPathAsync.</summary>
    public RelayCommand ImportLinksFromFileCommand =>
        _importLinksFromFileCommand ??= RelayCommand.FromAsync(ImportLinksFromFileAsync);

    /// <summary>Adds the checked rows to the queue without starting them.</summary>
    public RelayCommand AddBatchToQueueCommand =>
        _addBatchToQueueCommand ??= RelayCommand.FromAsync(() => SubmitBatchAsync(hold: true), () => CanConfirmBatch);

    /// <summary>Pops the host's folder picker and writes the chosen path over the save-folder field.</summary>
    public RelayCommand BrowseBatchFolderCommand =>
        _browseBatchFolderCommand ??= RelayCommand.FromAsync(async () =>
        {
            // A build without a folder picker makes this command a no-op.
            if (_folderPicker == null)
            {
                return;
            }

            string? path = await _folderPicker.PickFolderAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(path))
            {
                // The picker result comes back off the UI thread, so the bound property and the
                // "chosen" flag are set through the dispatcher. Setting the flag makes the submit
                // send this folder and remember it.
                _dispatch(() =>
                {
                    BatchSaveDir = path;
                    _batchSaveDirChosen = true;
                });
            }
        });

    /// <summary>
    /// Compares two folder paths after removing the extended-length prefix and trailing
    /// separators, case-insensitively.
    /// </summary>
    public static bool SameFolder(string a, string b)
    {
        // Both paths are normalised the same way before comparing. For example, "\\?\C:\Dl\" and
        // "c:\dl" compare equal.
        string trimmedA = SettingsSnapshotViewModel.StripExtendedPrefix(a).TrimEnd('\\', '/');
        string trimmedB = SettingsSnapshotViewModel.StripExtendedPrefix(b).TrimEnd('\\', '/');
        return string.Equals(trimmedA, trimmedB, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Pops the host's text-file picker; a cancelled pick changes nothing.</summary>
    private async Task ImportLinksFromFileAsync()
    {
        if (TextFileOpener == null)
        {
            return;
        }

        string? path = await TextFileOpener.PickTextFileAsync(T.BlPickTextTitle).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(path))
        {
            await ImportLinksFromPathAsync(path).ConfigureAwait(false);
        }
    }

    /// <summary>Reads a text file of links and opens the batch-import modal on the UI thread.</summary>
    public async Task ImportLinksFromPathAsync(string path)
    {
        LinkImportResult result;
        byte[] bytes;
        try
        {
            FileInfo info = new FileInfo(path);
            // Files over 1 MiB (1,048,576 bytes) are refused before reading. A missing file throws
            // here and is reported as unreadable by the catch below.
            if (info.Length > LinkFileReader.MaxBytes)
            {
                _dispatch(() => SetActionError(t => t.BlImportTooLarge));
                return;
            }

            // Any I/O failure, including a denied open, lands in the catch below and shows the
            // unreadable message.
            bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        }
        catch
        {
            _dispatch(() => SetActionError(t => t.BlImportUnreadable));
            return;
        }

        try
        {
            // A parse failure from the reader is reported with the same message as an oversized
            // file.
            result = LinkFileReader.Read(bytes);
        }
        catch
        {
            _dispatch(() => SetActionError(t => t.BlImportTooLarge));
            return;
        }

        _uiLog.Log("import_links_read", $"{result.Links.Count}/{result.Duplicates}/{result.LinesWithoutLink}");
        // A file with no usable link shows an error and does not open the modal.
        if (result.Links.Count == 0)
        {
            _dispatch(() => SetActionError(t => t.BlImportEmpty));
            return;
        }

        string stem = Path.GetFileNameWithoutExtension(path);
        // Everything from here on touches bound state, so it is handed to the UI thread.
        _dispatch(() => BeginBatchImport(stem, result));
    }

    /// <summary>
    /// Opens the confirm modal for a collected link set and starts the per-row probes.  The save
    /// folder is pre-filled from the remembered import folder, falling back to the default one.
    /// </summary>
    private void BeginBatchImport(string fileStem, LinkImportResult result)
    {
        _batchImport = new ImportContext(fileStem, result);
        string? imported = _uiSettings.ImportSaveDir;
        // A remembered folder counts as "chosen" only when it is non-empty and differs from the
        // default save folder, ignoring case, prefix and trailing separators. Otherwise the
        // default is shown and the submit lets the daemon pick.
        _batchSaveDirChosen = imported is { Length: > 0 } && !SameFolder(imported, _store.Settings.DefaultSaveDir);
        BatchSaveDir = _batchSaveDirChosen ? imported! : _store.Settings.DefaultSaveDir;
        // The subfolder option starts on for every new file import.
        BatchMakeFolder = true;
        BeginBatchLinks(new BatchLinksDto([.. result.Links], null, "file", "file", result.Links.Count));

        foreach (BatchLinkItemViewModel row in BatchLinks)
        {
            // Rows are marked as video before the probes start, because the probe loop skips those
            // rows.
            row.IsVideo = CaptureConfirmViewModel.IsMediaUrl(row.Url);
        }

        Raise(nameof(IsBatchFromFile));
        Raise(nameof(BatchImportSummary));
        Raise(nameof(BatchMakeFolderText));
        Raise(nameof(BatchPageTitleLine));
        // The queue command's enabled state depends on the rows just loaded, so it is asked to
        // re-evaluate.
        AddBatchToQueueCommand.RaiseCanExecuteChanged();
        // Probes start only after the rows exist and are flagged.
        StartBatchProbes();
    }

    /// <summary>
    /// Probes every non-video row for its file name and size through the daemon, at most six at
    /// once and two per host, each with a 15-second timeout.
    /// </summary>
    private void StartBatchProbes()
    {
        // A new import cancels the previous import's probes. Each probe checks its own token, so
        // old tasks never write into the new rows.
        _batchProbeCts?.Cancel();
        CancellationTokenSource cts = new CancellationTokenSource();
        _batchProbeCts = cts;
        const int maxConcurrentProbes = 6;
        const int maxProbesPerHost = 2;
        // There are two gates: at most six probes in total, and at most two per host. Hosts are
        // compared case-insensitively. For example, eight links on one host run two at a time.
        SemaphoreSlim all = new SemaphoreSlim(maxConcurrentProbes);
        ConcurrentDictionary<string, SemaphoreSlim> perHost = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        // The rows are snapshotted with ToList, so later changes to the collection do not disturb
        // this loop.
        foreach (BatchLinkItemViewModel row in BatchLinks.Where(r => !r.IsVideo).ToList())
        {
            // Video links are not probed.
            _ = Task.Run(async () =>
            {
                try
                {
                    SemaphoreSlim host = perHost.GetOrAdd(row.DisplayHost, _ => new SemaphoreSlim(maxProbesPerHost));
                    // The global slot is taken before the host slot. A task that is waiting on its
                    // host therefore still holds one of the six global slots.
                    await all.WaitAsync(cts.Token).ConfigureAwait(false);
                    try
                    {
                        await host.WaitAsync(cts.Token).ConfigureAwait(false);
                        try
                        {
                            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                            // Each probe gets 15 seconds, and it also stops when the whole batch
                            // is cancelled.
                            timeout.CancelAfter(TimeSpan.FromSeconds(15));
                            JsonElement probe = await _client.ProbeUrlAsync(row.Url, timeout.Token).ConfigureAwait(false);
                            string? name = probe.TryGetProperty("suggested_filename", out JsonElement nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : null;
                            long? size =
                                probe.TryGetProperty("total_size", out JsonElement sizeEl) && sizeEl.ValueKind == JsonValueKind.Number ? sizeEl.GetInt64() : null;
                            // Results that arrive after cancellation are dropped.
                            if (!cts.IsCancellationRequested)
                            {
                                _dispatch(() =>
                                {
                                    // The probed name is stored only when it adds something,
                                    // meaning it is not blank and differs from the name already
                                    // shown.
                                    if (!string.IsNullOrWhiteSpace(name) &&
                                        name != row.DisplayName)
                                    {
                                        row.ProbedName = name;
                                    }

                                    // Sizes that are zero, negative or unknown leave the size
                                    // column as it is.
                                    if (size is > 0)
                                    {
                                        row.SizeText = UiCulture.Digits(Formatting.Bytes(size));
                                    }
                                });
                            }
                        }
                        catch
                        {
                            // A failed or timed-out probe leaves the row as it is.
                        }
                        finally
                        {
                            // Each slot is released in the finally block of its own acquisition. A
                            // failure or timeout cannot leak a slot.
                            host.Release();
                        }
                    }
                    finally
                    {
                        all.Release();
                    }
                }
                catch
                {
                    // Cancellation while waiting: the row keeps what it shows.
                }
            });
        }
    }

    /// <summary>Persists the import folder if it differs from the stored one.</summary>
    private void RememberImportFolder(string folder)
    {
        // The settings file is written only on a real change. Blank folders are never remembered.
        if (string.IsNullOrWhiteSpace(folder) || folder == _uiSettings.ImportSaveDir)
        {
            return;
        }

        _uiSettings = _uiSettings with { ImportSaveDir = folder };
        _uiSettingsStore.Save(_uiSettings);
    }

    // ── Bulk remove ──

    /// <summary>True while the bulk-remove-confirm modal is visible.</summary>
    public bool IsBulkRemoveConfirmVisible => ActiveModal == "bulkremoveconfirm";

    /// <summary>One confirm modal for any number of selected rows.</summary>
    private void BeginBulkRemove()
    {
        if (SelectedRows.Count == 0)
        {
            return;
        }

        // The delete options are reset each time the modal opens, so a choice from an earlier
        // removal never carries over.
        DeleteFileChecked = false;
        DeletePermanent = false;
        Raise(nameof(CanBulkDeleteFiles));
        Raise(nameof(BulkDeleteEligibleText));
        ActiveModal = "bulkremoveconfirm";
    }

    /// <summary>Enabled while at least one selected row is completed.</summary>
    public bool CanBulkDeleteFiles => SelectedRows.Any(r => r.Status == "completed");

    /// <summary>"Also delete the files of N selected completed downloads", N counting the completed rows in the selection.</summary>
    public string BulkDeleteEligibleText
    {
        get
        {
            // The text gives both counts. For example, three completed rows out of five selected
            // show 3 and 5.
            int eligible = SelectedRows.Count(r => r.Status == "completed");
            return string.Format(T.BulkDeleteEligibleFmt, UiCulture.Digits(eligible.ToString()), UiCulture.Digits(SelectedRows.Count.ToString()));
        }
    }

    /// <summary>Del key hook: a multi-row selection opens the bulk modal, a single row the single modal.</summary>
    public void HandleDeleteKey()
    {
        if (HasMultiSelection)
        {
            BeginBulkRemove();
            return;
        }

        DownloadItemViewModel? row = Selected;
        if (row != null)
        {
            BeginRemove(row);
        }
    }

    /// <summary>Enter key hook on a single row: opens its details.</summary>
    public void HandleEnterKey()
    {
        if (!HasMultiSelection)
        {
            DownloadItemViewModel? row = Selected;
            if (row != null)
            {
                // The returned task is not awaited, so this key handler returns at once.
                ShowDetailsAsync(row);
            }
        }
    }

    // ── Row actions ──

    /// <summary>Whether a row may open its file: one that exists on disk.</summary>
    private static bool CanOpen(DownloadItemViewModel row)
    {
        return row.HasFileOnDisk;
    }

    /// <summary>
    /// Single-row actions refuse to run while several rows are selected; a caller must run this
    /// before committing to the action.
    /// </summary>
    private bool BlockedByMultiSelect()
    {
        if (!HasMultiSelection)
        {
            return false;
        }

        SetActionError(t => t.SingleOnlyMsg);
        return true;
    }

    public void HandleRowDoubleClick(DownloadItemViewModel row)
    {
        if (row == null)
        {
            return;
        }

        // When opening on double-click is set but the file is not on disk, the row falls through
        // to its details instead.
        if (_uiSettings.DoubleClickOpensFile && CanOpen(row))
        {
            _uiLog.Log("row_double_click_open_file", null);
            OpenFileCommand.Execute(row);
            return;
        }

        if (ShowDetailsCommand.CanExecute(row))
        {
            _uiLog.Log("row_double_click_details", null);
            ShowDetailsCommand.Execute(row);
        }
    }

    /// <summary>Downloads a row again from its original source link.</summary>
    public RelayCommand RedownloadCommand { get; }

    /// <summary>Copies the selected row's source link(s) to the clipboard.</summary>
    public RelayCommand CopyLinkCommand { get; }

    /// <summary>Copies the clicked row's source link, or those of the whole selection when the clicked row is part of it.</summary>
    private void CopyLink(object? parameter)
    {
        DownloadItemViewModel? clicked = Resolve(parameter);
        if (clicked == null)
        {
            return;
        }

        // The whole selection is copied only when several rows are selected and the clicked row is
        // one of them. A click outside the selection copies just that row.
        List<DownloadItemViewModel> targets = SelectedCount > 1 && clicked.IsSelected
            ? [.. Downloads.Where(d => d.IsSelected)]
            : [clicked];
        // Rows with an empty source link are skipped. If none are left, nothing is copied and no
        // message is shown.
        List<string> urls = [.. targets.Select(t => t.SourceUrl).Where(u => u.Length > 0)];
        if (urls.Count == 0)
        {
            return;
        }

        ClipboardRequested?.Invoke(string.Join(Environment.NewLine, urls));
        int copied = urls.Count;
        // The confirmation goes through the action-error channel, which doubles as the status
        // message.
        SetActionError(t => copied == 1
            ? t.LinkCopiedOne
            : string.Format(t.LinkCopiedManyFmt, UiCulture.Digits(copied.ToString(System.Globalization.CultureInfo.InvariantCulture))));
        _uiLog.Log("link_copied", copied.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private async Task RedownloadAsync(object? parameter)
    {
        DownloadItemViewModel? row = Resolve(parameter);
        if (row == null || BlockedByMultiSelect())
        {
            return;
        }

        if (!row.CanRedownload)
        {
            return;
        }

        await GuardAsync(async () =>
        {
            // The row keeps the URL it was built from, which is the only source left.
            if (row.SourceUrl.Length == 0 || await SubmitAddAsync(row.SourceUrl, "download_link").ConfigureAwait(false) != AddLinkResult.Added)
            {
                SetActionError(t => t.RedownloadNoSourceMsg);
                return;
            }

            // The row is switched to redownloading only after the daemon accepted the new add.
            // Only then is the list reloaded.
            _dispatch(() =>
            {
                _store.AcknowledgeAiBadge(row);
                _store.BeginRedownload(row);
            });
            await Reload().ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Hands one link to the daemon as a batch of one, tagged with where it came from; a link that
    /// is not a downloadable URL is not sent. Daemon errors propagate to the caller's guard.
    /// </summary>
    private async Task<AddLinkResult> SubmitAddAsync(string url, string source)
    {
        if (!UrlValidation.IsDownloadableUrl(url))
        {
            return AddLinkResult.Invalid;
        }
        await _client.AddDownloadsBatchAsync([url], source).ConfigureAwait(false);
        return AddLinkResult.Added;
    }

    /// <summary>Re-reads the daemon's snapshot into the store, as the connect loop does.</summary>
    private async Task Reload()
    {
        var snapshot = await _client.GetAppSnapshotAsync().ConfigureAwait(false);
        _store.LoadSnapshot(snapshot);
        _dispatch(RefreshDerivedState);
    }

    /// <summary>
    /// Asks the daemon which completed downloads no longer have their file on disk.  The check is
    /// skipped when the set of completed ids has not changed since the last one; the stored marks
    /// are then reapplied to the rows.
    /// </summary>
    public async Task CheckMissingFilesAsync()
    {
        if (IsDemoMode)
        {
            return;
        }

        // The key is the ordered, comma-joined list of completed ids. For example, ids 4 and 9
        // give "4,9". The same set in the same order skips the daemon call.
        ulong[] ids = Downloads.Where(d => d.IsCompleted).Select(d => d.Id).ToArray();
        string key = string.Join(",", ids);
        if (key == _lastFileCheckKey)
        {
            ApplyMissingFiles();
            return;
        }

        // With no completed rows, the stored missing set is cleared and no request is sent.
        if (ids.Length == 0)
        {
            _lastFileCheckKey = key;
            _missingFiles.Clear();
            return;
        }

        try
        {
            JsonElement check = await _client.CheckDownloadFilesAsync(ids).ConfigureAwait(false);
            HashSet<ulong> missing = [];
            if (check.TryGetProperty("missing", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in list.EnumerateArray())
                {
                    // Non-numeric or negative entries in the reply are ignored.
                    if (item.TryGetUInt64(out ulong id))
                    {
                        missing.Add(id);
                    }
                }
            }

            _lastFileCheckKey = key;
            _missingFiles = missing;
            _dispatch(ApplyMissingFiles);
        }
        catch (DaemonErrorException)
        {
        }
        catch (DaemonUnavailableException)
        {
        }
    }

    /// <summary>Opens the row's downloaded file; for an archive, copies its password afterwards.</summary>
    private async Task OpenFileAsync(object? parameter)
    {
        DownloadItemViewModel? row = Resolve(parameter);
        if (row == null || BlockedByMultiSelect())
        {
            return;
        }

        if (!CanOpen(row))
        {
            SetActionError(t => t.OpenFileMissingMsg);
            return;
        }

        await GuardAsync(() => _client.OpenDownloadFileAsync(row.Id)).ConfigureAwait(false);
        // The badge is acknowledged and the archive password copied only when the open succeeded.
        if (!HasActionError)
        {
            _dispatch(() => _store.AcknowledgeAiBadge(row));
        }

        if (row.IsArchiveFile && !HasActionError)
        {
            await AutoCopyArchivePasswordAsync(row).ConfigureAwait(false);
        }
    }

    /// <summary>Requests the daemon to retry a failed download now.</summary>
    private async Task RetryNowAsync(object? parameter)
    {
        DownloadItemViewModel? row = Resolve(parameter);
        if (row == null || BlockedByMultiSelect())
        {
            return;
        }

        if (!row.CanRetry)
        {
            SetActionError(t => t.RetryNotAllowedMsg);
            return;
        }

        await GuardAsync(() => _client.RetryDownloadNowAsync(row.Id)).ConfigureAwait(false);
    }

    // ── Per-download retry policy ──

    /// <summary>The download whose policy is being edited.</summary>
    public DownloadItemViewModel? RetryPolicyTarget
    {
        get => _retryPolicyTarget;
        private set => Set(ref _retryPolicyTarget, value);
    }

    /// <summary>Whether to override the global auto-retry setting for this download.</summary>
    public bool RetryPolicyEnabled
    {
        get => _retryPolicyEnabled;
        set => Set(ref _retryPolicyEnabled, value);
    }

    /// <summary>Max auto-retry attempts, 0–10.</summary>
    public long RetryPolicyMaxRetries
    {
        get => _retryPolicyMaxRetries;
        // The validity flag is raised here so the confirm button follows every edit.
        set { if (Set(ref _retryPolicyMaxRetries, value)) { Raise(nameof(IsRetryPolicyValid)); } }
    }

    /// <summary>Read-only counter, refreshed from the daemon when the modal opens.</summary>
    public long RetryPolicyRetryCount
    {
        get => _retryPolicyRetryCount;
        set => Set(ref _retryPolicyRetryCount, value);
    }

    /// <summary>Pre-formatted next retry time (or an em-dash when no retry is scheduled).</summary>
    public string RetryPolicyNextRetryStr
    {
        get => _retryPolicyNextRetryStr;
        set => Set(ref _retryPolicyNextRetryStr, value);
    }

    /// <summary>True while the retry-policy modal is visible.</summary>
    public bool IsRetryPolicyVisible => ActiveModal == "retrypolicy";

    /// <summary>Bounds guard: 0–10.</summary>
    public bool IsRetryPolicyValid => RetryPolicyMaxRetries is >= 0 and <= 10;

    /// <summary>Modal heading: the download's filename.</summary>
    public string RetryPolicyHeading => RetryPolicyTarget?.Filename ?? "";

    /// <summary>Opens the per-download retry policy modal pre-filled from the row, then from the daemon.</summary>
    private async Task BeginRetryPolicyAsync(object? parameter)
    {
        DownloadItemViewModel? row = Resolve(parameter);
        if (row == null || BlockedByMultiSelect())
        {
            return;
        }

        // The modal opens at once with the row's own values. The daemon's reply, if it comes,
        // overwrites them.
        RetryPolicyTarget = row;
        RetryPolicyEnabled = row.AutoRetryEnabled;
        RetryPolicyMaxRetries = row.MaxRetries;
        RetryPolicyRetryCount = row.RetryCount;
        RetryPolicyNextRetryStr = row.NextRetryStr;
        Raise(nameof(RetryPolicyHeading));
        ActiveModal = "retrypolicy";

        if (IsDemoMode)
        {
            return;
        }

        try
        {
            System.Text.Json.JsonElement policy = await _client.GetDownloadRetryPolicyAsync(row.Id).ConfigureAwait(false);
            _dispatch(() =>
            {
                if (policy.TryGetProperty("auto_retry_enabled", out System.Text.Json.JsonElement autoRetry) && (autoRetry.ValueKind == System.Text.Json.JsonValueKind.True || autoRetry.ValueKind == System.Text.Json.JsonValueKind.False))
                {
                    RetryPolicyEnabled = autoRetry.GetBoolean();
                }

                if (policy.TryGetProperty("max_retries", out System.Text.Json.JsonElement maxRetries) && maxRetries.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    RetryPolicyMaxRetries = maxRetries.GetInt64();
                }

                if (policy.TryGetProperty("retry_count", out System.Text.Json.JsonElement retryCount) && retryCount.ValueKind == System.Text.Json.JsonValueKind.Number)
                {
                    RetryPolicyRetryCount = retryCount.GetInt64();
                }

                // When the reply has no numeric next-retry time, the field shows an em-dash, even
                // if the row had a time.
                RetryPolicyNextRetryStr = policy.TryGetProperty("next_retry_at", out System.Text.Json.JsonElement nextRetry) && nextRetry.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? LocalizedDate.Format(nextRetry.GetInt64()) : "—";
            });
        }
        catch (DaemonUnavailableException)
        {
            // The row already filled in what the modal needs.
        }
        catch (DaemonErrorException)
        {
        }
    }

    /// <summary>Applies the modal fields to the daemon. Confirm does not close on failure.</summary>
    private async Task ConfirmRetryPolicyAsync()
    {
        DownloadItemViewModel? row = RetryPolicyTarget;
        if (row == null)
        {
            return;
        }

        // Values outside 0–10 are refused here, before any daemon call.
        if (!IsRetryPolicyValid)
        {
            SetActionError(t => t.RetryDefaultsInvalidMsg);
            return;
        }

        await GuardAsync(() => _client.SetDownloadRetryPolicyAsync(row.Id, RetryPolicyEnabled, RetryPolicyMaxRetries)).ConfigureAwait(false);
        _dispatch(() =>
        {
            // The row's cached policy is updated only after the daemon accepted it. The modal
            // stays open on failure.
            if (!HasActionError)
            {
                row.AutoRetryEnabled = RetryPolicyEnabled;
                row.MaxRetries = RetryPolicyMaxRetries;
                ActiveModal = null;
            }
        });
    }

    /// <summary>"Use Global Setting" - clears the per-download override without changing the daemon defaults.</summary>
    private async Task DisableRetryPolicyAsync()
    {
        DownloadItemViewModel? row = RetryPolicyTarget;
        if (row == null)
        {
            return;
        }

        // Only the override flag is sent. The row's stored max-retries value is left alone.
        await GuardAsync(() => _client.SetDownloadRetryPolicyAsync(row.Id, false)).ConfigureAwait(false);
        _dispatch(() =>
        {
            if (!HasActionError)
            {
                row.AutoRetryEnabled = false;
                ActiveModal = null;
            }
        });
    }

    // ── Bulk retry ──

    /// <summary>True when two or more rows are selected and at least one can be retried.</summary>
    public bool CanBulkRetry => SelectedCount > 1 && SelectedRows.Any(r => r.CanRetry);

    /// <summary>One daemon retry per retryable row in the selection; other rows are skipped.</summary>
    private Task BulkRetryAsync() =>
        BulkAsync(r => r.CanRetry,
            r => _client.RetryDownloadNowAsync(r.Id),
            false,
            false,
            t => t.BulkRetrySummaryFmt);

    /// <summary>Asks the OS to show (and focus) the download's file in its folder.</summary>
    private async Task RevealFileAsync(object? parameter)
    {
        DownloadItemViewModel? row = Resolve(parameter);
        if (row == null || BlockedByMultiSelect())
        {
            return;
        }

        // The folder window opens from the daemon, so this window grants it the foreground first.
        ForegroundGrant.AllowNextWindowToComeForward();
        // The foreground grant has to come before the daemon opens the folder window.
        await GuardAsync(() => _client.RevealDownloadFileAsync(row.Id)).ConfigureAwait(false);
        if (!HasActionError)
        {
            _dispatch(() => _store.AcknowledgeAiBadge(row));
        }
    }

    // ── Move (per-row and bulk) ──

    /// <summary>The row being moved, or null while moving a selection.</summary>
    public DownloadItemViewModel? MoveTarget
    {
        get => _moveTarget;
        private set => Set(ref _moveTarget, value);
    }

    /// <summary>Daemon allowed folders for the move target picker.</summary>
    public ObservableCollection<AllowedFolderDto> MoveFolders { get; } = [];

    /// <summary>The currently selected move target folder, or null when none is chosen.</summary>
    public AllowedFolderDto? SelectedMoveFolder
    {
        get => _selectedMoveFolder;
        set => Set(ref _selectedMoveFolder, value);
    }

    /// <summary>True while the move modal is visible.</summary>
    public bool IsMoveVisible => ActiveModal == "move";

    /// <summary>Whether the move modal is moving the selection (true) rather than one row (false).</summary>
    public bool MoveIsBulk
    {
        get => _moveIsBulk;
        private set => Set(ref _moveIsBulk, value);
    }

    /// <summary>Heading under MoveIsBulk: the selection count text; otherwise the filename.</summary>
    public string MoveHeading => MoveIsBulk ? SelectedCountText : MoveTarget?.Filename ?? "";

    private async void BeginMove(object? parameter)
    {
        DownloadItemViewModel? row = Resolve(parameter);
        if (row == null || BlockedByMultiSelect())
        {
            return;
        }

        // Only completed downloads can be moved.
        if (row.Status != "completed")
        {
            SetActionError(t => t.MoveNotAllowedMsg);
            return;
        }

        MoveTarget = row;
        MoveIsBulk = false;
        OpenMoveModal();
        await LoadMoveFoldersAsync().ConfigureAwait(false);
    }

    private async void BeginBulkMove()
    {
        if (!CanBulkMove)
        {
            return;
        }

        MoveTarget = null;
        MoveIsBulk = true;
        OpenMoveModal();
        // The modal is already visible with an empty list while the allowed folders load. Because
        // this method is async void, any exception escapes to the caller's synchronisation
        // context.
        await LoadMoveFoldersAsync().ConfigureAwait(false);
    }

    private void OpenMoveModal()
    {
        // The folder list and the selection are reset each time, so a stale folder from an earlier
        // move can't be confirmed.
        MoveFolders.Clear();
        SelectedMoveFolder = null;
        Raise(nameof(MoveHeading));
        ActiveModal = "move";
    }
}
