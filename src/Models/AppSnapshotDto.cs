/*
 * Immutable record carrying one combined view of app state, mapped to JSON with System.Text.Json
 * under snake_case keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>
/// The property target puts each JSON name on the generated property, so keys like "queue_status"
/// map onto the matching positional members.
/// </summary>
public sealed record AppSnapshotDto(
    [property: JsonPropertyName("downloads")]
    List<DownloadSummaryDto> Downloads,
    [property: JsonPropertyName("queue_status")]
    QueueStatusDto QueueStatus,
    [property: JsonPropertyName("queue_control_status")]
    QueueControlStatusDto QueueControlStatus,
    [property: JsonPropertyName("speed_limit")]
    SpeedLimitDto SpeedLimit,
    [property: JsonPropertyName("scheduler_tasks")]
    List<SchedulerTaskDto> SchedulerTasks,
    [property: JsonPropertyName("active_capture")]
    BrowserCaptureDto ActiveCapture,
    [property: JsonPropertyName("settings")]
    AppSettingsDto Settings
);
