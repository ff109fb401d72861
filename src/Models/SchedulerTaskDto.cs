using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::SchedulerTaskDto</c>.</summary>
public sealed record SchedulerTaskDto(
    [property: JsonPropertyName("id")] ulong Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("run_at")] long RunAt,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("repeat_daily")] bool RepeatDaily,
    [property: JsonPropertyName("last_run_at")] long? LastRunAt,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("updated_at")] long? UpdatedAt)
{
    /// <summary>
    /// Defaults to <c>0x7f</c> (every day) so a payload that omits the field
    /// still reads as a daily task rather than a never-repeating one.
    /// </summary>
    [JsonPropertyName("days_mask")]
    public int DaysMask { get; init; } = 0x7F;
}
