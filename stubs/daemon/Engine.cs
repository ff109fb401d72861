// Stands in for the real download engine (pdmd), which this repository does not hold.
using System.Text.Json;
using System.Threading.Channels;
using Alvavan.UI.Models;

namespace Alvavan.Pdmd;

/// <summary>
/// The engine's state, held in memory, and the requests it answers. Every change goes through
/// <see cref="_gate"/> and emits its event while holding it, so subscribers see events in the
/// order the changes happened. The partial files hold the downloads and their transfers
/// (Engine.Downloads.cs), the finished files (Engine.Files.cs), and categories, folders,
/// learning, probes and the scheduler (Engine.Library.cs).
/// </summary>
sealed partial class Engine
{
    private readonly object _gate = new();
    private readonly List<Channel<string>> _subscribers = [];
    private ulong _nextEventId;

    // Settings.
    private string _defaultSaveDir;
    private uint _maxConcurrent = 3;
    private bool _suspended;
    private ulong _globalLimit;
    private bool _defaultAutoRetry = true;
    private long _defaultMaxRetries = 3;
    private uint _maxConnections;
    private string _captureFileTypes = "";
    private string _captureSiteExclusions = "";
    private string _captureBrowsers = "";
    // The proxy starts as the system one, which on Linux is the environment's.
    private string _proxyMode = "system";
    private string _proxyUrl = Environment.GetEnvironmentVariable("https_proxy") ?? Environment.GetEnvironmentVariable("http_proxy") ?? "";
    private string _proxyUser = "";
    private string? _proxyPassword;
    private string[] _proxyBypass = (Environment.GetEnvironmentVariable("no_proxy") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private bool _domesticRouting;
    private string _foldersMode = "ask";
    private string _suggestionsMode = "off";
    // When the browser extension's native host last reached the engine (a capture it relayed).
    private long? _hostSeenMs;

    private QueueStatusDto? _lastQueueStatus;
    private QueueControlStatusDto? _lastQueueControl;

    public Engine(string defaultSaveDir)
    {
        _defaultSaveDir = defaultSaveDir;
        _ = Task.Run(TickLoopAsync);
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public Task<object?> HandleAsync(string method, JsonElement p) => method switch
    {
        "app.snapshot" => Sync(Snapshot),
        "downloads.search" => Sync(() => Search(p.Str("query"))),
        "batch_links.take" => Sync(TakeBatch),
        "capture.add_url" => Sync(() => AddUrl(p)),
        "capture.browser" => Sync(() => { _hostSeenMs = Now(); return BrowserCapture(p); }),
        "capture.batch_links" => Sync(() => { _hostSeenMs = Now(); return BatchLinks(p); }),
        "native_host.status" => Sync(() => new { host_connected = Now() - _hostSeenMs < 60_000, last_seen_ms = _hostSeenMs }),
        "capture.confirm" => Sync(() => Confirm(p)),
        "capture.cancel" => Sync(() => CancelCapture(p.U64("capture_id"))),
        "downloads.add_batch" => Sync(() => AddBatch(p)),
        "download.pause" => Sync(() => Pause(p.U64("download_id"))),
        "download.resume_now" => Sync(() => Start(p.U64("download_id"), now: true)),
        "download.start_now" => Sync(() => Start(p.U64("download_id"), now: true)),
        "download.start" => Sync(() => Start(p.U64("download_id"), now: false)),
        "download.retry_now" => Sync(() => RetryNow(p.U64("download_id"))),
        "download.redownload" => Sync(() => Redownload(p.U64("download_id"))),
        "download.cancel" => CancelAsync(p.U64("download_id"), p.Bool("delete_partial")),
        "download.remove" => RemoveAsync(p.U64("download_id"), p.Bool("delete_file"), p.OptStr("mode") ?? "none"),
        "download.set_priority" => Sync(() => SetPriority(p.U64("download_id"), p.I64("priority"))),
        "download.set_speed_limit" => Sync(() => SetDownloadLimit(p.U64("download_id"), p.U64("bytes_per_second"))),
        "download.get_speed_limit" => Sync(() => new { bytes_per_second = Get(p.U64("download_id")).SpeedLimit }),
        "download.get_retry_policy" => Sync(() => RetryPolicy(p.U64("download_id"))),
        "download.set_retry_policy" => Sync(() => SetRetryPolicy(p.U64("download_id"), p.Bool("auto_retry_enabled"), p.OptI64("max_retries"))),
        "download.list_segments" => Sync(() => Segments(p.U64("download_id"))),
        "download.renew_url" => RenewUrlAsync(p.U64("download_id"), p.Str("url"), p.Bool("download_as_new")),
        "download.get_archive_password" => Sync(() => ArchivePassword(p.U64("download_id"))),
        "site.set_archive_password" => Sync(() => SetSitePassword(p.Str("host"), p.OptStr("password") ?? "")),
        "queue.pause_all" => Sync(PauseAll),
        "queue.resume_all" => Sync(ResumeAll),
        "queue.suspend" => Sync(() => SetSuspended(true)),
        "queue.resume" => Sync(() => SetSuspended(false)),
        "settings.set_queue_suspended" => Sync(() => SetSuspended(p.Bool("queue_suspended"))),
        "settings.set_max_concurrent" => Sync(() => SetMaxConcurrent((uint)p.U64("max_concurrent_downloads"))),
        "settings.set_max_connections" => Sync(() => Set(() => _maxConnections = (uint)p.U64("max_connections_per_download"))),
        "settings.set_retry_defaults" => Sync(() => Set(() =>
        {
            _defaultAutoRetry = p.Bool("default_auto_retry_enabled");
            _defaultMaxRetries = Math.Max(0, p.I64("default_max_retries"));
        })),
        "settings.set_speed_limit" => Sync(() => SetGlobalLimit(p.U64("bytes_per_second"))),
        "settings.set_capture_rules" => Sync(() => Set(() =>
        {
            _captureFileTypes = p.OptStr("capture_file_types") ?? _captureFileTypes;
            _captureSiteExclusions = p.OptStr("capture_site_exclusions") ?? _captureSiteExclusions;
            _captureBrowsers = p.OptStr("capture_browsers") ?? _captureBrowsers;
        })),
        "settings.get_proxy" => Sync(() => new
        {
            mode = _proxyMode,
            url = _proxyUrl,
            username = _proxyUser,
            has_password = !string.IsNullOrEmpty(_proxyPassword),
            bypass = _proxyBypass,
        }),
        // A null password keeps the stored one.
        "settings.set_proxy" => Sync(() => Set(() =>
        {
            _proxyMode = p.Str("mode");
            _proxyUrl = p.OptStr("url") ?? "";
            _proxyUser = p.OptStr("username") ?? "";
            _proxyPassword = p.OptStr("password") ?? _proxyPassword;
            _proxyBypass = p.TryGetProperty("bypass", out var b) && b.ValueKind == JsonValueKind.Array
                ? b.EnumerateArray().Select(e => e.GetString() ?? "").ToArray() : [];
        })),
        "settings.get_domestic_routing" => Sync(() => new { enabled = _domesticRouting, domain_count = 0, ipv4_prefixes = 0, ipv6_prefixes = 0, dataset_date = (string?)null }),
        "settings.set_domestic_routing" => Sync(() => Set(() => _domesticRouting = p.Bool("enabled"))),
        "settings.set_default_save_dir" => Sync(() => SetDefaultSaveDir(p.Str("path"))),
        "url.probe" => ProbeUrlAsync(p.Str("url")),
        "media.probe" => MediaTool.ProbeMediaAsync(p.Str("url")),
        "playlist.probe" => MediaTool.ProbePlaylistAsync(p.Str("url")),
        "playlist.add" => Sync(() => AddPlaylist(p)),
        "destination.preview" => Sync(() => Preview(p)),
        "downloads.find_previous" => Sync(() => FindPrevious(p)),
        "file.open" => Sync(() => OpenFile(p.U64("download_id"), reveal: false)),
        "file.reveal" => Sync(() => OpenFile(p.U64("download_id"), reveal: true)),
        "file.resolve" => Sync(() => new { path = ExistingFile(p.U64("download_id")) }),
        "file.scan" => ScanAsync(p.U64("download_id")),
        "file.check" => Sync(() => CheckFiles(p)),
        "file.hash" => HashAsync(p.U64("download_id"), p.Str("algorithm")),
        "file.rename" => Sync(() => Rename(p.U64("download_id"), p.Str("new_name"))),
        "file.move" => Sync(() => Move(p.U64("download_id"), p.Str("folder_id"))),
        "folders.list" => Sync(AllowedFolders),
        "folders.add" => Sync(() => AddFolder(p.Str("path"))),
        "folders.remove" => Sync(() => RemoveFolder(p.Str("folder_id"))),
        "categories.list" => Sync(ListCategories),
        "categories.set_folder" => Sync(() => SetCategoryFolder(p.Str("key"), p.OptStr("path"))),
        "categories.set_extensions" => Sync(() => SetCategoryExtensions(p.Str("key"), p.OptStr("extensions") ?? "")),
        "categories.set_folders_mode" => Sync(() => SetFoldersMode(p.Str("mode"))),
        "categories.set_suggestions_mode" => Sync(() => Set(() => _suggestionsMode = p.Str("mode"))),
        "categories.correct" => Sync(() => Correct(p.U64("download_id"), p.Str("class"))),
        "categories.answer_site_rule" => Sync(() => AnswerSiteRule(p.Str("host"), p.Str("category"), p.Bool("accept"))),
        "learning.get" => Sync(Learning),
        "learning.delete_rule" => Sync(() => DeleteSiteRule(p.Str("host"))),
        "learning.reset" => Sync(ResetLearning),
        "scheduler.list" => Sync(ListTasks),
        "scheduler.create" => Sync(() => CreateTask(p)),
        "scheduler.delete" => Sync(() => DeleteTask(p.U64("task_id"))),
        "scheduler.enable" => Sync(() => EnableTask(p.U64("task_id"), p.Bool("enabled"))),
        _ => throw new EngineError("unknown_method"),
    };

    private static Task<object?> Sync(Func<object?> answer) => Task.FromResult(answer());

    /// <summary>Applies a settings change under the gate; the answer is empty.</summary>
    private object? Set(Action change)
    {
        lock (_gate)
        {
            change();
        }
        return null;
    }

    private AppSnapshotDto Snapshot()
    {
        lock (_gate)
        {
            return new AppSnapshotDto(
                _downloads.Values.OrderByDescending(d => d.Id).Select(d => d.ToDto()).ToList(),
                QueueStatus(), QueueControl(),
                new SpeedLimitDto(_globalLimit, _globalLimit == 0),
                _tasks.Values.OrderBy(t => t.Id).Select(t => t.ToDto()).ToList(),
                ActiveCapture()!,
                new AppSettingsDto(_defaultSaveDir, _maxConcurrent, _suspended, _globalLimit, _defaultAutoRetry,
                    _defaultMaxRetries, _maxConnections, _captureFileTypes, _captureSiteExclusions, _captureBrowsers, _domesticRouting,
                    _foldersMode, true));
        }
    }

    // ── Events ──

    /// <summary>Sends an event to every subscriber; called with the gate held.</summary>
    private void Emit(string type, object payload)
    {
        var envelope = new EventEnvelopeDto(1, (++_nextEventId).ToString(System.Globalization.CultureInfo.InvariantCulture),
            type, Now(), JsonSerializer.SerializeToElement(payload, Json.Options));
        var line = JsonSerializer.Serialize(envelope, Json.Options);
        foreach (var subscriber in _subscribers)
        {
            subscriber.Writer.TryWrite(line);
        }
    }

    /// <summary>Turns a connection into an event stream until the client closes it.</summary>
    public async Task StreamEventsAsync(StreamWriter writer, StreamReader reader, string okReply)
    {
        var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        lock (_gate)
        {
            _subscribers.Add(channel);
        }
        // The client sends nothing more; the end of its side ends the stream.
        _ = Task.Run(async () =>
        {
            try { while (await reader.ReadLineAsync() is not null) { } }
            catch (IOException) { }
            channel.Writer.TryComplete();
        });
        try
        {
            await writer.WriteLineAsync(okReply);
            await foreach (var line in channel.Reader.ReadAllAsync())
            {
                await writer.WriteLineAsync(line);
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            lock (_gate)
            {
                _subscribers.Remove(channel);
            }
        }
    }

    // ── Queue ──

    private QueueStatusDto QueueStatus()
    {
        var active = (uint)_downloads.Values.Count(d => d.Status == "downloading");
        var queued = (uint)_downloads.Values.Count(d => d.Status == "queued");
        return new QueueStatusDto(_maxConcurrent, active, queued, _maxConcurrent > active ? _maxConcurrent - active : 0);
    }

    private QueueControlStatusDto QueueControl() => new(_suspended,
        (uint)_downloads.Values.Count(d => d.Status == "downloading"),
        (uint)_downloads.Values.Count(d => d.Status == "queued"),
        (uint)_downloads.Values.Count(d => d.Status == "paused"));

    /// <summary>Starts queued downloads, highest priority first, while the queue is running and
    /// has free slots; then reports the queue when it changed. Called with the gate held.</summary>
    private void Pump()
    {
        if (!_suspended)
        {
            var active = _downloads.Values.Count(d => d.Status == "downloading");
            var limit = Math.Max(1u, _maxConcurrent);
            foreach (var d in _downloads.Values.Where(d => d.Status == "queued")
                         .OrderByDescending(d => d.Priority).ThenBy(d => d.Id).ToList())
            {
                if (active >= limit)
                {
                    break;
                }
                StartTransfer(d);
                active++;
            }
        }
        var status = QueueStatus();
        if (status != _lastQueueStatus)
        {
            _lastQueueStatus = status;
            Emit("queue_status_changed", status);
        }
        var control = QueueControl();
        if (control != _lastQueueControl)
        {
            _lastQueueControl = control;
            Emit("queue_control_changed", control);
        }
    }

    private object? SetSuspended(bool suspended)
    {
        lock (_gate)
        {
            _suspended = suspended;
            Pump();
        }
        return null;
    }

    private object? SetMaxConcurrent(uint max)
    {
        lock (_gate)
        {
            _maxConcurrent = max;
            Pump();
        }
        return null;
    }

    private object? SetGlobalLimit(ulong bytesPerSecond)
    {
        lock (_gate)
        {
            _globalLimit = bytesPerSecond;
            Emit("speed_limit_changed", new SpeedLimitDto(bytesPerSecond, bytesPerSecond == 0));
        }
        return null;
    }

    private object? PauseAll()
    {
        lock (_gate)
        {
            foreach (var d in _downloads.Values.Where(d => d.Status is "downloading" or "queued"))
            {
                PauseLocked(d);
            }
            Pump();
        }
        return null;
    }

    private object? ResumeAll()
    {
        lock (_gate)
        {
            foreach (var d in _downloads.Values.Where(d => d.Status == "paused"))
            {
                d.Status = "queued";
            }
            Pump();
        }
        return null;
    }

    /// <summary>Twice a second: retries whose time has come go back to the queue, scheduler
    /// tasks whose time has come run, and the queue fills its free slots.</summary>
    private async Task TickLoopAsync()
    {
        while (true)
        {
            await Task.Delay(500);
            lock (_gate)
            {
                var now = Now();
                foreach (var d in _downloads.Values.Where(d => d.Status == "failed" && d.NextRetryAt <= now))
                {
                    d.NextRetryAt = null;
                    d.Status = "queued";
                    Emit("download_retry_started", new { download_id = d.Id });
                }
                RunDueTasks(now);
                Pump();
            }
        }
    }
}

/// <summary>Reads request payload fields; a missing required field is "invalid_request".</summary>
static class Payload
{
    public static string Str(this JsonElement p, string name) =>
        p.OptStr(name) ?? throw new EngineError("invalid_request", $"missing {name}");

    public static string? OptStr(this JsonElement p, string name) =>
        p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static ulong U64(this JsonElement p, string name) =>
        p.TryGetProperty(name, out var v) && v.TryGetUInt64(out var x) ? x : throw new EngineError("invalid_request", $"missing {name}");

    public static long I64(this JsonElement p, string name) =>
        p.OptI64(name) ?? throw new EngineError("invalid_request", $"missing {name}");

    public static long? OptI64(this JsonElement p, string name) =>
        p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : null;

    public static bool Bool(this JsonElement p, string name) =>
        p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
