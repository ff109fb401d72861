// Stands in for the real download engine (pdmd), which this repository does not hold.
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Alvavan.UI.Models;

namespace Alvavan.Pdmd;

/// <summary>A scheduler task: starts the queue or pauses what runs, at its time.</summary>
sealed class SchedulerTask
{
    public ulong Id;
    public string Name = "", Action = "";
    public long RunAt, CreatedAt;
    public long? LastRunAt, UpdatedAt;
    public bool Enabled = true;
    /// <summary>Weekdays it repeats on, bit 0 Monday ... bit 6 Sunday; 0 runs once.</summary>
    public int DaysMask;
    public int UtcOffsetMinutes;

    public SchedulerTaskDto ToDto() =>
        new(Id, Name, Action, RunAt, Enabled, DaysMask != 0, LastRunAt, CreatedAt, UpdatedAt) { DaysMask = DaysMask };
}

/// <summary>What a probe of a link found.</summary>
sealed record Probe(long? TotalSize, string? SuggestedFilename, string? ETag, string FinalUrl, string? ContentType,
    bool SupportsRange, long ProbeMs);

sealed partial class Engine
{
    private static readonly string[] CategoryKeys = ["compressed", "documents", "music", "pictures", "programs", "video"];

    private static readonly Dictionary<string, string[]> DefaultExtensions = new()
    {
        ["compressed"] = ["ZIP", "RAR", "7Z", "TAR", "GZ", "BZ2", "XZ", "TGZ", "ZST"],
        ["documents"] = ["PDF", "DOC", "DOCX", "XLS", "XLSX", "PPT", "PPTX", "ODT", "ODS", "ODP", "TXT", "RTF", "EPUB", "CSV"],
        ["music"] = ["MP3", "FLAC", "OGG", "WAV", "M4A", "AAC", "OPUS", "WMA"],
        ["pictures"] = ["JPG", "JPEG", "PNG", "GIF", "BMP", "WEBP", "SVG", "TIFF", "HEIC"],
        ["programs"] = ["EXE", "MSI", "DEB", "RPM", "APPIMAGE", "DMG", "PKG", "APK", "ISO"],
        ["video"] = ["MP4", "MKV", "AVI", "MOV", "WEBM", "FLV", "WMV", "M4V"],
    };

    /// <summary>The category each correction class files under.</summary>
    private static readonly Dictionary<string, string> ClassCategories = new()
    {
        ["series"] = "video", ["movie"] = "video", ["course"] = "video", ["clip"] = "video",
        ["music"] = "music", ["podcast"] = "music", ["book"] = "documents", ["document"] = "documents",
        ["software"] = "programs", ["image"] = "pictures", ["archive"] = "compressed",
    };

    private readonly Dictionary<string, string> _categoryFolders = [];
    private readonly Dictionary<string, string[]> _categoryExtensions = [];
    private readonly Dictionary<string, string> _siteRules = new(StringComparer.OrdinalIgnoreCase);
    private long _corrections;
    private readonly List<(string Id, string Path)> _userFolders = [];
    private ulong _nextFolderId = 1;
    private readonly Dictionary<ulong, SchedulerTask> _tasks = [];
    private ulong _nextTaskId = 1;

    // ── Categories ──

    private string[] ExtensionsOf(string key) =>
        _categoryExtensions.TryGetValue(key, out var custom) ? custom : DefaultExtensions[key];

    private string CategoryFolder(string key) =>
        _categoryFolders.TryGetValue(key, out var custom)
            ? custom
            : Path.Combine(_defaultSaveDir, char.ToUpperInvariant(key[0]) + key[1..]);

    private static string Known(string key) =>
        CategoryKeys.Contains(key) ? key : throw new EngineError("unknown_category");

