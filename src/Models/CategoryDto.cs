using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::CategoryDto</c>.</summary>
public sealed record CategoryDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("destination")] string Destination,
    [property: JsonPropertyName("archived")] bool Archived = false);
