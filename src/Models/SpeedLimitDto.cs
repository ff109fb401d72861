using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

/// <summary>Mirrors <c>alvavan_api::serialize::SpeedLimitDto</c>.</summary>
public sealed record SpeedLimitDto(
    [property: JsonPropertyName("bytes_per_second")] ulong BytesPerSecond,
    [property: JsonPropertyName("unlimited")] bool Unlimited);