    /// <summary>
    /// Files a link: the user's category, else a learned rule for its site, else the file's
    /// extension (reason "url_extension" when the link itself ends in it), else the served
    /// content type, else "general". The folder is the category's while category folders are on.
    /// </summary>
    private (string Category, string Folder, string Reason) Decide(string url, string? filename, string? category, string? contentType)
    {
        string chosen, reason;
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "";
        var ext = Path.GetExtension(filename ?? "").TrimStart('.').ToUpperInvariant();
        if (category is not null && (category == "general" || CategoryKeys.Contains(category)))
        {
            (chosen, reason) = (category, "user_choice");
        }
        else if (_siteRules.TryGetValue(host, out var rule))
        {
            (chosen, reason) = (rule, "user_rule");
        }
        else if (ext.Length > 0 && CategoryKeys.FirstOrDefault(k => ExtensionsOf(k).Contains(ext)) is { } byExt)
        {
            var inUrl = uri is not null && uri.AbsolutePath.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase);
            (chosen, reason) = (byExt, inUrl ? "url_extension" : "filename");
        }
        else if ((contentType ?? "").Split('/')[0] switch
                 {
                     "video" => "video", "audio" => "music", "image" => "pictures", _ => null,
                 } is { } byType)
        {
            (chosen, reason) = (byType, "content_type");
        }
        else
        {
            (chosen, reason) = ("general", "none");
        }
        var folder = chosen != "general" && _foldersMode == "on" ? CategoryFolder(chosen) : _defaultSaveDir;
        return (chosen, folder, reason);
    }

    private object Preview(JsonElement p)
    {
        lock (_gate)
        {
            var url = p.Str("url");
            var name = p.OptStr("filename") ?? (Uri.TryCreate(url, UriKind.Absolute, out var uri) ? NameFromUrl(uri) : null);
            var (category, folder, reason) = Decide(url, name, p.OptStr("category"), p.OptStr("content_type"));
            return new DestinationPreviewDto(category, folder, reason);
        }
    }

    private CategoryInfoDto CategoryInfo(string key) => new(key, CategoryFolder(key), _categoryFolders.ContainsKey(key),
        ExtensionsOf(key).ToList(), _categoryExtensions.ContainsKey(key));

    private object ListCategories()
    {
        lock (_gate)
        {
            return new ListCategoriesDto(CategoryKeys.Select(CategoryInfo).ToList(), _foldersMode, _defaultSaveDir);
        }
    }

    private object SetCategoryFolder(string key, string? path)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                _categoryFolders.Remove(Known(key));
            }
            else
            {
                _categoryFolders[Known(key)] = Path.GetFullPath(path);
            }
            return CategoryInfo(key);
        }
    }

    private object? SetCategoryExtensions(string key, string extensions)
    {
        var list = extensions.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.TrimStart('.').ToUpperInvariant()).Distinct().ToArray();
        lock (_gate)
        {
            if (list.Length == 0)
            {
                _categoryExtensions.Remove(Known(key));
            }
            else
            {
                _categoryExtensions[Known(key)] = list;
            }
        }
        return null;
    }

    private object? SetFoldersMode(string mode)
    {
        if (mode is not ("on" or "off" or "ask"))
        {
            throw new EngineError("invalid_mode");
        }
        return Set(() => _foldersMode = mode);
    }

    private object SetDefaultSaveDir(string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(full);
        lock (_gate)
        {
            _defaultSaveDir = full;
            return new { default_save_dir = full };
        }
    }

    // ── Learning ──

    /// <summary>Files the download under the class's category (moving a finished file into
    /// that category's folder while folders are on) and suggests a rule for its site when the
    /// site has none saying so.</summary>
    private object Correct(ulong id, string cls)
    {
        if (!ClassCategories.TryGetValue(cls, out var category))
        {
            throw new EngineError("unknown_class");
        }
        lock (_gate)
        {
            var d = Get(id);
            var moved = false;
            if (_foldersMode == "on" && d.Status == "completed" && File.Exists(d.FilePath)
                && CategoryFolder(category) is var folder && folder != d.SaveDir)
            {
                Directory.CreateDirectory(folder);
                var target = Path.Combine(folder, FreeNameIfTaken(folder, d.Filename));
                Relocate(() => File.Move(d.FilePath, target));
                (d.SaveDir, d.Filename, moved) = (folder, Path.GetFileName(target), true);
            }
            d.Category = category;
            d.CategoryReason = "user_choice";
            _corrections++;
            Emit("download_updated", new
            {
                download_id = id, filename = d.Filename, save_path = d.SaveDir, category, category_reason = d.CategoryReason,
            });
            var host = Uri.TryCreate(d.Url, UriKind.Absolute, out var uri) ? uri.Host : "";
            var suggest = host.Length > 0 && _siteRules.GetValueOrDefault(host) != category
                ? new SiteRuleDto(host, category)
                : null;
            return new CorrectCategoryResultDto(d.ToDto(), moved, suggest);
        }
    }

    private static string FreeNameIfTaken(string dir, string name) =>
        File.Exists(Path.Combine(dir, name)) ? FreeName(dir, name) : name;

    private object? AnswerSiteRule(string host, string category, bool accept)
    {
        Known(category);
        return Set(() =>
        {
            if (accept)
            {
                _siteRules[host] = category;
            }
        });
    }

    private LearningSummaryDto Learning()
    {
        lock (_gate)
        {
            return new LearningSummaryDto(
                _siteRules.OrderBy(r => r.Key).Select(r => new SiteRuleDto(r.Key, r.Value)).ToList(), _corrections);
        }
    }

    private object DeleteSiteRule(string host)
    {
        Set(() => _siteRules.Remove(host));
        return Learning();
    }

    private object ResetLearning()
    {
        Set(() =>
        {
            _siteRules.Clear();
            _corrections = 0;
        });
        return Learning();
    }

    // ── Folders ──

    /// <summary>Where files may be moved: the default folder, each category's folder, and the
    /// folders the user added (ids "user:N", the only removable ones).</summary>
    private List<(string Id, string Path)> AllowedFolderPaths() =>
    [
        ("default", _defaultSaveDir),
        .. CategoryKeys.Select(k => ("category:" + k, CategoryFolder(k))),
        .. _userFolders,
    ];

    private object AllowedFolders()
    {
        lock (_gate)
        {
            return AllowedFolderPaths().Select(f => new AllowedFolderDto(f.Id, f.Path)).ToList();
        }
    }

    private object? AddFolder(string path)
    {
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full))
        {
            throw new EngineError("folder_not_found");
        }
        lock (_gate)
        {
            if (_userFolders.Any(f => f.Path == full))
            {
                throw new EngineError("folder_already_allowed");
            }
            _userFolders.Add(("user:" + _nextFolderId++, full));
        }
        return null;
    }

    private object? RemoveFolder(string folderId)
    {
        lock (_gate)
        {
            if (_userFolders.RemoveAll(f => f.Id == folderId) == 0)
            {
                throw new EngineError("folder_not_removable");
            }
        }
        return null;
    }

    // ── Search and history ──

    /// <summary>Downloads whose name or link holds the query's words, best share of words first.</summary>
    private object Search(string query)
    {
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (_gate)
        {
            var hits = words.Length == 0 ? [] : _downloads.Values
                .Select(d => (d.Id, Score: (float)words.Count(w =>
                    d.Filename.Contains(w, StringComparison.OrdinalIgnoreCase) || d.Url.Contains(w, StringComparison.OrdinalIgnoreCase)) / words.Length))
                .Where(h => h.Score > 0)
                .OrderByDescending(h => h.Score).ThenByDescending(h => h.Id)
                .Select(h => new SearchHitDto(h.Id, h.Score, false))
                .ToList();
            return new SearchDownloadsDto(hits, false);
        }
    }

    /// <summary>Earlier downloads of the same link (or its redirect target), else of a file with
    /// the same ETag, or the same name and size; newest first.</summary>
    private object FindPrevious(JsonElement p)
    {
        var url = p.Str("url");
        var finalUrl = p.OptStr("final_url");
        var filename = p.OptStr("filename");
        var size = p.OptI64("total_size");
        var etag = p.OptStr("etag");
        lock (_gate)
        {
            var matches = new List<PreviousDownloadDto>();
            foreach (var d in _downloads.Values.OrderByDescending(d => d.Id))
            {
                var kind = d.Url == url || d.FinalUrl == url || (finalUrl is not null && (d.Url == finalUrl || d.FinalUrl == finalUrl))
                    ? "same_link"
                    : (etag is not null && d.ETag == etag) || (filename is not null && size is not null && d.Filename == filename && d.Total == size)
                        ? "same_file"
                        : null;
                if (kind is not null)
                {
                    matches.Add(new PreviousDownloadDto(d.Id, d.Filename, d.Status, kind, d.CompletedAt, d.Total,
                        d.Status == "completed" && File.Exists(d.FilePath)));
                }
            }
            return new FindPreviousDownloadsDto(matches);
        }
    }

    // ── Probes ──

    private async Task<object?> ProbeUrlAsync(string url)
    {
        var probe = await ProbeAsync(ValidUrl(url));
        return new
        {
            total_size = probe.TotalSize, suggested_filename = probe.SuggestedFilename, etag = probe.ETag,
            final_url = probe.FinalUrl, content_type = probe.ContentType, supports_range = probe.SupportsRange,
            probe_ms = probe.ProbeMs,
        };
    }

    /// <summary>Asks the server about a link with HEAD, or with a one-byte ranged GET when HEAD
    /// is refused; "probe_failed" when neither answers.</summary>
    private static async Task<Probe> ProbeAsync(Uri uri)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var watch = Stopwatch.StartNew();
        try
        {
            using var head = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, uri), timeout.Token);
            if (head.IsSuccessStatusCode)
            {
                return Read(head, head.Content.Headers.ContentLength, head.Headers.AcceptRanges.Contains("bytes"));
            }
            var get = new HttpRequestMessage(HttpMethod.Get, uri);
            get.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
            using var ranged = await Http.SendAsync(get, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!ranged.IsSuccessStatusCode)
            {
                throw new EngineError("probe_failed", $"HTTP {(int)ranged.StatusCode}");
            }
            return ranged.StatusCode == HttpStatusCode.PartialContent
                ? Read(ranged, ranged.Content.Headers.ContentRange?.Length, true)
                : Read(ranged, ranged.Content.Headers.ContentLength, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            throw new EngineError("probe_failed", ex.Message);
        }

        Probe Read(HttpResponseMessage response, long? size, bool ranges)
        {
            var final = response.RequestMessage?.RequestUri ?? uri;
            var served = response.Content.Headers.ContentDisposition?.FileNameStar
                         ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
            return new Probe(size, served is { Length: > 0 } ? SafeName(served) : NameFromUrl(final), response.Headers.ETag?.Tag,
                final.ToString(), response.Content.Headers.ContentType?.MediaType, ranges, watch.ElapsedMilliseconds);
        }
    }

    // ── Scheduler ──

    private object ListTasks()
    {
        lock (_gate)
        {
            return _tasks.Values.OrderBy(t => t.Id).Select(t => t.ToDto()).ToList();
        }
    }

    private object CreateTask(JsonElement p)
    {
        var action = p.Str("action");
        if (action is not ("start_queue" or "pause_active"))
        {
            throw new EngineError("invalid_action");
        }
        lock (_gate)
        {
            var task = new SchedulerTask
            {
                Id = _nextTaskId++, Name = p.Str("name"), Action = action, RunAt = p.I64("run_at"),
                DaysMask = (int)(p.OptI64("days_mask") ?? 0) & 0x7F, UtcOffsetMinutes = (int)(p.OptI64("utc_offset_minutes") ?? 0),
                CreatedAt = Now(),
            };
            // A repeating task's first run falls on one of its days.
            if (task.DaysMask != 0 && !OnItsDay(task, task.RunAt))
            {
                task.RunAt = NextRun(task, task.RunAt);
            }
            _tasks[task.Id] = task;
            return new { task_id = task.Id };
        }
    }

    private object? DeleteTask(ulong id)
    {
        lock (_gate)
        {
            if (!_tasks.Remove(id))
            {
                throw new EngineError("task_not_found");
            }
        }
        return null;
    }

    private object? EnableTask(ulong id, bool enabled)
    {
        lock (_gate)
        {
            var task = _tasks.GetValueOrDefault(id) ?? throw new EngineError("task_not_found");
            task.Enabled = enabled;
            task.UpdatedAt = Now();
            // Switched back on after its time went by: it runs at its next day rather than at once.
            if (enabled && task.DaysMask != 0 && task.RunAt <= Now())
            {
                task.RunAt = NextRun(task, Now());
            }
        }
        return null;
    }

    // The downloads the last pause task stopped: the next start task puts them back in the queue.
    private readonly HashSet<ulong> _pausedBySchedule = [];

    /// <summary>Runs the enabled tasks whose time has come; called with the gate held.</summary>
    private void RunDueTasks(long now)
    {
        foreach (var task in _tasks.Values.Where(t => t.Enabled && t.RunAt <= now))
        {
            if (task.Action == "start_queue")
            {
                _suspended = false;
                foreach (var d in _downloads.Values.Where(d => d.Status == "paused" && _pausedBySchedule.Contains(d.Id)))
                {
                    d.Status = "queued";
                }
                _pausedBySchedule.Clear();
                Pump();
            }
            else
            {
                foreach (var d in _downloads.Values.Where(d => d.Status == "downloading"))
                {
                    PauseLocked(d);
                    _pausedBySchedule.Add(d.Id);
                }
                _suspended = true;
            }
            task.LastRunAt = now;
            if (task.DaysMask == 0)
            {
                task.Enabled = false;
            }
            else
            {
                task.RunAt = NextRun(task, now);
            }
        }
    }

    private static bool OnItsDay(SchedulerTask task, long at)
    {
        var local = DateTimeOffset.FromUnixTimeMilliseconds(at).ToOffset(TimeSpan.FromMinutes(task.UtcOffsetMinutes));
        return (task.DaysMask & (1 << (((int)local.DayOfWeek + 6) % 7))) != 0;
    }

    /// <summary>The task's time of day on the first of its days that comes after <paramref name="after"/>.</summary>
    private static long NextRun(SchedulerTask task, long after)
    {
        var next = task.RunAt;
        while (next <= after || !OnItsDay(task, next))
        {
            next += 86_400_000;
        }
        return next;
    }
}
