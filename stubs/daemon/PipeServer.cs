// Stands in for the real download engine (pdmd), which this repository does not hold.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Alvavan.UI.Models;

namespace Alvavan.Pdmd;

/// <summary>
/// Serves the engine on a named pipe: each connection sends request envelopes, one JSON line
/// each, and gets one response line per request. A connection that asks for "events.subscribe"
/// becomes an event stream: after the ok it receives every event as a line until it closes.
/// </summary>
sealed class PipeServer(Engine engine)
{
    private static readonly UTF8Encoding Utf8 = new(false);

    public async Task RunAsync(string pipeName)
    {
        while (true)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        using var reader = new StreamReader(pipe, Utf8);
        var writer = new StreamWriter(pipe, Utf8) { AutoFlush = true, NewLine = "\n" };
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                RequestEnvelopeDto? request;
                try
                {
                    request = JsonSerializer.Deserialize<RequestEnvelopeDto>(line, Json.Options);
                }
                catch (JsonException)
                {
                    request = null;
                }
                if (request is null)
                {
                    await writer.WriteLineAsync(Reply(0, null, new EngineError("invalid_request")));
                    continue;
                }
                if (request.ProtocolVersion != 1)
                {
                    await writer.WriteLineAsync(Reply(request.RequestId, null, new EngineError("unsupported_protocol_version")));
                    continue;
                }
                if (request.Method == "events.subscribe")
                {
                    await engine.StreamEventsAsync(writer, reader, Reply(request.RequestId, new { }, null));
                    return;
                }
                object? result = null;
                EngineError? error = null;
                try
                {
                    var payload = request.Payload.ValueKind == JsonValueKind.Object
                        ? request.Payload
                        : JsonSerializer.SerializeToElement(new { });
                    result = await engine.HandleAsync(request.Method, payload);
                }
                catch (EngineError e)
                {
                    error = e;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"pdmd: {request.Method}: {e}");
                    error = new EngineError("internal_error", e.Message);
                }
                await writer.WriteLineAsync(Reply(request.RequestId, result, error));
            }
        }
        catch (IOException)
        {
            // The client went away mid-line.
        }
    }

    private static string Reply(ulong requestId, object? result, EngineError? error) =>
        JsonSerializer.Serialize(error is null
            ? new ResponseEnvelopeDto("ok", requestId, JsonSerializer.SerializeToElement(result ?? new { }, Json.Options), null)
            : new ResponseEnvelopeDto("error", requestId, null, new IpcErrorDto(error.Code, error.Message)), Json.Options);
}

/// <summary>An answer the engine gives instead of a result: Code is what the client sees.</summary>
sealed class EngineError(string code, string? message = null) : Exception(message ?? code)
{
    public string Code { get; } = code;
}
