// Stands in for the real download engine (pdmd), which this repository does not hold.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Alvavan.UI.Models;

namespace Alvavan.Pdmd;

/// <summary>One download. Its fields change only under the engine's gate.</summary>
sealed class Download
{
    public ulong Id;
    public string Url = "";
    public string Filename = "";
    public string SaveDir = "";
    public string Status = "queued";
    public long? Total;
    public long Done;
    public long CreatedAt;
    public long? UpdatedAt, CompletedAt, StartedAt;
    public long Priority;
    public string? ErrorCode, ErrorMessage, FailureCategory;
    public bool SupportsRange;
    public ulong SpeedLimit;
    public long RetryCount, MaxRetries;
    public long? NextRetryAt;
    public bool AutoRetry;
    public string? Category, CategoryReason;
    public string? ETag, FinalUrl;
    public long? ProbeMs;
    public string Kind = "direct_http";
    public string? MediaFormat, MediaTitle, MediaFormatLabel;
    /// <summary>Replace a file of the same name instead of choosing a free name.</summary>
    public bool Overwrite;
    /// <summary>The name was chosen by the user, so the server's name does not replace it.</summary>
    public bool NameFixed;
    /// <summary>The running transfer; null when none runs. A transfer whose token is no longer
    /// this one has been stopped and changes nothing.</summary>
    public CancellationTokenSource? Run;
    public Task Worker = Task.CompletedTask;

    public string FilePath => Path.Combine(SaveDir, Filename);
    /// <summary>Named by id, so two downloads of the same name never share one.</summary>
    public string PartPath => Path.Combine(SaveDir, $".{Id}.{Filename}.part");

    public DownloadSummaryDto ToDto() => new(Id, Url, Filename, SaveDir, Status, Total, Done, CreatedAt,
        UpdatedAt, CompletedAt, Priority, ErrorCode, ErrorMessage, 1, SupportsRange, SupportsRange, false,
        SpeedLimit, FailureCategory, RetryCount, MaxRetries, NextRetryAt, AutoRetry, Kind, MediaTitle,
        MediaFormatLabel, ProbeMs: ProbeMs, StartedAt: StartedAt, Category: Category, CategoryReason: CategoryReason);
}

/// <summary>A link waiting to be confirmed as a download.</summary>
sealed class Capture
{
    public ulong Id;
    public string Url = "";
    public string SuggestedFilename = "";
    public string Source = "";
    public long CreatedAt;
    public string? SaveDir, MediaFormat, MediaFormatLabel, MediaTitle;

    public BrowserCaptureDto ToDto() => new(Id, 1, Url, SuggestedFilename, Source, "pending", CreatedAt, CreatedAt,
        MediaFormat, MediaFormatLabel, MediaTitle);
}

/// <summary>Why a transfer failed, in the failure-category words the UI translates.</summary>
sealed class TransferFailure(string category, string message) : Exception(message)
{
    public string Category { get; } = category;
}

