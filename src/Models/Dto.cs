/*
 * Records map snake_case JSON fields to properties describing allowed folders, per-segment
 * download progress, and media probe results with their presets and formats. A few computed
 * members derive values from the deserialized fields, and only IsRemovable is marked to be skipped
 * by the JSON serializer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

public sealed record AllowedFolderDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("display_name")] string DisplayName)
{
    /// <summary>
    /// True only when Id starts with "user:", compared ordinally and so case-sensitively.
    /// </summary>
    [JsonIgnore]
    public bool IsRemovable => Id.StartsWith("user:", StringComparison.Ordinal);
}

public sealed record SegmentSummaryDto(
    [property: JsonPropertyName("segment_index")] long SegmentIndex,
    [property: JsonPropertyName("byte_from")] long ByteFrom,
    [property: JsonPropertyName("byte_to")] long ByteTo,
    [property: JsonPropertyName("downloaded_bytes")] long DownloadedBytes,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("retry_count")] long RetryCount)
{
    /// <summary>
    /// ByteTo is inclusive, so a segment covering bytes 0 through 99 has Length 100.
    /// </summary>
    public long Length => ByteTo - ByteFrom + 1;
    /// <summary>
    /// For example, 50 bytes downloaded of range 0..199 gives 25. A Length of zero or less returns
    /// 0 instead of dividing, and the result is clamped to 0–100.
    /// </summary>
    public double Percent => Length > 0 ? Math.Clamp(DownloadedBytes * 100.0 / Length, 0, 100) : 0;
}

public sealed record MediaPresetDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("format_selector")] string FormatSelector,
    [property: JsonPropertyName("is_audio_only")] bool IsAudioOnly);

/// <summary>
/// The nullable fields stay null when the JSON omits them or sends null.
/// </summary>
public sealed record MediaFormatOptionDto(
    [property: JsonPropertyName("format_id")] string FormatId,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("container")] string Container,
    [property: JsonPropertyName("height")] uint? Height,
    [property: JsonPropertyName("fps")] uint? Fps,
    [property: JsonPropertyName("filesize_bytes")] ulong? FilesizeBytes,
    [property: JsonPropertyName("is_audio_only")] bool IsAudioOnly,
    [property: JsonPropertyName("is_video_only")] bool IsVideoOnly);

public sealed record MediaProbeDto(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("duration_secs")] ulong? DurationSecs,
    [property: JsonPropertyName("presets")] List<MediaPresetDto> Presets,
    [property: JsonPropertyName("formats")] List<MediaFormatOptionDto> Formats);
