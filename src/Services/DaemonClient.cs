using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Alvavan.UI.Models;

namespace Alvavan.UI.Services;

/// <summary>
/// Request/response client of the download engine (pdmd). Each call opens its own connection to
/// the engine's pipe, sends one <see cref="RequestEnvelopeDto"/> line with a fresh request id and
/// reads one <see cref="ResponseEnvelopeDto"/> line back. A reply that is not ok throws
/// <see cref="DaemonErrorException"/> carrying the engine's error code; an engine that can't be
/// reached, or a connection that breaks before the answer, throws
/// <see cref="DaemonUnavailableException"/>.
/// </summary>
public sealed class DaemonClient
{
    public const uint ProtocolVersion = 1;

    /// <summary>How long a call waits for the engine to accept the connection.</summary>
    private const int ConnectTimeoutMs = 2000;

    internal const string UnavailableMessage =
        "The download engine (pdmd) is not running or cannot be reached.";

    private static long _nextRequestId;
    private readonly string _pipeName;

    /// <summary>A client of the engine on <see cref="LocalEndpoints.PipeName"/>, or on another
    /// pipe when one is named.</summary>
    public DaemonClient(string pipeName = LocalEndpoints.PipeName)
    {
        _pipeName = pipeName;
    }

    // ── Transport ──

