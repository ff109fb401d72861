/*
 * Tracks update-check outcomes, drives the update-offer modal, opens outside links and manages the
 * save-category part of the settings panel. Failed and successful checks adjust session-local
 * backoff fields and, on a best-effort basis, the persisted UpdateSettings record, then notify the
 * "last checked" bindings. An offer goes from a manifest through FillUpdateNotes, which splits the
 * notes into lines, and ApplyUpdateOfferPresentation, which resets download-progress state,
 * regroups those lines and refreshes the texts; UpdateDownloadRate then feeds percent, speed and
 * ETA during a download. Category data is loaded from the client into _settingsCategories and
 * _catTypeEdits, edited through bound properties, and written back by SaveSettingsCategoriesAsync,
 * which sends only entries that differ from what was loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Alvavan.UI.Models;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels
{
public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Applies a backoff to manual/background checks after a
        /// connectivity failure: persisted to UpdateSettings (stamps
        /// LastAttemptUtc, increments the counter) but NOT LastCheckUtc.
        /// Manual checks are exempt from the counter and don't bump
        /// LastAttemptUtc either — they must never delay the next
        /// background attempt.
        /// </summary>
        private void RecordFailedCheck()
        {
            // Manual checks return before touching any counter or timestamp, so a failed manual
            // check leaves both session backoff and persisted settings exactly as they were.
            if (_lastCheckWasManual)
            {
                // Never counted toward backoff.
                _uiLog.Log("update_manual_check_failed_not_counted");
                return;
            }
            // Bounded so long-idle sessions can't grow this without
            // limit and overflow int.
            _sessionFailures = Math.Min(_sessionFailures + 1, 1000);
            // The session stamp and counter are set before the settings write, so they hold even
            // if the write below throws.
            _lastFailedAttemptUtc = DateTime.UtcNow;
            try
            {
                var settings = UpdateSettings.Load();
                // The record copy changes only LastAttemptUtc and the counter; LastCheckUtc keeps
                // its loaded value, so a failure never counts as a check. With a stored counter of
                // 999 it becomes 1000, and at 1000 it stays 1000.
                UpdateSettings.Save(settings with
                {
                    LastAttemptUtc = DateTime.UtcNow.ToString("O"),
                    ConsecutiveCheckFailures =
                        Math.Min(settings.ConsecutiveCheckFailures + 1, 1000),
                });
            }
            catch
            {
                // Policy/I/O: persistence is best-effort; the
                // session-local sessionFailures/lastFailedAttemptUtc
                // backoff above still applies.
                _uiLog.Log("update_last_attempt_not_persisted");
            }
            // Logged on both the persisted and the non-persisted path.
            _uiLog.Log("update_check_failed_backoff");
        }

        /// <summary>
        /// Clears backoff state after a reachable check (any result):
        /// zeroes the failure counter, stamps LastCheckUtc/LastAttemptUtc
        /// (when settings load), and refreshes the "last checked" UI.
        /// </summary>
        private void RecordSuccessfulCheck()
        {
            // Load and Save share one try, so a failed load also skips the save, while the session
            // fields below are reset either way.
            try
            {
                var settings = UpdateSettings.Load();
                UpdateSettings.Save(settings with
                {
                    LastCheckUtc = DateTime.UtcNow.ToString("O"),
                    LastAttemptUtc = DateTime.UtcNow.ToString("O"),
                    ConsecutiveCheckFailures = 0,
                });
            }
            catch
            {
                // Policy/I/O: persistence is best-effort; the
                // session-local sessionFailures/lastSuccessfulCheckUtc
                // path still resets the backoff and updates the UI.
                _uiLog.Log("update_last_check_not_persisted");
            }
            // The session fields are reset whatever happened to persistence, so backoff ends for
            // this session even when the settings file can't be written.
            _lastSuccessfulCheckUtc = DateTime.UtcNow;
            // A successful check clears any pending transient error, so
            // the "last checked" line reappears immediately instead of
            // staying hidden behind a stale connectivity hint.
            _lastFailedAttemptUtc = null;
            _sessionFailures = 0;
            // Notifies bindings of both labels so they re-read after the failure and success
            // fields change.
            Raise(nameof(UpdateLastCheckLabel));
            Raise(nameof(UpdateInfoLine));
        }

        #region Update offer modal

        /// <summary>
        /// ActiveModal is a single string, so this modal is visible only while no other modal name
        /// is set.
        /// </summary>
        public bool IsUpdateVisible => ActiveModal == "update";
        public string UpdateCurrentVersion => AppVersion.Display;
        public string UpdateCurrentVersionPlain =>
            AppVersion.DisplayPlain;

        public string UpdateNewVersion
        {
            get => _updateNewVersion;
            private set => Set(ref _updateNewVersion, value);
        }

        public bool UpdateIsCritical
        {
            get => _updateIsCritical;
            private set => Set(ref _updateIsCritical, value);
        }

        /// <summary>
        /// Holds the cleaned bullet lines of the current offer; HasUpdateNotes is computed, so
        /// FillUpdateNotes raises it by hand after each fill.
        /// </summary>
        public ObservableCollection<string> UpdateNotes { get; } = new();
        public bool HasUpdateNotes => UpdateNotes.Count > 0;

        public ObservableCollection<UpdateNoteGroup> UpdateNoteGroups { get; } = new();

        /// <summary>
        /// Picks the notes for the UI language code and flags right-to-left script. It then splits
        /// on newlines, dropping blank lines and trimming whitespace including a trailing carriage
        /// return. For example, "  - • Fixed crash\r" becomes "Fixed crash", because TrimStart
        /// removes any mix of the listed marker characters.
        /// </summary>
        void FillUpdateNotes(UpdateManifest manifest)
        {
            UpdateNotes.Clear();
            var raw = manifest.NotesFor(
                Alvavan.UI.Services.UiCulture.Code(_lang));
            UpdateNotesAreRtl = ContainsRtlScript(raw);
            foreach (var line in raw.Split(
                '\n',
                StringSplitOptions.RemoveEmptyEntries
                    | StringSplitOptions.TrimEntries))
            {
                UpdateNotes.Add(line.TrimStart('-', '•', '*', ' '));
            }
            Raise(nameof(HasUpdateNotes));
        }

        /// <summary>
        /// Splits a release-notes bullet into its kind + body: the
        /// kind chip can come from a `[new]` tag or from a label
        /// prefix (`New:`); anything else stays an untagged note.
        /// </summary>
        public static (string Kind, string Body) ClassifyUpdateNote(
            string line)
        {
            // The bracket form is tried first. "[X] - body", where X equals a listed prefix
            // ignoring case, yields that prefix's kind and "body", with leading spaces, colons
            // (ASCII or full-width) and dashes removed.
            var trimmed = line.Trim();
            if (trimmed.StartsWith('['))
            {
                var close = trimmed.IndexOf(']');
                // "[]" (close at 1) and a missing ']' fall through to the label check instead of
                // failing; a bracket tag that matches no prefix also falls through.
                if (close > 1)
                {
                    var tag = trimmed[1..close].Trim();
                    foreach (var (prefix, kind) in UpdateNotePrefixes)
                    {
                        if (string.Equals(tag, prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            return (kind, trimmed[(close + 1)..]
                                .TrimStart(' ', ':', '：', '-', '–', '—'));
                        }
                    }
                }
            }

            foreach (var (prefix, kind) in UpdateNotePrefixes)
            {
                // The length test guarantees that index prefix.Length exists. The next character
                // must be an ASCII or full-width colon, so for a prefix P, "P: text" yields "text"
                // while "Ptext" stays a plain note.
                if (trimmed.Length > prefix.Length
                    && trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && trimmed[prefix.Length] is ':' or '：')
                {
                    return (kind, trimmed[(prefix.Length + 1)..].TrimStart());
                }
            }

            // Anything unmatched becomes kind "note" with the whole trimmed line as its body.
            return ("note", trimmed);
        }

        /// <summary>
        /// Treats a line as a version heading when it ends with the version (leading v/V removed),
        /// is at most 12 characters longer and has no colon. With version "v2.3.0", "Release 2.3.0"
        /// (13 ≤ 17) is a heading, but "Fixed a bug in 2.3.0" (20) is kept. An empty version never
        /// matches.
        /// </summary>
        static bool IsUpdateNotesHeading(string line, string version)
        {
            var trimmed = line.Trim();
            var plain = version.Trim().TrimStart('v', 'V');
            return plain.Length > 0
                && trimmed.EndsWith(plain, StringComparison.Ordinal)
                && trimmed.Length <= plain.Length + 12
                && !trimmed.Contains(':');
        }

        // Kind rows are ordered fixed so the panel reads the same
        // every release regardless of how the notes were typed.
        void RebuildUpdateNoteGroups()
        {
            // Groups are built from UpdateNotes as it stands when this runs; headings and notes
            // whose body is empty after classification are dropped, and line order is kept within
            // each kind.
            UpdateNoteGroups.Clear();
            var version = UpdateNewVersionPlain;
            var groups = new Dictionary<string, List<string>>();
            foreach (var note in UpdateNotes)
            {
                if (IsUpdateNotesHeading(note, version)) continue;
                var (kind, body) = ClassifyUpdateNote(note);
                if (body.Length == 0) continue;
                if (!groups.TryGetValue(kind, out var items))
                    groups[kind] = items = new List<string>();
                items.Add(body);
            }
            // Only kinds in this array are emitted, in this order; a group keyed by any other kind
            // is built but never shown.
            foreach (var kind in new[] { "new", "ai", "imp", "fix", "sec", "note" })
            {
                if (!groups.TryGetValue(kind, out var items)) continue;
                var label = kind switch
                {
                    "new" => T.UpdTagNew,
                    "imp" => T.UpdTagImp,
                    "fix" => T.UpdTagFix,
                    "sec" => T.UpdTagSec,
                    "ai" => T.UpdTagAi,
                    _ => T.UpdNotesN,
                };
                // The count is formatted invariantly and then passed through UiCulture.Digits for
                // localized digits, so three items give that digit form followed by a space and
                // the label.
                var count = UiCulture.Digits(
                    items.Count.ToString(CultureInfo.InvariantCulture));
                // The "ai" row shows the AiBadge chip while its row label still uses the "ai" tag
                // text.
                var chip = kind == "ai" ? T.AiBadge : label;
                UpdateNoteGroups.Add(
                    new UpdateNoteGroup(kind, chip, count + " " + label, items));
            }
            Raise(nameof(HasUpdateNoteGroups));
        }

        public bool HasUpdateNoteGroups => UpdateNoteGroups.Count > 0;

        /// <summary>
        /// TrimStart removes every leading v or V, so "vV1.2" becomes "1.2".
        /// </summary>
        public string UpdateNewVersionPlain =>
            UpdateNewVersion.TrimStart('v', 'V');

        public string UpdateHeadline => T.UpdHeadline;

        public string UpdateSubline
        {
            get
            {
                // An empty version yields an empty subline; with no usable publish time (null or
                // not positive) it falls back to a fixed prefix plus the version instead of the
                // formatted date.
                var version = UpdateNewVersionPlain;
                // No version means no offer, so the subline stays empty rather than showing a bare
                // "ALVAVAN".
                if (version.Length == 0) return "";
                var date = LocalizedDate.FormatDate(_updatePublishedAtMs, _lang);
                if (_updatePublishedAtMs is not > 0) return "ALVAVAN " + version;
                return string.Format(T.UpdSublineFmt, version, date);
            }
        }


        public string UpdatePackageBadge
        {
            get => _updatePackageBadge;
            private set => Set(ref _updatePackageBadge, value);
        }

        public string UpdatePackageSizeText
        {
            get => _updatePackageSizeText;
            private set => Set(ref _updatePackageSizeText, value);
        }

        public bool UpdateHasSha
        {
            get => _updateHasSha;
            private set => Set(ref _updateHasSha, value);
        }

        public string UpdateDownloadFilename
        {
            get => _updateDownloadFilename;
            private set => Set(ref _updateDownloadFilename, value);
        }

        public string UpdatePercentText
        {
            get => _updatePercentText;
            private set => Set(ref _updatePercentText, value);
        }

        public string UpdateSpeedText
        {
            get => _updateSpeedText;
            private set => Set(ref _updateSpeedText, value);
        }

        public string UpdateEtaText
        {
            get => _updateEtaText;
            private set => Set(ref _updateEtaText, value);
        }


        void ApplyUpdateOfferPresentation(UpdateManifest manifest)
        {
            // Cleared first so a manifest with an unparseable date can't keep the previous offer's
            // date; AssumeUniversal treats a timestamp without an offset as UTC.
            _updatePublishedAtMs = null;
            if (DateTimeOffset.TryParse(
                    manifest.PublishedAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var published))
            {
                _updatePublishedAtMs = published.ToUnixTimeMilliseconds();
            }
            // A blank package type gives an empty badge; otherwise it is trimmed and upper-cased.
            UpdatePackageBadge = string.IsNullOrWhiteSpace(manifest.PackageType)
                ? ""
                : manifest.PackageType.Trim().ToUpperInvariant();
            UpdatePackageSizeText = manifest.PackageSize > 0
                ? Formatting.Bytes(manifest.PackageSize)
                : "";
            // Counts as present when the string has 64 characters, the hex length of a SHA-256
            // digest; the characters themselves aren't inspected.
            UpdateHasSha = manifest.Sha256.Length == 64;
            UpdateDownloadFilename = "";
            // The file name comes from the URL path, so any query string is excluded; a relative
            // or malformed URL leaves it empty.
            if (Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var uri))
                UpdateDownloadFilename = Path.GetFileName(uri.AbsolutePath);
            // Zero ticks means "no sample yet", so resetting here makes the next progress call
            // take a fresh baseline instead of measuring against a previous download.
            _updateSpeedSampleBytes = 0;
            _updateSpeedSampleTicks = 0;
            _updateSpeedBps = 0;
            UpdatePercentText = "";
            UpdateSpeedText = "";
            UpdateEtaText = "";
            // Regrouping reads UpdateNotes, so the groups reflect whatever notes were filled
            // before this call.
            RebuildUpdateNoteGroups();
            RefreshUpdateOfferTexts();
        }

        void RefreshUpdateOfferTexts()
        {
            Raise(nameof(UpdateHeadline));
            Raise(nameof(UpdateSubline));
            Raise(nameof(UpdateNewVersionPlain));
        }

        /// <summary>
        /// The first call only stores a baseline. Later calls recompute speed once at least 500 ms
        /// have passed, which keeps the divisor at 0.5 s or more. Example: a previous 1,000,000 B/s
        /// and a new raw 2,000,000 B/s smooth to 1,400,000; with 7,000,000 bytes left the ETA is 5
        /// s; 512 of 2048 bytes shows 25%.
        /// </summary>
        void UpdateDownloadRate(long downloaded, long total)
        {
            var now = Environment.TickCount64;
            // TickCount64 counts milliseconds since boot, so zero works as the "unsampled" marker.
            if (_updateSpeedSampleTicks == 0)
            {
                _updateSpeedSampleTicks = now;
                _updateSpeedSampleBytes = downloaded;
            }
            else if (now - _updateSpeedSampleTicks >= 500)
            {
                var seconds = (now - _updateSpeedSampleTicks) / 1000d;
                var rate = (downloaded - _updateSpeedSampleBytes) / seconds;
                // Smoothed so the speed and ETA don't jump every sample.
                _updateSpeedBps = _updateSpeedBps <= 0
                    ? rate
                    : _updateSpeedBps * 0.6 + rate * 0.4;
                _updateSpeedSampleTicks = now;
                _updateSpeedSampleBytes = downloaded;
            }
            // An unknown total (zero or less) hides the percentage rather than dividing by it.
            UpdatePercentText = total > 0
                ? UiCulture.Digits(((int)Math.Round(100d * downloaded / total))
                    .ToString(CultureInfo.InvariantCulture)) + "%"
                : "";
            UpdateSpeedText = _updateSpeedBps > 0
                ? Formatting.Bytes((long)_updateSpeedBps) + "/s"
                : "";
            // The ETA needs a positive speed and bytes remaining; rounding up keeps it at one
            // second or more until the download is complete.
            UpdateEtaText = _updateSpeedBps > 0 && total > downloaded
                ? string.Format(T.UpdEtaFmt, UiCulture.Digits(
                    ((long)Math.Ceiling((total - downloaded) / _updateSpeedBps))
                        .ToString(CultureInfo.InvariantCulture)))
                : "";
        }

        /// <summary>
        /// The pause hint shows whenever ActiveCount is positive.
        /// </summary>
        public bool UpdateShowPauseHint => ActiveCount > 0;

        #endregion

        public string WebsiteUrl => "https://downloads.example/";

        /// <summary>
        /// Created once and cached; only https URLs are handed to the shell, and launch errors are
        /// ignored.
        /// </summary>
        public RelayCommand OpenWebsiteCommand =>
            _openWebsiteCommand ??= new RelayCommand(_ =>
            {
                var url = WebsiteUrl;
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch
                {
                }
            }, null);

        public string TelegramChannelUrl => "https://t.me/example_channel";

        /// <summary>
        /// The open is logged before launching, so it is recorded even if the launch fails.
        /// </summary>
        public RelayCommand OpenTelegramCommand =>
            _openTelegramCommand ??= new RelayCommand(_ =>
            {
                var url = TelegramChannelUrl;
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                _uiLog.Log("about_telegram_opened");
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch
                {
                }
            }, null);

        public RelayCommand OpenHelpTopicsCommand =>
            _openHelpTopicsCommand ??= new RelayCommand(_ =>
            {
                // The help page is chosen by the UI language code and passes the same https check.
                var url = BrowserStoreLinks.HelpInstallFor(UiCulture.Code(_lang));
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
                _uiLog.Log("help_topics_opened");
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch
                {
                }
            }, null);

        /// <summary>
        /// Unlike the other links, an empty URL is rejected, and a failed launch sets the update
        /// error status instead of being ignored.
        /// </summary>
        public RelayCommand OpenUpdatePageCommand =>
            _openUpdatePageCommand ??= new RelayCommand(_ =>
            {
                var url = UpdateDownloadUrl;
                if (string.IsNullOrEmpty(url)
                    || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return;
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch
                {
                    SetUpdateStatus(t => t.UpdError);
                }
            }, null);

        /// <summary>
        /// Dependent computed properties are raised only when Set reports a real change, so
        /// assigning the same category does nothing.
        /// </summary>
        public string SaveCategory
        {
            get => _saveCategory;
            set
            {
                if (Set(ref _saveCategory, value))
                {
                    Raise(nameof(SaveCategoryTypesText));
                    Raise(nameof(IsSaveTypesEditable));
                    Raise(nameof(IsSaveCatGeneral));
                    Raise(nameof(IsSaveCatCompressed));
                    Raise(nameof(IsSaveCatDocuments));
                    Raise(nameof(IsSaveCatMusic));
                    Raise(nameof(IsSaveCatPrograms));
                    Raise(nameof(IsSaveCatVideo));
                    Raise(nameof(IsSaveCatPictures));
                    Raise(nameof(IsSaveFolderEditable));
                    Raise(nameof(SaveCategoryFolderText));
                    Raise(nameof(SaveCategoryFolderIsCustom));
                }
            }
        }

        public bool IsSaveCatGeneral => SaveCategory == "general";
        public bool IsSaveCatCompressed => SaveCategory == "compressed";
        public bool IsSaveCatDocuments => SaveCategory == "documents";
        public bool IsSaveCatMusic => SaveCategory == "music";
        public bool IsSaveCatPrograms => SaveCategory == "programs";
        public bool IsSaveCatVideo => SaveCategory == "video";
        public bool IsSaveCatPictures => SaveCategory == "pictures";

        /// <summary>
        /// Compressed, documents, music and video are always editable; programs and pictures only
        /// once category folders are supported; general never.
        /// </summary>
        public bool IsSaveTypesEditable =>
            SaveCategory is "compressed" or "documents" or "music" or "video"
            || (CategoryFoldersSupported && SaveCategory is "programs" or "pictures");

        /// <summary>
        /// In this code the setter runs only from LoadSettingsCategoriesAsync after a successful
        /// list, which sets it to true and re-raises every property that depends on support.
        /// </summary>
        public bool CategoryFoldersSupported
        {
            get => _categoryFoldersSupported;
            private set
            {
                if (Set(ref _categoryFoldersSupported, value))
                {
                    Raise(nameof(IsSaveFolderEditable));
                    Raise(nameof(IsSaveTypesEditable));
                    Raise(nameof(SaveCategoryTypesText));
                    Raise(nameof(SaveCategoryFolderText));
                    Raise(nameof(SaveCategoryFolderIsCustom));
                }
            }
        }

        public bool EditCategoryFoldersOn
        {
            get => _editCategoryFoldersOn;
            set => Set(ref _editCategoryFoldersOn, value);
        }

        public string SmartCategoriesNote =>
            Settings.SmartCategoriesAvailable ? T.SvSmartOn : T.SvSmartOff;


        /// <summary>
        /// Shows the loaded folder with its extended-path prefix stripped; a category that isn't
        /// loaded, general included, falls back to the default save directory.
        /// </summary>
        public string SaveCategoryFolderText =>
            _settingsCategories.TryGetValue(SaveCategory, out var info)
                ? SettingsSnapshotViewModel.StripExtendedPrefix(info.Folder)
                : Settings.DefaultSaveDir;

        public bool SaveCategoryFolderIsCustom =>
            _settingsCategories.TryGetValue(SaveCategory, out var info)
                && info.FolderIsCustom;

        public bool IsSaveFolderEditable =>
            CategoryFoldersSupported && SaveCategory != "general";

        public RelayCommand BrowseCategoryFolderCommand =>
            _browseCategoryFolderCommand ??= RelayCommand.FromAsync(
                BrowseCategoryFolderAsync, null);

        /// <summary>
        /// Reset sends a null path for the current category through the same guarded path as
        /// browsing.
        /// </summary>
        public RelayCommand ResetCategoryFolderCommand =>
            _resetCategoryFolderCommand ??= RelayCommand.FromAsync(
                () => SetCategoryFolderAsync(SaveCategory, null), null);

        async Task BrowseCategoryFolderAsync()
        {
            // A missing picker, a non-editable category or a cancelled or blank pick ends here
            // without calling the client.
            if (_folderPicker == null || !IsSaveFolderEditable) return;
            var path = await _folderPicker.PickFolderAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(path)) return;
            await SetCategoryFolderAsync(SaveCategory, path).ConfigureAwait(false);
        }

        /// <summary>
        /// Demo mode reports an action note instead of calling the client. The reply is stored only
        /// when it is a JSON object with a "key" property, and UI state is updated through
        /// _dispatch because continuations may run off the UI thread.
        /// </summary>
        async Task SetCategoryFolderAsync(string key, string? path)
        {
            if (IsDemoMode)
            {
                SetActionError(t => t.DemoActionNote);
                return;
            }
            // A category whose folder can't be edited is left alone, as the browse command does.
            if (!IsSaveFolderEditable) return;
            await GuardAsync(async () =>
            {
                var result = await _client.SetCategoryFolderAsync(key, path)
                    .ConfigureAwait(false);
                var info = result.ValueKind == JsonValueKind.Object
                        && result.TryGetProperty("key", out _)
                    ? JsonSerializer.Deserialize<CategoryInfoDto>(result, Models.Json.Options)
                    : null;
                _dispatch.Invoke(() =>
                {
                    if (info != null) _settingsCategories[info.Key] = info;
                    Raise(nameof(SaveCategoryFolderText));
                    Raise(nameof(SaveCategoryFolderIsCustom));
                });
                _uiLog.Log("category_folder_changed", key);
            }).ConfigureAwait(false);
        }

        async Task LoadSettingsCategoriesAsync()
        {
            // A failed or unavailable daemon call leaves list null and returns, keeping whatever
            // category state was already loaded.
            if (IsDemoMode) return;
            _dispatch.Invoke(() => IsResetLearningConfirming = false);
            LoadLearningAsync();
            ListCategoriesDto? list = null;
            try
            {
                list = await _client.ListCategoriesAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is DaemonUnavailableException
                || ex is DaemonErrorException)
            {
            }
            if (list == null) return;
            _dispatch.Invoke(() =>
            {
                // A reply that arrives after the settings modal closed is dropped, so stale data
                // never replaces state.
                if (ActiveModal != "settings") return;
                _settingsCategories.Clear();
                foreach (var category in list.Categories)
                {
                    _settingsCategories[category.Key] = category;
                    // Type edits are seeded as upper-cased, space-joined extensions, e.g.
                    // ["zip","rar"] becomes "ZIP RAR"; these strings are the baseline the save
                    // step compares against.
                    _catTypeEdits[category.Key] = string.Join(' ',
                        category.Extensions.Select(e => e.ToUpperInvariant()));
                }
                // The loaded mode is remembered so saving sends a mode change only when the toggle
                // differs from it.
                _loadedCategoryFoldersOn = list.Mode == "on";
                EditCategoryFoldersOn = _loadedCategoryFoldersOn;
                Settings.CategoryFoldersMode = list.Mode;
                CategoryFoldersSupported = true;
                Raise(nameof(SmartCategoriesNote));
                // Pushes the four editable type lists to Formatting; a missing key passes null.
                Formatting.SetCategoryOverrides(
                    _catTypeEdits.GetValueOrDefault("compressed"),
                    _catTypeEdits.GetValueOrDefault("documents"),
                    _catTypeEdits.GetValueOrDefault("music"),
                    _catTypeEdits.GetValueOrDefault("video"));
                Raise(nameof(SaveCategoryTypesText));
            });
        }

        /// <summary>
        /// Only categories that have both loaded info and an edit entry are considered, iterating a
        /// snapshot. An edit is split on spaces, commas and semicolons, leading dots are dropped
        /// and it is upper-cased, so ".zip, rar;7z" becomes "ZIP RAR 7Z" and is sent only if it
        /// differs from the loaded list ignoring case.
        /// </summary>
        async Task SaveSettingsCategoriesAsync()
        {
            if (!CategoryFoldersSupported) return;
            foreach (var (key, info) in _settingsCategories.ToArray())
            {
                if (!_catTypeEdits.TryGetValue(key, out var edited)) continue;
                var current = string.Join(' ',
                    info.Extensions.Select(e => e.ToUpperInvariant()));
                var wanted = string.Join(' ',
                    edited.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.Trim().TrimStart('.').ToUpperInvariant()));
                if (!string.Equals(wanted, current, StringComparison.OrdinalIgnoreCase))
                {
                    await _client.SetCategoryExtensionsAsync(key, wanted).ConfigureAwait(false);
                    _uiLog.Log("category_extensions_changed", key);
                }
            }
            // The mode is sent only when the toggle differs from the loaded value, and the shared
            // settings copy is then updated on the UI thread.
            if (EditCategoryFoldersOn != _loadedCategoryFoldersOn)
            {
                var mode = EditCategoryFoldersOn ? "on" : "off";
                await _client.SetCategoryFoldersModeAsync(mode).ConfigureAwait(false);
                _dispatch.Invoke(() => Settings.CategoryFoldersMode = mode);
                _uiLog.Log("category_folders_mode_changed", mode);
            }
        }

        /// <summary>
        /// A null or non-string parameter selects "general".
        /// </summary>
        public RelayCommand SetSaveCategoryCommand =>
            _setSaveCategoryCommand ??= new RelayCommand(
                p => SaveCategory = p as string ?? "general", null);

        public string SaveCategoryTypesText
        {
            get
            {
                // General and unsupported programs show fixed text; other categories show the
                // user's edit or, failing that, the default list for that category.
                if (SaveCategory == "general") return T.SvGeneralTypes;
                if (SaveCategory == "programs" && !CategoryFoldersSupported)
                    return T.SvOtherTypes;
                return _catTypeEdits.TryGetValue(SaveCategory, out var types)
                    ? types
                    : Formatting.DefaultCategoryExtensions(SaveCategory);
            }
            set
            {
                // Writes to non-editable categories are ignored, and null is stored as an empty
                // string.
                if (!IsSaveTypesEditable) return;
                _catTypeEdits[SaveCategory] = value ?? "";
                Raise(nameof(SaveCategoryTypesText));
            }
        }

        public RelayCommand BrowseDefaultDirCommand =>
            _browseDefaultDirCommand ??= RelayCommand.FromAsync(
                BrowseDefaultDirAsync, null);

        async Task BrowseDefaultDirAsync()
        {
            if (_folderPicker == null) return;
            var path = await _folderPicker.PickFolderAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(path)) return;
            await GuardAsync(async () =>
            {
                var result = await _client.SetDefaultSaveDirAsync(path).ConfigureAwait(false);
                // The path the client reports back is preferred; a missing or JSON-null property
                // falls back to the picked path.
                var stored = result.TryGetProperty("default_save_dir", out var dir)
                    ? dir.GetString() ?? path
                    : path;
                _dispatch.Invoke(() => Settings.DefaultSaveDir = stored);
            }).ConfigureAwait(false);
        }

        public bool EditFolderFollowsLast
        {
            get => _editFolderFollowsLast;
            set => Set(ref _editFolderFollowsLast, value);
        }

        public bool EditAutoStartOnAdd
        {
            get => _editAutoStartOnAdd;
            set => Set(ref _editAutoStartOnAdd, value);
        }

        public bool EditResumeEnabled
        {
            get => _editResumeEnabled;
            set => Set(ref _editResumeEnabled, value);
        }

        public bool EditBrowserIntegration
        {
            get => _editBrowserIntegration;
            set => Set(ref _editBrowserIntegration, value);
        }

        public bool EditConfirmDelete
        {
            get => _editConfirmDelete;
            set => Set(ref _editConfirmDelete, value);
        }

        public bool EditDoubleClickOpens
        {
            get => _editDoubleClickOpens;
            set => Set(ref _editDoubleClickOpens, value);
        }

        public bool EditShowCompleteDialog
        {
            get => _editShowCompleteDialog;
            set => Set(ref _editShowCompleteDialog, value);
        }

        /// <summary>
        /// The registration is chosen by operating system when the view model is built and can be
        /// replaced through the setter.
        /// </summary>
        public IStartupRegistration? StartupRegistration { get; set; } = OperatingSystem.IsWindows()
            ? new WindowsStartupRegistration()
            : new LinuxStartupRegistration();

        public bool EditLaunchAtStartup
        {
            get => _editLaunchAtStartup;
            set => Set(ref _editLaunchAtStartup, value);
        }

        public bool EditClipboardMonitor
        {
            get => _editClipboardMonitor;
            set => Set(ref _editClipboardMonitor, value);
        }

        public bool ClipboardWatchEnabled => _uiSettings.ClipboardMonitorEnabled;

        /// <summary>
        /// A captured clipboard link is logged and then used to prefill the add-URL input.
        /// </summary>
        public void HandleClipboardLink(string url)
        {
            _uiLog.Log("clipboard_link_captured");
            PrefillAddUrl(url);
        }

        public RelayCommand AddBrowserInfoCommand =>
            _addBrowserInfoCommand ??= new RelayCommand(
                _ => _notifications.ShowInfo(T.BrAdd, T.BrAddInfo), null);

        public bool EditCapChrome
        {
            get => _editCapChrome;
            set => Set(ref _editCapChrome, value);
        }

        public bool EditCapEdge
        {
            get => _editCapEdge;
            set => Set(ref _editCapEdge, value);
        }

        public bool EditCapFirefox
        {
            get => _editCapFirefox;
            set => Set(ref _editCapFirefox, value);
        }

        public bool EditCapBrave
        {
            get => _editCapBrave;
            set => Set(ref _editCapBrave, value);
        }

        public IExtensionPresenceProbe? ExtensionProbe { get; set; }
    }
}
