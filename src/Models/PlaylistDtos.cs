using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>
/// Manual DTO mirror of <c>alvavan_playlist::PlaylistEntry</c> (serde
/// snake_case, so `Type`/`DurationSecs` become `type`/`duration_secs`).
/// </summary>
public sealed record PlaylistEntryDto(
    [property: JsonPropertyName("index")] uint Index,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("duration_secs")] ulong? DurationSecs,
    [property: JsonPropertyName("available")] bool Available = true);

/// <summary>
/// Manual DTO mirror of <c>alvavan_playlist::PlaylistProbe</c> (serde flattens
/// <c>#[serde(flatten)] settings: MediaSettings</c>, so `presets` lives at
/// the top level of the payload, not nested under `settings`).
/// </summary>
public sealed record PlaylistProbeDto(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("uploader")] string Uploader,
    [property: JsonPropertyName("total_count")] ulong? TotalCount,
    [property: JsonPropertyName("truncated")] bool Truncated,
    [property: JsonPropertyName("presets")] List<MediaPresetDto> Presets,
    [property: JsonPropertyName("entries")] List<PlaylistEntryDto> Entries);

/// <summary>
/// Slim value each playlist item carries when handed off to the add-page.
/// Field names mirror <c>alvavan_engine::PlaylistItem</c> (serde snake_case
/// derive — no rename).
/// </summary>
public sealed record PlaylistItemDto(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("index")] uint Index);

/// <summary>
/// Mirror of <c>alvavan_playlist::AddPlaylistRequest</c>.
/// </summary>
public sealed record AddPlaylistRequestDto(
    [property: JsonPropertyName("items")] List<PlaylistItemDto> Items,
    [property: JsonPropertyName("media_format")] string MediaFormat,
    [property: JsonPropertyName("media_format_label")] string MediaFormatLabel,
    [property: JsonPropertyName("save_dir")] string SaveDir,
    [property: JsonPropertyName("folder_name")] string FolderName,
    [property: JsonPropertyName("number_files")] bool NumberFiles,
    [property: JsonPropertyName("hold")] bool Hold,
    [property: JsonPropertyName("source")] string Source);
