/*
 * Keeps the UI's copy of downloads, queue status, settings, active capture and connection state.
 * LoadSnapshot rebuilds every row from a full snapshot, then ApplyEvent updates single rows by the
 * payload's download_id and raises the change events the views listen to. SetConnected,
 * LoadSnapshot and ApplyEvent run their work through the dispatch action given to the constructor,
 * so a caller can route state changes to one thread. AcknowledgeAiBadge and BeginRedownload change
 * rows directly instead. Rows are found by a linear search on Id, and a row event naming an id
 * with no row changes nothing.
 */
using System.Text.Json;
using Alvavan.UI.Models;
using Alvavan.UI.ViewModels;

namespace Alvavan.UI.Services;

public sealed class AppStateStore
{
    /// <summary>
    /// Runs a state change. The constructor's default runs it at once on the calling thread.
    /// </summary>
    private readonly Action<Action> _dispatch;

    public AppStateStore(Action<Action>? dispatch = null)
    {
        _dispatch = dispatch ?? (a => a());
    }

    public DownloadCollection Downloads { get; } = new();
    public QueueStatusViewModel Queue { get; } = new();
    public SettingsSnapshotViewModel Settings { get; } = new();

    private BrowserCaptureDto? _activeCapture;
    public BrowserCaptureDto? ActiveCapture
    {
        get => _activeCapture;
        // Raised on every assignment, even when the value is the same, unlike ConnectionChanged
        // below.
        private set { _activeCapture = value; ActiveCaptureChanged?.Invoke(); }
    }

    private bool _connected;
    public bool IsConnected
    {
        get => _connected;
        // Raised only on a real change, so repeated snapshots that set true do not fire it again.
        private set { if (_connected != value) { _connected = value; ConnectionChanged?.Invoke(value); } }
    }

    /// <summary>
    /// Recomputed on every read from rows whose IsDownloading is true. For example, rows at 100 and
    /// 250 give 350, and a paused row adds nothing.
    /// </summary>
    public double TotalSpeedBps =>
        Downloads.Where(d => d.IsDownloading).Sum(d => d.SpeedBps);

    public event Action? DownloadsChanged;
    public event Action? ActiveCaptureChanged;
    public event Action<BatchLinksDto>? BatchLinksCaptured;
    public event Action<bool>? ConnectionChanged;
    public event Action<DownloadItemViewModel>? DownloadCompleted;
    public event Action<DownloadItemViewModel>? DownloadFailed;
    public event Action<DownloadItemViewModel>? DisguisedDownloadDetected;
    public event Action<DownloadItemViewModel>? AiDecidedDownloadCreated;
    public event Action<DownloadItemViewModel>? AiBadgeAcknowledged;

    /// <summary>
    /// A null row or a row whose badge is not shown is left alone and raises nothing.
    /// </summary>
    public void AcknowledgeAiBadge(DownloadItemViewModel row)
    {
        if (row == null || !row.ShowAiBadge)
        {
            return;
        }
        row.AiBadgeSeen = true;
        AiBadgeAcknowledged?.Invoke(row);
    }

    /// <summary>
    /// Returns the first row with this Id, or null.
    /// </summary>
    public DownloadItemViewModel? RowById(ulong id) => Find(id);

    /// <summary>
    /// Shows a finished row as fetched again from the start (queued, nothing downloaded, its file
    /// no longer marked missing) until the engine's events and the next snapshot take over.
    /// </summary>
    public void BeginRedownload(DownloadItemViewModel row)
    {
        // These writes do not go through the dispatch action, unlike snapshot and event updates.
        row.FileMissing = false;
        row.SpeedBps = 0;
        row.DownloadedBytes = 0;
        row.Status = "queued";
        DownloadsChanged?.Invoke();
    }
    /// <summary>
    /// Raised only for download_progress, which does not raise DownloadsChanged.
    /// </summary>
    public event Action? DownloadProgressed;

    public void SetConnected(bool connected) => _dispatch(() => IsConnected = connected);

