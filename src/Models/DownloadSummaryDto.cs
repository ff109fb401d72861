/*
 * Holds one download's summary as an immutable record that System.Text.Json fills from snake_case
 * JSON, with each key mapped to a property through JsonPropertyName. The derived IsMedia flag is
 * the only member computed rather than read from JSON.
 */
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>
/// The parameters from speed_limit_bytes onward have defaults, so System.Text.Json uses those
/// values when the JSON lacks the key. For example, a payload without max_retries or download_kind
/// gives MaxRetries 3 and DownloadKind "direct_http". Nullable members such as TotalBytes and
/// CompletedAt stay null when the value is absent.
/// </summary>
public sealed record DownloadSummaryDto(
    [property: JsonPropertyName("id")] ulong Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("save_path")] string SavePath,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("total_bytes")] long? TotalBytes,
    [property: JsonPropertyName("downloaded_bytes")] long DownloadedBytes,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("updated_at")] long? UpdatedAt,
    [property: JsonPropertyName("completed_at")] long? CompletedAt,
    [property: JsonPropertyName("priority")] long Priority,
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("error_message")] string? ErrorMessage,
    [property: JsonPropertyName("segment_count")] long SegmentCount,
    [property: JsonPropertyName("resume_capable")] bool ResumeCapable,
    [property: JsonPropertyName("supports_range")] bool SupportsRange,
    [property: JsonPropertyName("segment_capable")] bool SegmentCapable,
    [property: JsonPropertyName("speed_limit_bytes")] ulong SpeedLimitBytes = 0,
    [property: JsonPropertyName("failure_category")] string? FailureCategory = null,
    [property: JsonPropertyName("retry_count")] long RetryCount = 0,
    [property: JsonPropertyName("max_retries")] long MaxRetries = 3,
    [property: JsonPropertyName("next_retry_at")] long? NextRetryAt = null,
    [property: JsonPropertyName("auto_retry_enabled")] bool AutoRetryEnabled = true,
    [property: JsonPropertyName("download_kind")] string DownloadKind = "direct_http",
    [property: JsonPropertyName("media_title")] string? MediaTitle = null,
    [property: JsonPropertyName("media_format_label")] string? MediaFormatLabel = null,
    [property: JsonPropertyName("total_fragments")] long TotalFragments = 0,
    [property: JsonPropertyName("downloaded_fragments")] long DownloadedFragments = 0,
    [property: JsonPropertyName("is_merging")] bool IsMerging = false,
    [property: JsonPropertyName("probe_ms")] long? ProbeMs = null,
    [property: JsonPropertyName("started_at")] long? StartedAt = null,
    [property: JsonPropertyName("route_reason")] string? RouteReason = null,
    [property: JsonPropertyName("category")] string? Category = null,
    [property: JsonPropertyName("category_reason")] string? CategoryReason = null)
{
    // JsonIgnore keeps this computed flag out of serialized JSON. The == comparison is ordinal and
    // case-sensitive, so "media" gives true, while "Media" and the default "direct_http" give
    // false.
    [JsonIgnore]
    public bool IsMedia => DownloadKind == "media";
}
