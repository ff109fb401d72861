using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Alvavan.UI.Services;

namespace Alvavan.UI.ViewModels;

public sealed record PlaylistQualityChoice(string Display, string Selector, string Label)
{
    public override string ToString() => Display;
}

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>Opens a row's file: resolves its path and launches it locally when
    /// the launcher can, otherwise (or when the local launch fails) asks the
    /// daemon to open it. A resolve error marks the row's file as missing.</summary>
    private async Task OpenRowFileAsync(DownloadItemViewModel row)
    {
        // Without launcher support the path is never resolved and the daemon opens the file.
        if (_fileLauncher.CanLaunch)
        {
            var clock = Stopwatch.StartNew();
            JsonElement resolved;
            try
            {
                resolved = await _client.ResolveDownloadFileAsync(row.Id).ConfigureAwait(false);
            }
            catch (DaemonErrorException)
            {
                // The row is flagged missing on the UI thread, then the error propagates and the
                // daemon fallback is skipped.
                _dispatch(() => row.FileMissing = true);
                throw;
            }
            // Taken before launching, so launch_ms is the remaining elapsed time.
            var resolveMs = clock.ElapsedMilliseconds;
            if (resolved.TryGetProperty("path", out var p))
            {
                var path = p.GetString();
                if (!string.IsNullOrEmpty(path))
                {
                    var launched = _fileLauncher.TryOpen(path);
                    _uiLog.Log("open_file_timing",
                        $"resolve_ms={resolveMs} launch_ms={clock.ElapsedMilliseconds - resolveMs} " + $"launched={launched}");
                    // A missing or empty path, or a failed launch, falls through to the daemon
                    // open.
                    if (launched) return;
                }
            }
        }
        await _client.OpenDownloadFileAsync(row.Id).ConfigureAwait(false);
    }

    private void AcknowledgeRowAiBadge(DownloadItemViewModel row) => _store.AcknowledgeAiBadge(row);

    /// <summary>Switches category folders on at the daemon, then mirrors the
    /// mode into the local settings.</summary>
    private async Task EnableCategoryFoldersAsync()
    {
        await _client.SetCategoryFoldersModeAsync("on").ConfigureAwait(false);
        // Runs only after the daemon accepted the mode; a daemon error leaves the setting
        // untouched.
        _dispatch(() => Settings.CategoryFoldersMode = "on");
        _uiLog.Log("category_folders_mode_changed", "on");
    }

    private void CloseCategoryFoldersPrompt(bool openSettings)
    {
        ActiveModal = null;
        if (openSettings)
        {
            OpenSettingsCommand.Execute(null);
            SettingsCategory = "download";
        }
    }

    /// <summary>
    /// Formatting waits until a string table is supplied.
    /// </summary>
    private static Func<UiStrings, string> UpdateAvailableText(UpdateManifest manifest) =>
        t => string.Format(t.UpdAvailableFmt, manifest.Version);
}