    public void LoadSnapshot(AppSnapshotDto snapshot)
    {
        _dispatch(() =>
        {
            // Selection and check marks are saved by Id because the rows are rebuilt from DTOs. A
            // row whose id is missing from the snapshot loses them.
            var selected = Downloads.Where(d => d.IsSelected).Select(d => d.Id).ToHashSet();
            var checkedIds = Downloads.Where(d => d.IsChecked).Select(d => d.Id).ToHashSet();
            Downloads.Clear();
            foreach (var dto in snapshot.Downloads)
            {
                var row = new DownloadItemViewModel(dto);
                if (selected.Contains(dto.Id))
                {
                    row.IsSelected = true;
                }
                if (checkedIds.Contains(dto.Id))
                {
                    row.IsChecked = true;
                }
                // Snapshot rows get 0, 1, 2… in snapshot order. Rows created later get values
                // below these.
                row.NaturalOrder = Downloads.Count;
                Downloads.Add(row);
            }
            Queue.Apply(snapshot.QueueStatus);
            Queue.Apply(snapshot.QueueControlStatus);
            Settings.Apply(snapshot.Settings);
            Settings.Apply(snapshot.SpeedLimit);
            ActiveCapture = snapshot.ActiveCapture;
            // A loaded snapshot marks the store connected. ConnectionChanged fires only if it was
            // disconnected.
            IsConnected = true;
            // Raised once, after all rows, queue and settings are in place.
            DownloadsChanged?.Invoke();
        });
    }

