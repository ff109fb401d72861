using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::BatchLinksDto</c>.</summary>
public sealed record BatchLinksDto(
    [property: JsonPropertyName("urls")] List<string> Urls,
    [property: JsonPropertyName("page_title")] string? PageTitle,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("count")] int Count);
