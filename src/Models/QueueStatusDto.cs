using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::QueueStatusDto</c>.</summary>
public sealed record QueueStatusDto(
    [property: JsonPropertyName("max_concurrent_downloads")] uint MaxConcurrentDownloads,
    [property: JsonPropertyName("active_downloads")] uint ActiveDownloads,
    [property: JsonPropertyName("queued_downloads")] uint QueuedDownloads,
    [property: JsonPropertyName("available_slots")] uint AvailableSlots);
