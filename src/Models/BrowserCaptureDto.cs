/*
 * Carries one browser capture as an immutable record, with snake_case JSON names bound to its
 * positional properties, including an Id, a Revision, a Status string and two long timestamps.
 */
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>
/// The three media fields are nullable and default to null, so a capture can be built without any
/// media details.
/// </summary>
public sealed record BrowserCaptureDto(
    [property: JsonPropertyName("id")] ulong Id,
    [property: JsonPropertyName("revision")] ulong Revision,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("suggested_filename")] string SuggestedFilename,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("updated_at")] long UpdatedAt,
    [property: JsonPropertyName("media_format")] string? MediaFormat = null,
    [property: JsonPropertyName("media_format_label")] string? MediaFormatLabel = null,
    [property: JsonPropertyName("media_title")] string? MediaTitle = null);
