/*
 * Declares the shared serializer settings and the envelope records that wrap a method call with
 * its payload and the reply that carries either a result or an error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvavan.UI.Models;

public static class Json
{
    /// <summary>
    /// Explicit property-name attributes on the records override the snake-case policy; the Never
    /// ignore condition writes null Result or Error as explicit nulls.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
}

public sealed record RequestEnvelopeDto(
    [property: JsonPropertyName("protocol_version")] uint ProtocolVersion,
    [property: JsonPropertyName("request_id")] ulong RequestId,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("payload")] JsonElement Payload);

public sealed record ResponseEnvelopeDto(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("request_id")] ulong RequestId,
    [property: JsonPropertyName("result")] JsonElement? Result,
    [property: JsonPropertyName("error")] IpcErrorDto? Error)
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "OK" does not count as success.
    /// </summary>
    public bool IsOk => Status == "ok";
}

public sealed record IpcErrorDto(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);