    public void ApplyEvent(EventEnvelopeDto envelope)
    {
        _dispatch(() =>
        {
            // Any exception from parsing or applying is dropped. Changes made before the throw
            // stay, and later events still apply.
            try { ApplyEventCore(envelope); }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Dispatches on envelope.Type. An unknown type changes nothing.
    /// </summary>
    private void ApplyEventCore(EventEnvelopeDto envelope)
    {
        var payload = envelope.Payload;
        switch (envelope.Type)
        {
            case "download_created":
            {
                var dto = JsonSerializer.Deserialize<DownloadSummaryDto>(payload, Json.Options);
                // A creation for an id already present is ignored, so a repeated event adds no
                // duplicate row.
                if (dto == null || Find(dto.Id) != null)
                {
                    return;
                }
                var row = new DownloadItemViewModel(dto);
                // The new row goes to the top, one below the current minimum. With rows 0, 1 and 2
                // it gets −1, and the next one gets −2.
                row.NaturalOrder = Downloads.Count == 0
                    ? 0L
                    : Downloads.Min(d => d.NaturalOrder) - 1;
                Downloads.Insert(0, row);
                DownloadsChanged?.Invoke();
                // These notifications fire after DownloadsChanged, so listeners see the row
                // already in the list.
                if (row.IsDisguised)
                {
                    DisguisedDownloadDetected?.Invoke(row);
                }
                if (row.IsAiDecided)
                {
                    AiDecidedDownloadCreated?.Invoke(row);
                }
                return;
            }
            case "download_progress":
            {
                var row = Find(GetId(payload));
                if (row == null)
                {
                    return;
                }
                // Any progress report forces the status to downloading.
                row.Status = "downloading";
                if (payload.TryGetProperty("downloaded_bytes", out var db))
                {
                    row.DownloadedBytes = db.GetInt64();
                }
                if (payload.TryGetProperty("total_size", out var ts) && ts.ValueKind == JsonValueKind.Number)
                {
                    row.TotalBytes = ts.GetInt64();
                }
                // If speed_bps is missing or not a number, the previous speed is kept.
                row.SpeedBps = payload.TryGetProperty("speed_bps", out var sb) &&
                               sb.ValueKind == JsonValueKind.Number
                    ? sb.GetDouble()
                    : row.SpeedBps;
                DownloadProgressed?.Invoke();
                return;
            }
            case "download_started":
                // The usage report reads StartedAt and CompletedAt: a row without them takes the
                // event's time.
                if (Find(GetId(payload)) is { StartedAt: null } started)
                {
                    // This is set only when still null, so a download started again keeps its
                    // first start time.
                    started.StartedAt = envelope.CreatedAt;
                }
                // The downloading status keeps the current speed. SetStatus zeroes speed for other
                // statuses only.
                SetStatus(GetId(payload), "downloading");
                return;
            case "download_resumed":
                SetStatus(GetId(payload), "downloading");
                return;
            case "download_paused":
                SetStatus(GetId(payload), "paused");
                return;
            case "download_cancelled":
                SetStatus(GetId(payload), "cancelled");
                return;
            case "download_completed":
            {
                var row = Find(GetId(payload));
                if (row == null)
                {
                    return;
                }
                // A repeated completion still updates bytes and times, but it does not raise
                // DownloadCompleted a second time.
                var wasCompleted = row.Status == "completed";
                if (payload.TryGetProperty("bytes_written", out var bw) && bw.ValueKind == JsonValueKind.Number)
                {
                    row.DownloadedBytes = bw.GetInt64();
                    // The total is set to the bytes written, so the row reads full. For example,
                    // 5,000 written against a total of 6,000 ends as 5,000 of 5,000.
                    row.TotalBytes = row.DownloadedBytes;
                }
                row.SpeedBps = 0;
                // An existing completion time is kept.
                row.CompletedAt ??= envelope.CreatedAt;
                row.Status = "completed";
                DownloadsChanged?.Invoke();
                if (wasCompleted)
                {
                    return;
                }
                DownloadCompleted?.Invoke(row);
                return;
            }
            case "download_failed":
            {
                var row = Find(GetId(payload));
                if (row == null)
                {
                    return;
                }
                // A repeated failure updates the error fields but raises DownloadFailed only once.
                var wasFailed = row.Status == "failed";
                row.SpeedBps = 0;
                if (payload.TryGetProperty("error_code", out var ec))
                {
                    row.ErrorCode = ec.GetString();
                }
                if (payload.TryGetProperty("error_message", out var em) && em.ValueKind == JsonValueKind.String)
                {
                    row.ErrorMessage = em.GetString();
                }
                if (payload.TryGetProperty("failure_category", out var fc) && fc.ValueKind == JsonValueKind.String)
                {
                    row.FailureCategory = fc.GetString();
                }
                // A failure clears any scheduled retry time, while download_retry_scheduled sets
                // one.
                row.NextRetryAt = null;
                row.Status = "failed";
                DownloadsChanged?.Invoke();
                if (wasFailed)
                {
                    return;
                }
                DownloadFailed?.Invoke(row);
                return;
            }
            case "download_retry_scheduled":
            {
                var row = Find(GetId(payload));
                if (row == null)
                {
                    return;
                }
                row.SpeedBps = 0;
                if (payload.TryGetProperty("failure_category", out var fc) && fc.ValueKind == JsonValueKind.String)
                {
                    row.FailureCategory = fc.GetString();
                }
                if (payload.TryGetProperty("retry_count", out var rc) && rc.ValueKind == JsonValueKind.Number)
                {
                    row.RetryCount = rc.GetInt64();
                }
                if (payload.TryGetProperty("next_retry_at", out var nr) && nr.ValueKind == JsonValueKind.Number)
                {
                    row.NextRetryAt = nr.GetInt64();
                }
                // The row shows as failed, but DownloadFailed is not raised for a scheduled retry.
                row.Status = "failed";
                DownloadsChanged?.Invoke();
                return;
            }
            case "download_retry_started":
            {
                var row = Find(GetId(payload));
                if (row == null)
                {
                    return;
                }
                // Only the retry time is cleared. The status stays until a later event changes it.
                row.NextRetryAt = null;
                DownloadsChanged?.Invoke();
                return;
            }
            case "download_updated":
            {
                var row = Find(GetId(payload));
                if (row == null)
                {
                    return;
                }
                // Each field is applied only when present with the expected JSON kind. Absent
                // fields keep their values, so partial updates are safe.
                if (payload.TryGetProperty("priority", out var pr) && pr.ValueKind == JsonValueKind.Number)
                {
                    row.Priority = pr.GetInt64();
                }
                if (payload.TryGetProperty("auto_retry_enabled", out var ar))
                {
                    if (ar.ValueKind == JsonValueKind.True || ar.ValueKind == JsonValueKind.False)
                    {
                        row.AutoRetryEnabled = ar.GetBoolean();
                    }
                }
                if (payload.TryGetProperty("max_retries", out var mr) && mr.ValueKind == JsonValueKind.Number)
                {
                    row.MaxRetries = mr.GetInt64();
                }
                if (payload.TryGetProperty("supports_range", out var sr))
                {
                    if (sr.ValueKind == JsonValueKind.True || sr.ValueKind == JsonValueKind.False)
                    {
                        row.SupportsRange = sr.GetBoolean();
                    }
                }
                if (payload.TryGetProperty("resume_capable", out var rcap))
                {
                    if (rcap.ValueKind == JsonValueKind.True || rcap.ValueKind == JsonValueKind.False)
                    {
                        row.ResumeCapable = rcap.GetBoolean();
                    }
                }
                if (payload.TryGetProperty("segment_capable", out var scap))
                {
                    if (scap.ValueKind == JsonValueKind.True || scap.ValueKind == JsonValueKind.False)
                    {
                        row.SegmentCapable = scap.GetBoolean();
                    }
                }
                if (payload.TryGetProperty("total_size", out var ts) && ts.ValueKind == JsonValueKind.Number)
                {
                    row.TotalBytes = ts.GetInt64();
                }
                if (payload.TryGetProperty("probe_ms", out var pm) && pm.ValueKind == JsonValueKind.Number)
                {
                    row.ProbeMs = pm.GetInt64();
                }
                if (payload.TryGetProperty("filename", out var fn) &&
                    fn.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(fn.GetString()))
                {
                    row.ApplyRename(fn.GetString()!);
                    // A rename raises DownloadsChanged by itself. A destination change below
                    // raises it again in the same event.
                    DownloadsChanged?.Invoke();
                }
                // The destination is applied only when category_reason is a string. A missing
                // save_path or category is passed as null.
                if (!payload.TryGetProperty("category_reason", out var reasonElement) ||
                    reasonElement.ValueKind != JsonValueKind.String)
                {
                    return;
                }
                bool wasDisguised = row.IsDisguised;
                row.ApplyDestination(
                    payload.TryGetProperty("save_path", out var savePath) && savePath.ValueKind == JsonValueKind.String ? savePath.GetString() : null,
                    payload.TryGetProperty("category", out var cat) && cat.ValueKind == JsonValueKind.String ? cat.GetString() : null,
                    reasonElement.GetString());
                DownloadsChanged?.Invoke();
                // The event fires only on the change from not disguised to disguised, not for a
                // row that already was.
                if (!wasDisguised && row.IsDisguised)
                {
                    DisguisedDownloadDetected?.Invoke(row);
                }
                return;
            }
            case "download_removed":
            {
                var row = Find(GetId(payload));
                if (row != null)
                {
                    // Removing an unknown id does nothing and raises nothing.
                    Downloads.Remove(row);
                    DownloadsChanged?.Invoke();
                }
                return;
            }
            case "queue_status_changed":
            {
                var q = JsonSerializer.Deserialize<QueueStatusDto>(payload, Json.Options);
                if (q != null)
                {
                    Queue.Apply(q);
                }
                return;
            }
            case "queue_control_changed":
            {
                var q = JsonSerializer.Deserialize<QueueControlStatusDto>(payload, Json.Options);
                if (q != null)
                {
                    Queue.Apply(q);
                    // The suspended flag is also copied into Settings so both views agree.
                    Settings.QueueSuspended = q.QueueSuspended;
                }
                return;
            }
            case "speed_limit_changed":
            {
                var s = JsonSerializer.Deserialize<SpeedLimitDto>(payload, Json.Options);
                if (s != null)
                {
                    Settings.Apply(s);
                }
                return;
            }
            case "active_capture_changed":
            {
                // A capture that is missing or not an object clears the active capture.
                BrowserCaptureDto? capture = null;
                if (payload.TryGetProperty("capture", out var cap) && cap.ValueKind == JsonValueKind.Object)
                {
                    capture = JsonSerializer.Deserialize<BrowserCaptureDto>(cap, Json.Options);
                }
                ActiveCapture = capture;
                return;
            }
            case "batch_links_captured":
            {
                var batch = JsonSerializer.Deserialize<BatchLinksDto>(payload, Json.Options);
                // A batch with null or empty Urls is dropped without notice.
                if (batch != null && batch.Urls != null && batch.Urls.Count > 0)
                {
                    BatchLinksCaptured?.Invoke(batch);
                }
                return;
            }
        }
    }

    /// <summary>
    /// Returns 0 when download_id is missing or not a number. A negative or fractional number makes
    /// GetUInt64 throw, which ApplyEvent catches.
    /// </summary>
    private static ulong GetId(JsonElement payload)
    {
        return payload.TryGetProperty("download_id", out var id) && id.ValueKind == JsonValueKind.Number
            ? id.GetUInt64()
            : 0;
    }

    private DownloadItemViewModel? Find(ulong id) => Downloads.FirstOrDefault(d => d.Id == id);

    private void SetStatus(ulong id, string status)
    {
        var row = Find(id);
        if (row != null)
        {
            // Paused, cancelled and other non-downloading statuses show zero speed.
            if (status != "downloading")
            {
                row.SpeedBps = 0;
            }
            row.Status = status;
            DownloadsChanged?.Invoke();
        }
    }
}