sealed partial class Engine
{
    private readonly Dictionary<ulong, Download> _downloads = [];
    private readonly Dictionary<ulong, Capture> _captures = [];
    private ulong _nextDownloadId = 1, _nextCaptureId = 1;
    private ulong? _activeCaptureId;
    private BatchLinksDto? _pendingBatch;
    private readonly Dictionary<string, string> _sitePasswords = new(StringComparer.OrdinalIgnoreCase);

    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        AutomaticDecompression = DecompressionMethods.None,
    })
    { Timeout = Timeout.InfiniteTimeSpan };

    private Download Get(ulong id) =>
        _downloads.TryGetValue(id, out var d) ? d : throw new EngineError("download_not_found");

    private static Uri ValidUrl(string url) =>
        Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : throw new EngineError("invalid_url");

    /// <summary>The last path segment of the link, decoded, or "download".</summary>
    private static string NameFromUrl(Uri uri)
    {
        var last = Uri.UnescapeDataString(uri.AbsolutePath.TrimEnd('/').Split('/').Last());
        return SafeName(last) is { Length: > 0 } name ? name : "download";
    }

    /// <summary>A name with path separators and control characters replaced.</summary>
    private static string SafeName(string name)
    {
        var chars = name.Trim().Select(c => c is '/' or '\\' || char.IsControl(c) ? '_' : c).ToArray();
        var safe = new string(chars).Trim('.', ' ');
        return safe.Length > 200 ? safe[..200] : safe;
    }

    // ── Captures and adding ──

    private BrowserCaptureDto? ActiveCapture() =>
        _activeCaptureId is { } id && _captures.TryGetValue(id, out var c) ? c.ToDto() : null;

    private object AddUrl(JsonElement p)
    {
        var uri = ValidUrl(p.Str("url"));
        lock (_gate)
        {
            var capture = new Capture
            {
                Id = _nextCaptureId++, Url = uri.ToString(), SuggestedFilename = NameFromUrl(uri), Source = "add_url",
                CreatedAt = Now(), SaveDir = p.OptStr("save_path"),
            };
            _captures[capture.Id] = capture;
            return new { capture_id = capture.Id };
        }
    }

    /// <summary>What the browser extension's host sends: the link the browser was about to
    /// download. It becomes the active capture, which the UI asks the user about.</summary>
    private object BrowserCapture(JsonElement p)
    {
        var uri = ValidUrl(p.Str("url"));
        lock (_gate)
        {
            var capture = new Capture
            {
                Id = _nextCaptureId++, Url = uri.ToString(),
                SuggestedFilename = p.OptStr("filename") is { Length: > 0 } f ? SafeName(f) : NameFromUrl(uri),
                Source = p.OptStr("source") ?? "chrome", CreatedAt = Now(),
                MediaFormat = p.OptStr("media_format"), MediaFormatLabel = p.OptStr("media_format_label"),
                MediaTitle = p.OptStr("media_title"),
            };
            _captures[capture.Id] = capture;
            _activeCaptureId = capture.Id;
            Emit("active_capture_changed", new { capture = capture.ToDto() });
            return new { capture_id = capture.Id };
        }
    }

    /// <summary>What the browser extension's host sends for a page's links: they wait for the UI.</summary>
    private object? BatchLinks(JsonElement p)
    {
        var urls = p.TryGetProperty("urls", out var u) && u.ValueKind == JsonValueKind.Array
            ? u.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : [];
        lock (_gate)
        {
            _pendingBatch = new BatchLinksDto(urls, p.OptStr("page_title"), p.OptStr("source") ?? "chrome",
                p.OptStr("mode") ?? "page", urls.Count);
            Emit("batch_links_captured", _pendingBatch);
            // A subscriber received it; only a batch no UI saw waits to be taken at connect.
            if (_subscribers.Count > 0)
            {
                _pendingBatch = null;
            }
        }
        return null;
    }

    private object TakeBatch()
    {
        lock (_gate)
        {
            var batch = _pendingBatch;
            _pendingBatch = null;
            return new { batch };
        }
    }

    private object? CancelCapture(ulong captureId)
    {
        lock (_gate)
        {
            if (!_captures.Remove(captureId))
            {
                throw new EngineError("capture_not_found");
            }
            ClearActiveCapture(captureId);
        }
        return null;
    }

    private void ClearActiveCapture(ulong captureId)
    {
        if (_activeCaptureId == captureId)
        {
            _activeCaptureId = null;
            Emit("active_capture_changed", new { capture = (BrowserCaptureDto?)null });
        }
    }

    private object Confirm(JsonElement p)
    {
        lock (_gate)
        {
            var captureId = p.U64("capture_id");
            if (!_captures.Remove(captureId, out var capture))
            {
                throw new EngineError("capture_not_found");
            }
            ClearActiveCapture(captureId);
            var quality = p.OptStr("quality") ?? capture.MediaFormat;
            var d = NewDownload(capture.Url, p.OptStr("title") is { Length: > 0 } title && quality is not null
                    ? SafeName(title) + ".mp4"
                    : capture.SuggestedFilename,
                p.OptStr("save_dir") ?? capture.SaveDir, p.OptStr("category"), p.OptStr("content_type"),
                hold: p.Bool("queues_only"));
            d.Overwrite = p.Bool("overwrite");
            if (quality is not null)
            {
                d.Kind = "media";
                d.MediaFormat = quality;
                d.MediaFormatLabel = p.OptStr("media") ?? capture.MediaFormatLabel;
                d.MediaTitle = p.OptStr("title") ?? capture.MediaTitle;
            }
            Created(d);
            return new { download_id = d.Id };
        }
    }

    private object AddBatch(JsonElement p)
    {
        var urls = p.GetProperty("urls").EnumerateArray().Select(u => u.GetString() ?? "").ToList();
        var names = p.TryGetProperty("names", out var n) && n.ValueKind == JsonValueKind.Object
            ? n.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString() ?? "")
            : [];
        var folder = p.OptStr("folder_name") is { Length: > 0 } f ? SafeName(f) : null;
        var ids = new List<ulong>();
        lock (_gate)
        {
            foreach (var url in urls)
            {
                if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http", StringComparison.Ordinal))
                {
                    continue;
                }
                var name = names.TryGetValue(url, out var given) && SafeName(given) is { Length: > 0 } safe ? safe : NameFromUrl(uri);
                var dir = p.OptStr("save_dir") ?? Decide(uri.ToString(), name, null, null).Folder;
                var d = NewDownload(uri.ToString(), name, folder is null ? dir : Path.Combine(dir, folder), null, null, p.Bool("hold"));
                d.NameFixed = names.ContainsKey(url);
                Created(d);
                ids.Add(d.Id);
            }
        }
        return new { download_ids = ids };
    }

    private object AddPlaylist(JsonElement p)
    {
        var request = p.Deserialize<AddPlaylistRequestDto>(Json.Options) ?? throw new EngineError("invalid_request");
        var dir = request.SaveDir.Length > 0 ? request.SaveDir : _defaultSaveDir;
        if (request.FolderName.Length > 0)
        {
            dir = Path.Combine(dir, SafeName(request.FolderName));
        }
        var ids = new List<ulong>();
        lock (_gate)
        {
            foreach (var item in request.Items)
            {
                var title = SafeName(item.Title) is { Length: > 0 } t ? t : "item";
                var name = (request.NumberFiles ? $"{item.Index:D2} - " : "") + title + ".mp4";
                var d = NewDownload(item.Url, name, dir, "video", null, request.Hold);
                d.Kind = "media";
                d.MediaFormat = request.MediaFormat;
                d.MediaFormatLabel = request.MediaFormatLabel;
                d.MediaTitle = item.Title;
                Created(d);
                ids.Add(d.Id);
            }
        }
        return ids;
    }

    /// <summary>A new download, filed by <see cref="Decide"/> unless a folder is given; held
    /// downloads wait paused, the others queued. Called with the gate held.</summary>
    private Download NewDownload(string url, string filename, string? saveDir, string? category, string? contentType, bool hold)
    {
        var decision = Decide(url, filename, category, contentType);
        var now = Now();
        var d = new Download
        {
            Id = _nextDownloadId++, Url = url, Filename = filename, SaveDir = saveDir ?? decision.Folder,
            Status = hold ? "paused" : "queued", CreatedAt = now, UpdatedAt = now,
            AutoRetry = _defaultAutoRetry, MaxRetries = _defaultMaxRetries,
            Category = decision.Category, CategoryReason = decision.Reason,
        };
        _downloads[d.Id] = d;
        return d;
    }

    private void Created(Download d)
    {
        Emit("download_created", d.ToDto());
        Pump();
    }

    // ── Control ──

    private void PauseLocked(Download d)
    {
        StopTransfer(d);
        d.Status = "paused";
        d.UpdatedAt = Now();
        Emit("download_paused", new { download_id = d.Id });
    }

    private object? Pause(ulong id)
    {
        lock (_gate)
        {
            var d = Get(id);
            if (d.Status is not ("downloading" or "queued"))
            {
                throw new EngineError("download_not_active");
            }
            PauseLocked(d);
            Pump();
        }
        return null;
    }

    /// <summary>Puts the download in the queue, or with <paramref name="now"/> starts it at once
    /// whatever the queue's limit and suspension; answers whether it started or why it waits.</summary>
    private object Start(ulong id, bool now)
    {
        lock (_gate)
        {
            var d = Get(id);
            if (d.Status is "completed" or "cancelled")
            {
                throw new EngineError("download_not_startable");
            }
            if (d.Status != "downloading")
            {
                if (now)
                {
                    StartTransfer(d);
                }
                else
                {
                    d.Status = "queued";
                }
                Pump();
            }
            return d.Status == "downloading"
                ? new { status = "started", reason = (string?)null }
                : new { status = "queued", reason = (string?)(_suspended ? "queue_suspended" : "capacity") };
        }
    }

    private object? RetryNow(ulong id)
    {
        lock (_gate)
        {
            var d = Get(id);
            if (d.Status is not ("failed" or "cancelled"))
            {
                throw new EngineError("download_not_retryable");
            }
            d.NextRetryAt = null;
            Emit("download_retry_started", new { download_id = d.Id });
            StartTransfer(d);
            Pump();
        }
        return null;
    }

    /// <summary>Fetches a finished download again from the first byte, through the queue; the
    /// new file replaces the old one.</summary>
    private object? Redownload(ulong id)
    {
        lock (_gate)
        {
            var d = Get(id);
            if (d.Status != "completed")
            {
                throw new EngineError("download_not_completed");
            }
            d.Status = "queued";
            d.Done = 0;
            d.CompletedAt = null;
            d.Overwrite = true;
            Pump();
        }
        return null;
    }

    private async Task<object?> CancelAsync(ulong id, bool deletePartial)
    {
        Task worker;
        string part;
        lock (_gate)
        {
            var d = Get(id);
            if (d.Status is "completed" or "cancelled")
            {
                throw new EngineError("download_not_cancellable");
            }
            StopTransfer(d);
            d.Status = "cancelled";
            d.UpdatedAt = Now();
            d.NextRetryAt = null;
            Emit("download_cancelled", new { download_id = d.Id });
            Pump();
            (worker, part) = (d.Worker, d.PartPath);
        }
        if (deletePartial)
        {
            await worker;
            File.Delete(part);
        }
        return null;
    }

    private async Task<object?> RemoveAsync(ulong id, bool deleteFile, string mode)
    {
        Download d;
        lock (_gate)
        {
            d = Get(id);
            StopTransfer(d);
            _downloads.Remove(id);
            Emit("download_removed", new { download_id = id });
            Pump();
        }
        await d.Worker;
        File.Delete(d.PartPath);
        if (deleteFile && d.Status == "completed" && File.Exists(d.FilePath))
        {
            if (mode == "trash")
            {
                MoveToTrash(d.FilePath);
            }
            else
            {
                File.Delete(d.FilePath);
            }
        }
        return null;
    }

    private object? SetPriority(ulong id, long priority)
    {
        lock (_gate)
        {
            var d = Get(id);
            d.Priority = priority;
            Emit("download_updated", new { download_id = id, priority });
            Pump();
        }
        return null;
    }

    private object? SetDownloadLimit(ulong id, ulong bytesPerSecond)
    {
        lock (_gate)
        {
            Get(id).SpeedLimit = bytesPerSecond;
        }
        return null;
    }

    private object RetryPolicy(ulong id)
    {
        lock (_gate)
        {
            var d = Get(id);
            return new { auto_retry_enabled = d.AutoRetry, max_retries = d.MaxRetries, retry_count = d.RetryCount, next_retry_at = d.NextRetryAt };
        }
    }

    private object? SetRetryPolicy(ulong id, bool enabled, long? maxRetries)
    {
        lock (_gate)
        {
            var d = Get(id);
            d.AutoRetry = enabled;
            d.MaxRetries = Math.Max(0, maxRetries ?? d.MaxRetries);
            if (!enabled)
            {
                d.NextRetryAt = null;
            }
            Emit("download_updated", new { download_id = id, auto_retry_enabled = enabled, max_retries = d.MaxRetries });
        }
        return null;
    }

    /// <summary>The stand-in fetches over one connection, so a download is one segment.</summary>
    private object Segments(ulong id)
    {
        lock (_gate)
        {
            var d = Get(id);
            var status = d.Status switch { "queued" => "pending", var s => s };
            var end = (d.Total ?? d.Done) - 1;
            return new[] { new SegmentSummaryDto(0, 0, Math.Max(end, 0), d.Done, status, d.RetryCount) };
        }
    }

    /// <summary>Points an unfinished download at a new link for the same file, after checking
    /// that the link answers with the same size; with downloadAsNew the link becomes a new
    /// download instead.</summary>
    private async Task<object?> RenewUrlAsync(ulong id, string url, bool downloadAsNew)
    {
        var uri = ValidUrl(url);
        long? originalSize;
        long done;
        lock (_gate)
        {
            var d = Get(id);
            if (downloadAsNew)
            {
                var copy = NewDownload(uri.ToString(), NameFromUrl(uri), d.SaveDir, d.Category, null, false);
                Created(copy);
                return new { download_id = copy.Id };
            }
            if (d.Status is not ("failed" or "paused"))
            {
                throw new EngineError("renewal_refused:not_renewable");
            }
            (originalSize, done) = (d.Total, d.Done);
        }
        Probe probe;
        try
        {
            probe = await ProbeAsync(uri);
        }
        catch (EngineError)
        {
            throw new EngineError("renewal_refused:link_unreachable");
        }
        if (originalSize is null)
        {
            throw new EngineError("renewal_refused:original_size_unknown");
        }
        if (probe.TotalSize is null)
        {
            throw new EngineError("renewal_refused:size_unknown");
        }
        if (probe.TotalSize != originalSize)
        {
            throw new EngineError("renewal_refused:size_mismatch");
        }
        if (done > 0 && !probe.SupportsRange)
        {
            throw new EngineError("renewal_refused:no_range_support");
        }
        lock (_gate)
        {
            var d = Get(id);
            d.Url = uri.ToString();
            d.Status = "queued";
            Pump();
            return new { download_id = d.Id };
        }
    }

    private object ArchivePassword(ulong id)
    {
        lock (_gate)
        {
            var host = Uri.TryCreate(Get(id).Url, UriKind.Absolute, out var uri) ? uri.Host : "";
            return new { password = _sitePasswords.GetValueOrDefault(host), site_host = host };
        }
    }

    private object? SetSitePassword(string host, string password)
    {
        lock (_gate)
        {
            if (password.Length == 0)
            {
                _sitePasswords.Remove(host);
            }
            else
            {
                _sitePasswords[host] = password;
            }
        }
        return null;
    }

    // ── Transfers ──

    /// <summary>Starts a transfer of the download; it begins once any earlier transfer of the
    /// same download has closed its file. Called with the gate held.</summary>
    private void StartTransfer(Download d)
    {
        var resumed = d.Status == "paused";
        d.Status = "downloading";
        d.StartedAt ??= Now();
        d.UpdatedAt = Now();
        d.ErrorCode = d.ErrorMessage = d.FailureCategory = null;
        d.NextRetryAt = null;
        var run = new CancellationTokenSource();
        d.Run = run;
        var previous = d.Worker;
        d.Worker = Task.Run(async () =>
        {
            await previous;
            await TransferAsync(d, run);
        });
        Emit(resumed ? "download_resumed" : "download_started", new { download_id = d.Id });
    }

    private static void StopTransfer(Download d)
    {
        d.Run?.Cancel();
        d.Run = null;
    }

    /// <summary>The rate this download may use now (0 = unlimited): its own limit, and its share
    /// of the global one.</summary>
    internal long AllowedRate(Download d)
    {
        lock (_gate)
        {
            var share = _globalLimit == 0 ? 0UL
                : _globalLimit / (ulong)Math.Max(1, _downloads.Values.Count(x => x.Status == "downloading"));
            var limits = new[] { d.SpeedLimit, share }.Where(x => x > 0).ToList();
            return limits.Count == 0 ? 0 : (long)Math.Max(1UL, limits.Min());
        }
    }

    private async Task TransferAsync(Download d, CancellationTokenSource run)
    {
        var ct = run.Token;
        string url, part, kind, format;
        lock (_gate)
        {
            if (d.Run != run)
            {
                return;
            }
            (url, part, kind, format) = (d.Url, d.PartPath, d.Kind, d.MediaFormat ?? "bv*+ba/b");
        }
        long done = 0;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            if (kind == "media")
            {
                await MediaTool.DownloadAsync(d, url, format, part, run, this, ct);
                return;
            }
            var offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }
            var asked = Stopwatch.StartNew();
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                throw new TransferFailure(code switch
                {
                    403 => "http_403", 404 => "http_404", 429 => "http_429", >= 500 => "http_5xx", _ => "http_other",
                }, $"HTTP {code} {response.ReasonPhrase}");
            }
            var partial = response.StatusCode == HttpStatusCode.PartialContent;
            if (!partial)
            {
                offset = 0;
            }
            done = offset;
            long? total = partial ? response.Content.Headers.ContentRange?.Length
                : response.Content.Headers.ContentLength;
            var ranges = partial || response.Headers.AcceptRanges.Contains("bytes");
            lock (_gate)
            {
                if (d.Run != run)
                {
                    return;
                }
                d.Total = total;
                d.SupportsRange = ranges;
                d.Done = offset;
                d.ETag = response.Headers.ETag?.Tag;
                d.FinalUrl = response.RequestMessage?.RequestUri?.ToString();
                d.ProbeMs = asked.ElapsedMilliseconds;
                string? renamed = null;
                if (offset == 0 && !d.NameFixed
                    && SafeName(response.Content.Headers.ContentDisposition?.FileNameStar
                                ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "") is { Length: > 0 } served
                    && served != d.Filename)
                {
                    d.Filename = renamed = served;
                    part = d.PartPath;
                }
                Emit("download_updated", new
                {
                    download_id = d.Id, total_size = total, supports_range = ranges, resume_capable = ranges,
                    segment_capable = false, probe_ms = d.ProbeMs, filename = renamed,
                });
            }
            await using (var file = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            {
                var buffer = new byte[64 * 1024];
                var paced = Stopwatch.StartNew();
                long pacedBytes = 0, pacedRate = -1;
                var sinceReport = Stopwatch.StartNew();
                long reportedDone = done;
                while (true)
                {
                    var rate = AllowedRate(d);
                    if (rate != pacedRate)
                    {
                        (pacedRate, pacedBytes) = (rate, 0);
                        paced.Restart();
                    }
                    var want = rate > 0 ? (int)Math.Clamp(rate / 8, 1024, buffer.Length) : buffer.Length;
                    var read = await body.ReadAsync(buffer.AsMemory(0, want), ct);
                    if (read == 0)
                    {
                        break;
                    }
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    pacedBytes += read;
                    if (rate > 0 && TimeSpan.FromSeconds((double)pacedBytes / rate) - paced.Elapsed is { Ticks: > 0 } ahead)
                    {
                        await Task.Delay(ahead, ct);
                    }
                    if (sinceReport.ElapsedMilliseconds >= 250)
                    {
                        var speed = (done - reportedDone) / sinceReport.Elapsed.TotalSeconds;
                        reportedDone = done;
                        sinceReport.Restart();
                        Progress(d, run, done, speed);
                    }
                }
            }
            if (total is { } expected && done < expected)
            {
                throw new TransferFailure("connection_lost", "The connection closed before the whole file arrived.");
            }
            Complete(d, run, done);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Paused, cancelled or removed: whoever stopped it has set the state; only the bytes
            // on disk are recorded.
            lock (_gate)
            {
                if (d.Run is null && done > 0)
                {
                    d.Done = done;
                }
            }
        }
        catch (Exception ex)
        {
            Fail(d, run, done, ex);
        }
    }

    /// <summary>Reports bytes so far, unless the transfer was stopped meanwhile.</summary>
    internal void Progress(Download d, CancellationTokenSource run, long done, double speed, long? total = null)
    {
        lock (_gate)
        {
            if (d.Run != run)
            {
                return;
            }
            d.Done = done;
            d.Total = total ?? d.Total;
            Emit("download_progress", new { download_id = d.Id, downloaded_bytes = done, total_size = d.Total, speed_bps = speed });
        }
    }

    /// <summary>Moves the finished part file to its name (a free one unless the download may
    /// overwrite) and marks the download completed.</summary>
    internal void Complete(Download d, CancellationTokenSource run, long bytes)
    {
        lock (_gate)
        {
            if (d.Run != run)
            {
                return;
            }
            if (!d.Overwrite && File.Exists(d.FilePath))
            {
                var part = d.PartPath;
                d.Filename = FreeName(d.SaveDir, d.Filename);
                File.Move(part, d.FilePath);
                Emit("download_updated", new { download_id = d.Id, filename = d.Filename });
            }
            else
            {
                File.Move(d.PartPath, d.FilePath, overwrite: true);
            }
            d.Run = null;
            d.Status = "completed";
            d.Done = bytes;
            d.Total = bytes;
            d.CompletedAt = d.UpdatedAt = Now();
            Emit("download_completed", new { download_id = d.Id, bytes_written = bytes });
            Pump();
        }
    }

    /// <summary>"name (2).ext" and on: the first name not taken in the folder.</summary>
    private static string FreeName(string dir, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var i = 2; ; i++)
        {
            var candidate = $"{stem} ({i}){ext}";
            if (!File.Exists(Path.Combine(dir, candidate)))
            {
                return candidate;
            }
        }
    }

    /// <summary>Records the failure; under the retry policy a retry is scheduled with a growing
    /// delay, except for answers that a retry won't change (403, 404, other 4xx).</summary>
    internal void Fail(Download d, CancellationTokenSource run, long done, Exception ex)
    {
        var category = ex switch
        {
            TransferFailure f => f.Category,
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "dns_failed",
            HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "tls_failed",
            HttpRequestException { HttpRequestError: HttpRequestError.ProxyTunnelError } => "proxy_unreachable",
            HttpRequestException or IOException { InnerException: System.Net.Sockets.SocketException } => "connection_lost",
            TimeoutException or TaskCanceledException => "network_timeout",
            UnauthorizedAccessException => "permission_denied",
            IOException io when io.Message.Contains("space", StringComparison.OrdinalIgnoreCase) => "disk_full",
            _ => "unknown",
        };
        lock (_gate)
        {
            if (d.Run != run)
            {
                return;
            }
            d.Run = null;
            d.Status = "failed";
            d.Done = Math.Max(done, d.Done);
            d.UpdatedAt = Now();
            d.ErrorCode = category;
            d.ErrorMessage = ex.Message;
            d.FailureCategory = category;
            var final = category is "http_403" or "http_404" or "http_other";
            if (d.AutoRetry && !final && d.RetryCount < d.MaxRetries)
            {
                d.RetryCount++;
                d.NextRetryAt = Now() + (long)Math.Min(300_000, 5_000 * Math.Pow(2, d.RetryCount - 1));
                Emit("download_retry_scheduled", new
                {
                    download_id = d.Id, failure_category = category, retry_count = d.RetryCount, next_retry_at = d.NextRetryAt,
                });
            }
            else
            {
                d.NextRetryAt = null;
                Emit("download_failed", new
                {
                    download_id = d.Id, error_code = category, error_message = ex.Message, failure_category = category,
                });
            }
            Pump();
        }
    }
}
