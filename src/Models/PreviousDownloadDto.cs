/*
 * Records that System.Text.Json maps to and from snake_case JSON: earlier download sessions
 * matched for a lookup, and a generic event envelope. Status and MatchKind stay raw strings, with
 * helper properties comparing them to fixed values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>
/// One previously-recorded download session.
/// </summary>
public sealed record PreviousDownloadDto(
    [property: JsonPropertyName("download_id")] ulong DownloadId,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("match_kind")] string MatchKind,
    [property: JsonPropertyName("completed_at")] long? CompletedAt = null,
    [property: JsonPropertyName("total_bytes")] long? TotalBytes = null,
    [property: JsonPropertyName("file_present")] bool FilePresent = false)
{
    /// <summary>
    /// True only for the exact lowercase value; any other status, including one with different
    /// casing, reads as not completed.
    /// </summary>
    public bool IsCompleted => Status == "completed";

    public bool IsSameLink => MatchKind == "same_link";
}

public sealed record FindPreviousDownloadsDto(
    [property: JsonPropertyName("matches")] List<PreviousDownloadDto> Matches);

/// <summary>
/// Payload is kept as a raw JsonElement, so its contents are left unparsed next to Type.
/// </summary>
public sealed record EventEnvelopeDto(
    [property: JsonPropertyName("version")] uint Version,
    [property: JsonPropertyName("event_id")] string EventId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("payload")] System.Text.Json.JsonElement Payload);
