using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::AddDownloadResultDto</c>.</summary>
public sealed record AddDownloadResultDto(
    [property: JsonPropertyName("id")] ulong Id);
