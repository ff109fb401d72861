using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::QueueControlStatusDto</c>.</summary>
public sealed record QueueControlStatusDto(
    [property: JsonPropertyName("queue_suspended")] bool QueueSuspended,
    [property: JsonPropertyName("active_downloads")] uint ActiveDownloads,
    [property: JsonPropertyName("queued_downloads")] uint QueuedDownloads,
    [property: JsonPropertyName("paused_downloads")] uint PausedDownloads);
