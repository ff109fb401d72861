using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::DiagnosticsDto</c>.</summary>
public sealed record DiagnosticsDto(
    [property: JsonPropertyName("levels")] IReadOnlyList<string> Levels,
    [property: JsonPropertyName("recent_errors")] IReadOnlyList<string> RecentErrors,
    [property: JsonPropertyName("slow_segments")] IReadOnlyList<int> SlowSegments,
    [property: JsonPropertyName("log_file")] string? LogFile);
