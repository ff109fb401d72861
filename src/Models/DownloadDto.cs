using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::DownloadDto</c>.</summary>
public sealed record DownloadDto(
    [property: JsonPropertyName("id")] ulong Id,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("downloaded_bytes")] ulong DownloadedBytes,
    [property: JsonPropertyName("total_bytes")] ulong? TotalBytes,
    [property: JsonPropertyName("speed_bytes_per_sec")] ulong SpeedBytesPerSecond,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("destination_dir")] string? DestinationDir,
    [property: JsonPropertyName("output_path")] string? OutputPath,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("chunk_states")] IReadOnlyList<string>? ChunkStates,
    [property: JsonPropertyName("category_id")] string? CategoryId = null,
    [property: JsonPropertyName("tags")] IReadOnlyList<string>? Tags = null,
    [property: JsonPropertyName("priority")] int Priority = 0);
