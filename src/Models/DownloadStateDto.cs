using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::DownloadStateDto</c>.</summary>
public sealed record DownloadStateDto(
    [property: JsonPropertyName("tag")] string Tag,
    [property: JsonPropertyName("segments")] IReadOnlyList<string>? Segments = null);
