using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::VersionDto</c>.</summary>
public sealed record VersionDto(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version);
