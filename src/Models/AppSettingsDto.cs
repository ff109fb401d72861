/*
 * Holds the application settings as one immutable record, with each positional property tied to a
 * snake_case JSON name so System.Text.Json can map the whole object in one step.
 */
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>
/// Only the first four values must be passed; the others default to auto-retry on, three retries,
/// zero connections per download, empty capture and folder-mode strings, and false for domestic
/// routing and smart categories.
/// </summary>
public sealed record AppSettingsDto(
    [property: JsonPropertyName("default_save_dir")] string DefaultSaveDir,
    [property: JsonPropertyName("max_concurrent_downloads")] uint MaxConcurrentDownloads,
    [property: JsonPropertyName("queue_suspended")] bool QueueSuspended,
    [property: JsonPropertyName("speed_limit_bytes")] ulong SpeedLimitBytes,
    [property: JsonPropertyName("default_auto_retry_enabled")] bool DefaultAutoRetryEnabled = true,
    [property: JsonPropertyName("default_max_retries")] long DefaultMaxRetries = 3,
    [property: JsonPropertyName("max_connections_per_download")] uint MaxConnectionsPerDownload = 0,
    [property: JsonPropertyName("capture_file_types")] string CaptureFileTypes = "",
    [property: JsonPropertyName("capture_site_exclusions")] string CaptureSiteExclusions = "",
    [property: JsonPropertyName("capture_browsers")] string CaptureBrowsers = "",
    [property: JsonPropertyName("domestic_routing_enabled")] bool DomesticRoutingEnabled = false,
    [property: JsonPropertyName("category_folders_mode")] string CategoryFoldersMode = "",
    [property: JsonPropertyName("smart_categories_available")]
    bool SmartCategoriesAvailable = false);