    /// <summary>Opens a connection to the engine's pipe; failure to connect is unavailability.</summary>
    internal static async Task<NamedPipeClientStream> ConnectAsync(string pipeName, CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeoutMs, ct).ConfigureAwait(false);
            return pipe;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new DaemonUnavailableException(UnavailableMessage, ex);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Writes one request line on an open connection and reads its response line.</summary>
    internal static async Task<JsonElement> ExchangeAsync(
        Stream pipe, StreamReader reader, string method, object? payload, CancellationToken ct)
    {
        var requestId = (ulong)Interlocked.Increment(ref _nextRequestId);
        var request = new RequestEnvelopeDto(ProtocolVersion, requestId, method,
            JsonSerializer.SerializeToElement(payload ?? new { }, Json.Options));
        var line = JsonSerializer.Serialize(request, Json.Options) + "\n";
        ResponseEnvelopeDto? response;
        try
        {
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), ct).ConfigureAwait(false);
            await pipe.FlushAsync(ct).ConfigureAwait(false);
            var reply = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            response = reply is null ? null : JsonSerializer.Deserialize<ResponseEnvelopeDto>(reply, Json.Options);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException)
        {
            throw new DaemonUnavailableException(UnavailableMessage, ex);
        }
        // A closed connection, or an answer to some other request, is no answer to this one.
        if (response is null || response.RequestId != requestId)
        {
            throw new DaemonUnavailableException(UnavailableMessage);
        }
        if (!response.IsOk)
        {
            throw new DaemonErrorException(response.Error?.Code ?? "unknown_error");
        }
        return response.Result ?? default;
    }

    private async Task<JsonElement> CallAsync(string method, object? payload = null, CancellationToken ct = default)
    {
        await using var pipe = await ConnectAsync(_pipeName, ct).ConfigureAwait(false);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
        return await ExchangeAsync(pipe, reader, method, payload, ct).ConfigureAwait(false);
    }

    private async Task<T> CallAsync<T>(string method, object? payload = null, CancellationToken ct = default)
    {
        var result = await CallAsync(method, payload, ct).ConfigureAwait(false);
        return result.Deserialize<T>(Json.Options)!;
    }

    private static object Id(ulong id) => new { download_id = id };

    // ── State ──

    public Task<AppSnapshotDto> GetAppSnapshotAsync() => CallAsync<AppSnapshotDto>("app.snapshot");

    public Task<SearchDownloadsDto?> SearchDownloadsAsync(string query, CancellationToken ct) =>
        CallAsync<SearchDownloadsDto?>("downloads.search", new { query }, ct);

    /// <summary>{batch}: the batch of page links waiting for the UI, or null.</summary>
    public Task<JsonElement> TakePendingBatchLinksAsync(CancellationToken ct) =>
        CallAsync("batch_links.take", null, ct);

    // ── One download ──

    public Task PauseDownloadAsync(ulong id) => CallAsync("download.pause", Id(id));

    public Task ResumeDownloadNowAsync(ulong id) => CallAsync("download.resume_now", Id(id));

    /// <summary>Puts the download in the queue; it starts when the queue gives it a slot.</summary>
    public Task StartDownloadAsync(ulong id) => CallAsync("download.start", Id(id));

    /// <summary>{status: started|queued, reason}: starts the download now, past the queue's limit.</summary>
    public Task<JsonElement> StartDownloadNowAsync(ulong id) => CallAsync("download.start_now", Id(id));

    public Task RetryDownloadNowAsync(ulong id) => CallAsync("download.retry_now", Id(id));

    /// <summary>Fetches a finished download's file again, from the start.</summary>
    public Task RedownloadDownloadAsync(ulong id) => CallAsync("download.redownload", Id(id));

    /// <summary>Cancels the download; with <paramref name="deletePartial"/> its partial file goes too.</summary>
    public Task CancelDownloadAsync(ulong id, bool deletePartial = false) =>
        CallAsync("download.cancel", new { download_id = id, delete_partial = deletePartial });

    /// <summary>Removes the download from the list; <paramref name="mode"/> says what happens to
    /// its file when <paramref name="deleteFile"/> is set: "trash" or "permanent" ("none" keeps it).</summary>
    public Task RemoveDownloadAsync(ulong id, bool deleteFile, string mode) =>
        CallAsync("download.remove", new { download_id = id, delete_file = deleteFile, mode });

    public Task SetDownloadPriorityAsync(ulong id, long priority, CancellationToken ct = default) =>
        CallAsync("download.set_priority", new { download_id = id, priority }, ct);

    /// <summary>0 lifts the download's own limit.</summary>
    public Task SetDownloadSpeedLimitAsync(ulong id, ulong bytesPerSecond) =>
        CallAsync("download.set_speed_limit", new { download_id = id, bytes_per_second = bytesPerSecond });

    public async Task<ulong> GetDownloadSpeedLimitAsync(ulong id)
    {
        var result = await CallAsync("download.get_speed_limit", Id(id)).ConfigureAwait(false);
        return result.GetProperty("bytes_per_second").GetUInt64();
    }

    /// <summary>{auto_retry_enabled, max_retries, retry_count, next_retry_at}.</summary>
    public Task<JsonElement> GetDownloadRetryPolicyAsync(ulong id) => CallAsync("download.get_retry_policy", Id(id));

    /// <summary>A null <paramref name="maxRetries"/> keeps the download's current count.</summary>
    public Task SetDownloadRetryPolicyAsync(ulong id, bool autoRetryEnabled, long? maxRetries = null) =>
        CallAsync("download.set_retry_policy",
            new { download_id = id, auto_retry_enabled = autoRetryEnabled, max_retries = maxRetries });

    public Task<IReadOnlyList<SegmentSummaryDto>> ListSegmentsAsync(ulong id) =>
        CallAsync<IReadOnlyList<SegmentSummaryDto>>("download.list_segments", Id(id));

    // ── Queue and settings ──

    public Task PauseAllAsync() => CallAsync("queue.pause_all");

    public Task ResumeAllAsync() => CallAsync("queue.resume_all");

    public Task SuspendQueueAsync() => CallAsync("queue.suspend");

    public Task ResumeQueueAsync() => CallAsync("queue.resume");

    public Task SetMaxConcurrentDownloadsAsync(uint max) =>
        CallAsync("settings.set_max_concurrent", new { max_concurrent_downloads = max });

    public Task SetMaxConnectionsPerDownloadAsync(uint max) =>
        CallAsync("settings.set_max_connections", new { max_connections_per_download = max });

    public Task SetQueueSuspendedAsync(bool suspended) =>
        CallAsync("settings.set_queue_suspended", new { queue_suspended = suspended });

    public Task SetRetryDefaultsAsync(bool autoRetryEnabled, long maxRetries) =>
        CallAsync("settings.set_retry_defaults",
            new { default_auto_retry_enabled = autoRetryEnabled, default_max_retries = maxRetries });

    /// <summary>The global limit; 0 is unlimited.</summary>
    public Task SetSpeedLimitAsync(ulong bytesPerSecond) =>
        CallAsync("settings.set_speed_limit", new { bytes_per_second = bytesPerSecond });

    /// <summary>A null list is left as it is.</summary>
    public Task SetCaptureRulesAsync(string? fileTypes, string? siteExclusions, string? browsers) =>
        CallAsync("settings.set_capture_rules",
            new { capture_file_types = fileTypes, capture_site_exclusions = siteExclusions, capture_browsers = browsers });

    /// <summary>Proxy settings as ProxyChoice.FromJson reads them: {mode, url, username, has_password, bypass}.</summary>
    public Task<JsonElement> GetProxySettingsAsync(CancellationToken ct = default) =>
        CallAsync("settings.get_proxy", null, ct);

    /// <summary>The fields GetProxySettingsAsync returns; a null password keeps the stored one.</summary>
    public Task SetProxySettingsAsync(string mode, string url, string username, string? password, IReadOnlyList<string> bypass) =>
        CallAsync("settings.set_proxy", new { mode, url, username, password, bypass });

    /// <summary>{host_connected, last_seen_ms}: whether the browser extension's native host has
    /// reached the daemon lately, and when it last did (null when never).</summary>
    public Task<JsonElement> NativeHostStatusAsync(CancellationToken ct = default) =>
        CallAsync("native_host.status", null, ct);

    /// <summary>{enabled, domain_count, ipv4_prefixes, ipv6_prefixes, dataset_date}.</summary>
    public Task<JsonElement> GetDomesticRoutingAsync() => CallAsync("settings.get_domestic_routing");

    public Task SetDomesticRoutingAsync(bool enabled) => CallAsync("settings.set_domestic_routing", new { enabled });

    // ── Adding downloads ──

    /// <summary>{capture_id}: a pending capture of the URL, to be confirmed or cancelled.</summary>
    public Task<JsonElement> AddUrlAsync(string url, string? savePath = null) =>
        CallAsync("capture.add_url", new { url, save_path = savePath });

    /// <summary>{download_id}: turns a capture into a download. The category comes from the first
    /// of <paramref name="categoryKey"/>, <paramref name="categoryToken"/> and
    /// <paramref name="category"/> that is set; <paramref name="queuesOnly"/> holds it paused.</summary>
    public Task<JsonElement> ConfirmDownloadAsync(
        ulong captureId,
        string? category = null,
        string? saveDir = null,
        string? quality = null,
        string? media = null,
        string? title = null,
        string? categoryToken = null,
        string? contentType = null,
        bool? overwrite = null,
        bool queuesOnly = false,
        string? categoryKey = null) =>
        CallAsync("capture.confirm", new
        {
            capture_id = captureId,
            category = categoryKey ?? categoryToken ?? category,
            save_dir = saveDir,
            quality,
            media,
            title,
            content_type = contentType,
            overwrite,
            queues_only = queuesOnly,
        });

    public Task CancelCaptureAsync(ulong captureId) => CallAsync("capture.cancel", new { capture_id = captureId });

    /// <summary>Adds the links as downloads, into <paramref name="saveDir"/> (the default folder
    /// when null) and its subfolder <paramref name="folderName"/>, named from
    /// <paramref name="names"/> where given; <paramref name="hold"/> adds them paused.</summary>
    public Task AddDownloadsBatchAsync(
        IReadOnlyList<string> urls, string? saveDir, string? folderName, bool hold,
        IReadOnlyDictionary<string, string>? names, string source) =>
        CallAsync("downloads.add_batch",
            new { urls, save_dir = saveDir, folder_name = folderName, hold, names, source });

    public Task AddDownloadsBatchAsync(IReadOnlyList<string> urls, string source) =>
        AddDownloadsBatchAsync(urls, null, null, false, null, source);

    /// <summary>{total_size, suggested_filename, etag, final_url, content_type, supports_range}.</summary>
    public Task<JsonElement> ProbeUrlAsync(string url, CancellationToken ct = default) =>
        CallAsync("url.probe", new { url }, ct);

    /// <summary>A <see cref="MediaProbeDto"/> of what the media page offers.</summary>
    public Task<JsonElement> ProbeMediaFormatsAsync(string url) => CallAsync("media.probe", new { url });

    public Task<DestinationPreviewDto?> PreviewDestinationAsync(
        string url, string? filename, string? categoryKey, string? contentType, string? quality, string? title) =>
        CallAsync<DestinationPreviewDto?>("destination.preview",
            new { url, filename, category = categoryKey, content_type = contentType, quality, title });

    public async Task<IReadOnlyList<PreviousDownloadDto>> FindPreviousDownloadsAsync(
        string url, string? finalUrl, string? filename, long? totalSize, string? etag)
    {
        var found = await CallAsync<FindPreviousDownloadsDto>("downloads.find_previous",
            new { url, final_url = finalUrl, filename, total_size = totalSize, etag }).ConfigureAwait(false);
        return found.Matches;
    }

    /// <summary>Lists a playlist's entries; "not_a_playlist" when the link is a single item.</summary>
    public Task<PlaylistProbeDto> ProbePlaylistAsync(string url, CancellationToken ct = default) =>
        CallAsync<PlaylistProbeDto>("playlist.probe", new { url }, ct);

    /// <summary>Adds the playlist's chosen items; returns the ids of the downloads created.</summary>
    public Task<IReadOnlyList<ulong>> AddPlaylistAsync(AddPlaylistRequestDto request) =>
        CallAsync<IReadOnlyList<ulong>>("playlist.add", request);

    // ── The finished file ──

    public Task<JsonElement> OpenDownloadFileAsync(ulong id) => CallAsync("file.open", Id(id));

    public Task RevealDownloadFileAsync(ulong id) => CallAsync("file.reveal", Id(id));

    /// <summary>{path}: the file's full path.</summary>
    public Task<JsonElement> ResolveDownloadFileAsync(ulong id) => CallAsync("file.resolve", Id(id));

    public Task ScanDownloadFileAsync(ulong id) => CallAsync("file.scan", Id(id));

    /// <summary>{missing}: the ids among <paramref name="ids"/> whose file is gone.</summary>
    public Task<JsonElement> CheckDownloadFilesAsync(ulong[] ids) =>
        CallAsync("file.check", new { download_ids = ids });

    /// <summary>{hash}: lowercase hex of the file's digest (md5, sha1, sha256, sha384, sha512).</summary>
    public Task<JsonElement> HashDownloadFileAsync(ulong id, string algorithm) =>
        CallAsync("file.hash", new { download_id = id, algorithm });

    public Task RenameDownloadFileAsync(ulong id, string newName) =>
        CallAsync("file.rename", new { download_id = id, new_name = newName });

    /// <summary>Moves the file into the allowed folder <paramref name="folderId"/>.</summary>
    public Task MoveDownloadFileAsync(ulong id, string folderId) =>
        CallAsync("file.move", new { download_id = id, folder_id = folderId });

    /// <summary>Points an unfinished download at a fresh link for the same file, or with
    /// <paramref name="downloadAsNew"/> starts the link as a new download.</summary>
    public Task RenewDownloadUrlAsync(ulong id, string url, bool downloadAsNew) =>
        CallAsync("download.renew_url", new { download_id = id, url, download_as_new = downloadAsNew });

    /// <summary>{password, site_host}: the archive password saved for the download's site.</summary>
    public Task<JsonElement> GetDownloadArchivePasswordAsync(ulong id) =>
        CallAsync("download.get_archive_password", Id(id));

    /// <summary>An empty password removes the site's entry.</summary>
    public Task SetSiteArchivePasswordAsync(string host, string password) =>
        CallAsync("site.set_archive_password", new { host, password });

    // ── Folders and categories ──

    public Task<IReadOnlyList<AllowedFolderDto>> ListAllowedFoldersAsync() =>
        CallAsync<IReadOnlyList<AllowedFolderDto>>("folders.list");

    public Task AddAllowedFolderAsync(string path) => CallAsync("folders.add", new { path });

    public Task RemoveAllowedFolderAsync(string folderId) => CallAsync("folders.remove", new { folder_id = folderId });

    /// <summary>{default_save_dir}: the folder as stored.</summary>
    public Task<JsonElement> SetDefaultSaveDirAsync(string path) =>
        CallAsync("settings.set_default_save_dir", new { path });

    public Task<ListCategoriesDto> ListCategoriesAsync() => CallAsync<ListCategoriesDto>("categories.list");

    /// <summary>A <see cref="CategoryInfoDto"/>; a null path resets the category to its default folder.</summary>
    public Task<JsonElement> SetCategoryFolderAsync(string key, string? path) =>
        CallAsync("categories.set_folder", new { key, path });

    /// <summary>Space-separated extensions ("MP3 FLAC"); an empty list restores the defaults.</summary>
    public Task SetCategoryExtensionsAsync(string key, string extensions) =>
        CallAsync("categories.set_extensions", new { key, extensions });

    /// <summary>"on", "off" or "ask".</summary>
    public Task SetCategoryFoldersModeAsync(string mode) => CallAsync("categories.set_folders_mode", new { mode });

    public Task SetCategorySuggestionsModeAsync(string mode) =>
        CallAsync("categories.set_suggestions_mode", new { mode });

    /// <summary>Files the download under the category of the class <paramref name="cls"/> ("movie",
    /// "book" ...) and may suggest a rule for its site.</summary>
    public Task<CorrectCategoryResultDto?> CorrectDownloadCategoryAsync(ulong id, string cls) =>
        CallAsync<CorrectCategoryResultDto?>("categories.correct", new { download_id = id, @class = cls });

    public Task AnswerSiteRuleAsync(string host, string category, bool accept) =>
        CallAsync("categories.answer_site_rule", new { host, category, accept });

    public Task<LearningSummaryDto> GetLearningAsync() => CallAsync<LearningSummaryDto>("learning.get");

    public Task<LearningSummaryDto> DeleteSiteRuleAsync(string host) =>
        CallAsync<LearningSummaryDto>("learning.delete_rule", new { host });

    public Task<LearningSummaryDto> ResetLearningAsync() => CallAsync<LearningSummaryDto>("learning.reset");

    // ── Scheduler ──

    public Task<IReadOnlyList<SchedulerTaskDto>> ListSchedulerTasksAsync() =>
        CallAsync<IReadOnlyList<SchedulerTaskDto>>("scheduler.list");

    /// <summary><paramref name="action"/> is "start_queue" or "pause_active"; the task runs at
    /// <paramref name="runAtMs"/> (Unix ms), then every day when <paramref name="repeatDaily"/>.</summary>
    public Task CreateSchedulerTaskAsync(string name, string action, long runAtMs, bool repeatDaily) =>
        CreateSchedulerTaskExtAsync(name, action, runAtMs, repeatDaily ? 0x7F : 0,
            (int)TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.UtcNow).TotalMinutes);

    /// <summary>Repeats on the weekdays of <paramref name="daysMask"/> (bit 0 Monday ... bit 6
    /// Sunday, in the local time of <paramref name="utcOffsetMinutes"/>); 0 runs once.</summary>
    public Task CreateSchedulerTaskExtAsync(string name, string action, long runAtMs, int daysMask, int utcOffsetMinutes) =>
        CallAsync("scheduler.create", new
        {
            name,
            action,
            run_at = runAtMs,
            days_mask = daysMask,
            utc_offset_minutes = utcOffsetMinutes,
        });

    public Task DeleteSchedulerTaskAsync(ulong taskId) => CallAsync("scheduler.delete", new { task_id = taskId });

    public Task EnableSchedulerTaskAsync(ulong taskId, bool enabled) =>
        CallAsync("scheduler.enable", new { task_id = taskId, enabled });
}
